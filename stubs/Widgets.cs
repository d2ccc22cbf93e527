/*
 * Stand-in for the Windows widget board on machines without Windows. The pinned widgets are read
 * from widget-board.json in the app's local folder, a JSON array of {id, definitionId, size} that a
 * person or a test writes; UpdateWidget keeps each widget's last template and data in
 * widget-<id>.json there. There is no COM here, so MarshalInspectable cannot hand the provider out.
 */
using System.Text.Json;
using Microsoft.Windows.Widgets;

namespace Microsoft.Windows.Widgets
{
    public enum WidgetSize { Small, Medium, Large }
}

namespace Microsoft.Windows.Widgets.Providers
{
    public sealed class WidgetContext
    {
        public string Id { get; init; } = "";
        public string DefinitionId { get; init; } = "";
        public WidgetSize Size { get; init; }
    }

    public sealed class WidgetInfo(WidgetContext context) { public WidgetContext WidgetContext { get; } = context; }
    public sealed class WidgetActionInvokedArgs(WidgetContext context) { public WidgetContext WidgetContext { get; } = context; }
    public sealed class WidgetContextChangedArgs(WidgetContext context) { public WidgetContext WidgetContext { get; } = context; }

    public sealed class WidgetUpdateRequestOptions(string widgetId)
    {
        public string WidgetId { get; } = widgetId;
        public string Template { get; set; } = "";
        public string Data { get; set; } = "";
    }

    public interface IWidgetProvider
    {
        void CreateWidget(WidgetContext context);
        void DeleteWidget(string id, string state);
        void OnActionInvoked(WidgetActionInvokedArgs args);
        void OnWidgetContextChanged(WidgetContextChangedArgs args);
        void Activate(WidgetContext context);
        void Deactivate(string id);
    }

    public sealed class WidgetManager
    {
        private record Pinned(string Id, string DefinitionId, string Size);
        private static string File(string name) => Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, name);
        public static WidgetManager GetDefault() => new();
        public WidgetInfo[] GetWidgetInfos() => System.IO.File.Exists(File("widget-board.json"))
            ? [.. JsonSerializer.Deserialize<Pinned[]>(System.IO.File.ReadAllText(File("widget-board.json")), JsonSerializerOptions.Web)!
                .Select(w => new WidgetInfo(new() { Id = w.Id, DefinitionId = w.DefinitionId, Size = Enum.Parse<WidgetSize>(w.Size, true) }))]
            : [];
        public void UpdateWidget(WidgetUpdateRequestOptions options) => System.IO.File.WriteAllText(File("widget-" + options.WidgetId + ".json"),
            JsonSerializer.Serialize(new { template = options.Template, data = options.Data }));
    }
}

namespace WinRT
{
    public static class MarshalInspectable<T>
    {
        public static nint FromManaged(T value, bool unwrap = false) => throw new PlatformNotSupportedException();
    }
}
