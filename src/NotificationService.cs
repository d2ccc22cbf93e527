/*
 * Schedules, lists, activates and cancels Windows toast notifications, marking each toast with its
 * numeric id as the tag and a fixed group so that only this service's toasts are read or removed.
 * Each toast's launch string and action buttons come from a NotificationActivations store that
 * keeps the id, action and extra payload. Pending and Activate read those entries back.
 * RegisterActions saves button definitions as raw JSON, and Schedule uses them when an item names
 * an actionTypeId.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace ZalreVo.Windows;

internal static class NotificationService
{
    private const string Group = "zalrevo";
    /// <summary>
    /// Creates the notifier for the packaged app identity, which is the package family name joined
    /// with a fixed app suffix. Cancel builds the same identifier when it clears history.
    /// </summary>
    private static ToastNotifier Notifier()
    {
        Program.DataFile("notifications.json");
        return ToastNotificationManager.CreateToastNotifier(global::Windows.ApplicationModel.Package.Current.Id.FamilyName + "!App");
    }
    /// <summary>
    /// Returns granted only when the setting is Enabled. Every other setting maps to denied.
    /// </summary>
    internal static object Permissions() => new { permission = Notifier().Setting == NotificationSetting.Enabled ? "granted" : "denied" };
    /// <summary>
    /// Stores the options verbatim. Schedule later parses this file and expects a types array whose
    /// entries carry an id and an actions list.
    /// </summary>
    internal static object RegisterActions(JsonElement options) { Program.WriteData("notification-actions.json", options.GetRawText()); return new { }; }

    private static NotificationActivations Activations() => new(Program.DataFile("notification-activations.json"));

    internal static object Pending() => new
    {
        notifications = Notifier().GetScheduledToastNotifications().Where(n => n.Group == Group).Select(n =>
        {
            // Looks up the store entry by the toast's launch attribute. This call passes false,
            // where Activate passes true.
            var entry = Activations().Read(n.Content.DocumentElement!.GetAttribute("launch"), false);
            // Schedule wrote the tag as the invariant-culture id, so parsing it returns that id.
            // If the store has no entry, extra becomes a fixed kind marker.
            return new { id = int.Parse(n.Tag, CultureInfo.InvariantCulture), extra = entry?.Extra ?? JsonSerializer.SerializeToElement(new { kind = "zalrevo-native-reminder" }) };
        }).ToArray(),
    };

    internal static object? Activate(JsonElement options)
    {
        // A missing url string becomes empty. When no entry matches, the method returns null
        // instead of throwing.
        var entry = Activations().Read(options.GetProperty("url").GetString() ?? "", true);
        return entry is null ? null : new { action = entry.Action, notification = new { id = entry.Id, extra = entry.Extra } };
    }

    internal static object Schedule(JsonElement options)
    {
        var notifier = Notifier();
        var notifications = options.GetProperty("notifications");
        // Rejects batches of more than 200 items before any toast is changed.
        if (notifications.GetArrayLength() > 200) throw new InvalidOperationException("WINDOWS_NOTIFICATION_BATCH_TOO_LARGE");
        // Collects the current scheduled toasts of this group, keyed by tag, so that each incoming
        // id can replace its earlier toast.
        var existing = notifier.GetScheduledToastNotifications().Where(n => n.Group == Group).ToDictionary(n => n.Tag);
        JsonDocument? storedActions = null;
        var actionsPath = Program.DataFile("notification-actions.json");
        // Action types are optional, and without the file no toast gets buttons. The using
        // statement below accepts null and disposes the parsed document after the loop.
        if (File.Exists(actionsPath)) storedActions = JsonDocument.Parse(File.ReadAllText(actionsPath));
        using (storedActions)
         foreach (var item in notifications.EnumerateArray())
    {
        var id = item.GetProperty("id").GetInt32();
        var key = id.ToString(CultureInfo.InvariantCulture);
        // A schedule.at value makes the toast scheduled. Without it the toast is shown at once.
        var schedule = item.TryGetProperty("schedule", out var s) && s.TryGetProperty("at", out var a) ? a.GetDateTimeOffset() : (DateTimeOffset?)null;
        // A time that has already passed removes any earlier toast with this id and skips the
        // item, so no new activation entry is written for it.
        if (schedule is not null && schedule <= DateTimeOffset.Now) { if (existing.TryGetValue(key, out var old)) notifier.RemoveFromSchedule(old); continue; }
        var extra = item.GetProperty("extra");
        // A null path defaults to /reminders. The route must start with exactly one slash and be
        // at most 4096 characters long, so values such as //host are rejected.
        var route = extra.GetProperty("path").GetString() ?? "/reminders";
        if (!route.StartsWith('/') || route.StartsWith("//") || route.Length > 4096)
            throw new InvalidOperationException("INVALID_NOTIFICATION_ROUTE");
        var activations = Activations();
        // Clears entries left by an earlier schedule of this id before new launch strings are
        // added.
        activations.Remove([id]);
        // Each call registers a new entry and returns its launch string. Entries expire 30 days
        // after the scheduled time, or 30 days after now for immediate toasts. For example, a
        // toast due in 2 days expires in 32 days.
        string Launch(string action = "tap") => activations.Add(id, action, extra, (schedule ?? DateTimeOffset.UtcNow).AddDays(30));
        var toast = new XElement("toast", new XAttribute("activationType", "protocol"), new XAttribute("launch", Launch()), new XElement("visual", new XElement("binding", new XAttribute("template", "ToastGeneric"), new XElement("text", item.GetProperty("title").GetString()), new XElement("text", item.GetProperty("body").GetString()))));
        // Every stored type whose id matches adds its buttons. Each button gets its own launch
        // string carrying the button's action id, or tap when that id is null.
        if (storedActions is not null && item.TryGetProperty("actionTypeId", out var typeId))
        {
            var actions = new XElement("actions");
            foreach (var type in storedActions.RootElement.GetProperty("types").EnumerateArray())
                if (type.GetProperty("id").GetString() == typeId.GetString())
                    foreach (var action in type.GetProperty("actions").EnumerateArray())
                        actions.Add(new XElement("action", new XAttribute("content", action.GetProperty("title").GetString() ?? ""), new XAttribute("activationType", "protocol"), new XAttribute("arguments", Launch(action.GetProperty("id").GetString() ?? "tap"))));
            toast.Add(actions);
        }
        var document = new global::Windows.Data.Xml.Dom.XmlDocument();
        // Serialises the XML without formatting and reloads it into the WinRT XmlDocument that the
        // toast constructors need.
        document.LoadXml(toast.ToString(SaveOptions.DisableFormatting));
        // The previous toast is removed only after the new XML is built, so an exception earlier
        // in this item leaves it scheduled.
        if (existing.TryGetValue(key, out var previous)) notifier.RemoveFromSchedule(previous);
        if (schedule is not null) notifier.AddToSchedule(new ScheduledToastNotification(document, schedule.Value) { Tag = key, Group = Group });
        else notifier.Show(new ToastNotification(document) { Tag = key, Group = Group });
    }
        return new { };
    }

    /// <summary>
    /// Ids are compared as invariant-culture strings, matching how Schedule stored the tags.
    /// Duplicate ids collapse in the set.
    /// </summary>
    internal static object Cancel(JsonElement options)
    {
        var ids = options.GetProperty("notifications").EnumerateArray().Select(n => n.GetProperty("id").GetInt32().ToString(CultureInfo.InvariantCulture)).ToHashSet();
        var notifier = Notifier();
        foreach (var entry in notifier.GetScheduledToastNotifications().Where(n => n.Group == Group && ids.Contains(n.Tag)))
            notifier.RemoveFromSchedule(entry);
        // Also removes toasts that were already shown from notification history, using the same
        // app identifier as Notifier.
        foreach (var id in ids)
            ToastNotificationManager.History.Remove(id, Group, global::Windows.ApplicationModel.Package.Current.Id.FamilyName + "!App");
        // Drops the activation entries as well, so old launch strings no longer resolve.
        Activations().Remove(ids.Select(id => int.Parse(id, CultureInfo.InvariantCulture)));
        return new { };
    }
}
