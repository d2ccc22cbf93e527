/*
 * Hosts the widget provider as an out-of-process COM server and renders widgets from a JSON
 * snapshot stored in local data. Run registers a factory that hands out WidgetProvider instances,
 * refreshes all widgets on a timer and blocks until the provider signals shutdown. Sync replaces
 * the snapshot and re-renders immediately, while Status lists pinned widgets. Every event rebuilds
 * a widget's whole Adaptive Card from the snapshot, language and size, and failures go to a
 * diagnostic file rather than propagating.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Windows.Widgets;
using Microsoft.Windows.Widgets.Providers;
using WinRT;

namespace ZalreVo.Windows;

static class WidgetServer
{
    /// <summary>
    /// CLSID used for registration; WidgetProvider carries the same GUID and CreateInstance also
    /// accepts it as a requested interface.
    /// </summary>
    internal const string ClassId = "76DF8527-767B-4A84-BEA4-AD8BC44B80FC";

    [DllImport("ole32.dll", EntryPoint = "CoRegisterClassObject")]
    private static extern int CoRegisterClassObject([MarshalAs(UnmanagedType.LPStruct)] Guid clsid,
        [MarshalAs(UnmanagedType.IUnknown)] object factory, uint context, uint flags, out uint cookie);

    [DllImport("ole32.dll", EntryPoint = "CoRevokeClassObject")]
    private static extern int CoRevokeClassObject(uint cookie);

    internal static int Run()
    {
        try
        {
            var factory = new WidgetFactory();
            // CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(Guid.Parse(ClassId), factory, 4, 1, out var cookie));
            // The first refresh comes after one minute, then every fifteen; the timer is disposed
            // only after the wait ends and the class object is revoked.
            using (new System.Threading.Timer(_ => WidgetProvider.RefreshAll(), null,
                       TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(15)))
            {
                WidgetProvider.Finished.WaitOne();
                CoRevokeClassObject(cookie);
                GC.KeepAlive(factory);
                return 0;
            }
        }
        catch (Exception error)
        {
            ReportError("provider-start", error);
            return 1;
        }
    }

    internal static object Sync(JsonElement options)
    {
        var payload = options.GetProperty("payload").GetString() ?? "{}";
        // The limit is 4 * 1024 * 1024 = 4,194,304 characters, and the parse only rejects
        // malformed JSON (a JsonException, which Main reports as an HRESULT) before the file is
        // replaced.
        if (payload.Length > 4 * 1024 * 1024) throw new InvalidOperationException("WIDGET_PAYLOAD_TOO_LARGE");
        using var document = JsonDocument.Parse(payload);
        Program.WriteData("widgets.json", payload);
        WidgetProvider.RefreshAll();
        return new { synced = true };
    }

    internal static object Status()
    {
        var stage = "manager";
        try
        {
            var manager = WidgetManager.GetDefault();
            stage = "widget-list";
            var widgets = manager.GetWidgetInfos() ?? Array.Empty<WidgetInfo>();
            return new
            {
                count = widgets.Length,
                widgets = widgets.Select(widget => new
                {
                    definitionId = widget.WidgetContext.DefinitionId,
                    size = widget.WidgetContext.Size.ToString()
                }).ToArray()
            };
        }
        catch (Exception error)
        {
            ReportError(stage, error);
            return new
            {
                stage,
                type = error.GetType().Name,
                hresult = error.HResult.ToString("X8"),
                stackTrace = error.StackTrace
            };
        }
    }

    /// <summary>
    /// Only the latest failure is kept, and errors while writing it, such as an unpackaged process,
    /// are swallowed because every caller is already handling an exception.
    /// </summary>
    internal static void ReportError(string stage, Exception error)
    {
        try
        {
            Program.WriteData("widget-diagnostic.json", JsonSerializer.Serialize(new
            {
                time = DateTimeOffset.UtcNow,
                stage,
                hresult = error.HResult.ToString("X8"),
                type = error.GetType().Name,
                stackTrace = error.StackTrace
            }));
        }
        catch { }
    }
}

[ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IClassFactory
{
    [PreserveSig] int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr result);
    [PreserveSig] int LockServer(bool locked);
}

[ComVisible(true)]
sealed class WidgetFactory : IClassFactory
{
    public int CreateInstance(IntPtr outer, ref Guid iid, out IntPtr result)
    {
        result = IntPtr.Zero;
        // Aggregation is refused: a non-null outer unknown returns an error HRESULT with result
        // left null.
        if (outer != IntPtr.Zero) return unchecked((int)0x80040110);
        // The pointer from FromManaged holds one reference, which either goes to the caller for
        // the CLSID, IUnknown or IWidgetProvider requests, or is released after QueryInterface
        // adds the caller's own.
        var unknown = MarshalInspectable<IWidgetProvider>.FromManaged(new WidgetProvider(), true);
        if (iid == Guid.Parse(WidgetServer.ClassId) || iid == Guid.Parse("00000000-0000-0000-C000-000000000046") ||
            iid == typeof(IWidgetProvider).GUID)
        {
            result = unknown;
            return 0;
        }
        try { return Marshal.QueryInterface(unknown, in iid, out result); }
        finally { Marshal.Release(unknown); }
    }

    public int LockServer(bool locked) => 0;
}

[ComVisible(true), Guid(WidgetServer.ClassId)]
sealed class WidgetProvider : IWidgetProvider
{
    /// <summary>
    /// Set only by DeleteWidget and waited on by Run, and never reset, so the first signal ends the
    /// server.
    /// </summary>
    internal static readonly System.Threading.ManualResetEvent Finished = new(false);

    public void CreateWidget(WidgetContext context) => Update(context);
    public void DeleteWidget(string id, string state)
    {
        // Signals shutdown when every widget still reported has the deleted id, including when
        // none remain; any other widget keeps the server running.
        if ((WidgetManager.GetDefault().GetWidgetInfos() ?? Array.Empty<WidgetInfo>())
            .All(w => w.WidgetContext.Id == id)) Finished.Set();
    }
    public void OnActionInvoked(WidgetActionInvokedArgs args) => Update(args.WidgetContext);
    public void OnWidgetContextChanged(WidgetContextChangedArgs args) => Update(args.WidgetContext);
    public void Activate(WidgetContext context) => Update(context);
    public void Deactivate(string id) { }
    internal static void RefreshAll()
    {
        try
        {
            // Only COMException is caught here, so other failures reach the timer or Sync, while
            // per-widget rendering errors are already absorbed by Update.
            foreach (var widget in WidgetManager.GetDefault().GetWidgetInfos() ?? Array.Empty<WidgetInfo>())
                Update(widget.WidgetContext);
        }
        catch (COMException error) { WidgetServer.ReportError("refresh", error); }
    }

    private static object Text(string text, string size = "Default") =>
        new { type = "TextBlock", text, size, wrap = true };

    private static void Update(WidgetContext context)
    {
        // Each widget is isolated: a failure is recorded and no update request is sent for that
        // widget.
        try { UpdateCore(context); }
        catch (Exception error) { WidgetServer.ReportError("update", error); }
    }

    private static void UpdateCore(WidgetContext context)
    {
        var destination = Program.DataFile("widgets.json");
        // A missing snapshot renders as an empty object, showing title, date and the open-the-app
        // prompt.
        using var document = JsonDocument.Parse(File.Exists(destination) ? File.ReadAllText(destination) : "{}");
        var root = document.RootElement;
        // Only the value it selects Italian text and culture; any other or null language falls
        // back to English and en-US.
        var language = root.TryGetProperty("language", out var languageValue) ? languageValue.GetString() : "en";
        var italian = language == "it";
        var items = new List<object>();
        var calendar = context.DefinitionId == "ZalreVo.Calendar";
        var small = context.Size == Microsoft.Windows.Widgets.WidgetSize.Small;
        items.Add(Text(calendar ? (italian ? "Calendario" : "Calendar") : (italian ? "Promemoria" : "Reminders"), "Medium"));
        items.Add(Text(DateTime.Today.ToString(small ? "ddd d MMM" : "D",
            System.Globalization.CultureInfo.GetCultureInfo(italian ? "it-IT" : "en-US")), "Default"));
        if (root.TryGetProperty("cells", out var cells))
        {
            var date = DateTime.Today.ToString("yyyy-MM-dd");
            // Today's cell is matched by its yyyy-MM-dd string; with no match FirstOrDefault
            // yields a default element of kind Undefined, which selects the prompt.
            var cell = cells.EnumerateArray().FirstOrDefault(cell => cell.GetProperty("date").GetString() == date);
            if (cell.ValueKind == JsonValueKind.Object)
            {
                var activityCount = cell.GetProperty("activityCount").GetInt32();
                items.Add(Text(italian ? $"Attività di oggi: {activityCount}" : $"Today's activities: {activityCount}"));
            }
            else items.Add(Text(italian ? "Apri ZalreVo per aggiornare" : "Open ZalreVo to update"));
            if (calendar)
            {
                // Calendar widgets below Large drop the title, date and activity lines so the grid
                // fits; Large keeps them above it.
                if (context.Size != Microsoft.Windows.Widgets.WidgetSize.Large) items.Clear();
                var culture = System.Globalization.CultureInfo.GetCultureInfo(italian ? "it-IT" : "en-US");
                items.Add(Text(DateTime.Today.ToString("MMMM yyyy", culture), small ? "Small" : "Default"));
                var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // Steps back to the Monday on or before the first: a month starting on Wednesday
                // (DayOfWeek 3) gives (3 + 6) % 7 = 2 days back, one starting on Sunday (0) gives
                // 6.
                var gridStart = monthStart.AddDays(-((((int)monthStart.DayOfWeek) + 6) % 7));
                // Duplicate dates in cells make ToDictionary throw, which Update records, and the
                // widget is not refreshed.
                var counts = cells.EnumerateArray().ToDictionary(
                    cell => cell.GetProperty("date").GetString()!,
                    cell => cell.GetProperty("activityCount").GetInt32());
                // Row -1 is the weekday header and rows 0 to 5 cover 42 days from gridStart,
                // enough for any month on any starting weekday.
                for (var weekOffset = -1; weekOffset < 6; weekOffset++)
                {
                    var columns = new List<object>();
                    for (var dayOffset = 0; dayOffset < 7; dayOffset++)
                    {
                        var cellDate = gridStart.AddDays(weekOffset * 7 + dayOffset);
                        // AbbreviatedDayNames begins with Sunday, so (dayOffset + 1) % 7 maps
                        // column 0 to Monday and column 6 to Sunday, matching the grid.
                        var label = weekOffset == -1
                            ? culture.DateTimeFormat.AbbreviatedDayNames[(dayOffset + 1) % 7]
                            : cellDate.Day.ToString();
                        // Dates missing from cells count as zero; a positive count adds a dot, and
                        // today is bold.
                        if (weekOffset >= 0 && counts.GetValueOrDefault(cellDate.ToString("yyyy-MM-dd")) > 0) label += " •";
                        columns.Add(new
                        {
                            type = "Column", width = "stretch",
                            items = new[] { new { type = "TextBlock", text = label, horizontalAlignment = "Center",
                                weight = weekOffset >= 0 && cellDate == DateTime.Today ? "Bolder" : "Default",
                                size = "Small", spacing = "None" } }
                        });
                    }
                    items.Add(new { type = "ColumnSet", columns, spacing = "None" });
                }
            }
        }
        else items.Add(Text(italian ? "Apri ZalreVo per aggiornare" : "Open ZalreVo to update"));
        if (!calendar && !small && root.TryGetProperty("reminderDates", out var reminderDates))
        {
            // Ordinal comparison orders the fixed yyyy-MM-dd form correctly, so past days and null
            // entries (turned into empty strings) are dropped; duplicates collapse into one
            // counted line, and the earliest 6 (Large) or 3 days remain, e.g. three entries for
            // one future day give a single line ending in 3 reminders.
            var groups = reminderDates.EnumerateArray()
                .Select(value => value.GetString() ?? "")
                .Where(day => string.Compare(day, DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal) >= 0)
                .GroupBy(day => day)
                .OrderBy(group => group.Key)
                .Take(context.Size == Microsoft.Windows.Widgets.WidgetSize.Large ? 6 : 3);
            foreach (var group in groups)
                items.Add(Text($"{group.Key}: {group.Count()} {(italian ? "promemoria" : "reminders")}"));
        }
        if (context.Size == Microsoft.Windows.Widgets.WidgetSize.Large && root.TryGetProperty("updatedAt", out var updatedAt))
            items.Add(Text((italian ? "Aggiornato: " : "Updated: ") + updatedAt.GetDateTimeOffset().ToLocalTime().ToString("g")));
        var card = new Dictionary<string, object>
        {
            ["type"] = "AdaptiveCard",
            ["version"] = "1.5",
            ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
            ["body"] = items,
            ["selectAction"] = new { type = "Action.OpenUrl", url = "com.zalrevo.app://reminders" }
        };
        // The template embeds every value, so the data sent with it is an empty object and the
        // whole card is replaced each time.
        WidgetManager.GetDefault().UpdateWidget(new WidgetUpdateRequestOptions(context.Id)
        {
            Template = JsonSerializer.Serialize(card),
            Data = "{}"
        });
    }
}
