/*
 * Stand-in for the Windows toast platform on machines without Windows. Notifications are always
 * enabled; scheduled toasts (tag, group, delivery time, XML content) and shown toasts are kept in
 * toasts-scheduled.json and toasts-shown.json in the app's local folder, so they last across runs.
 * A scheduled toast whose delivery time has passed is no longer listed as scheduled.
 */
using System.Text.Json;
using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument : System.Xml.XmlDocument { }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled }

    public static class ToastNotificationManager
    {
        /// <summary>
        /// The application id is ignored here and every notifier writes the same files, whereas on
        /// Windows the id picks which app's toasts the notifier shows.
        /// </summary>
        public static ToastNotifier CreateToastNotifier(string applicationId) => new();
        public static ToastNotificationHistory History { get; } = new();

        internal record Toast(string Tag, string Group, DateTimeOffset DeliveryTime, string Content);
        private static string File(string name) => Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, name);
        internal static List<Toast> Load(string name) =>
            System.IO.File.Exists(File(name)) ? JsonSerializer.Deserialize<List<Toast>>(System.IO.File.ReadAllText(File(name)))! : [];
        internal static void Save(string name, IEnumerable<Toast> toasts) => System.IO.File.WriteAllText(File(name), JsonSerializer.Serialize(toasts));
    }

    public sealed class ToastNotification(XmlDocument content)
    {
        public XmlDocument Content { get; } = content;
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
    }

    public sealed class ScheduledToastNotification(XmlDocument content, DateTimeOffset deliveryTime)
    {
        public XmlDocument Content { get; } = content;
        public DateTimeOffset DeliveryTime { get; } = deliveryTime;
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
    }

    public sealed class ToastNotifier
    {
        private const string Scheduled = "toasts-scheduled.json";
        /// <summary>
        /// Always Enabled in this stub, whatever the user has chosen; on Windows the setting can
        /// come back as disabled.
        /// </summary>
        public NotificationSetting Setting => NotificationSetting.Enabled;
        public void AddToSchedule(ScheduledToastNotification toast) =>
            ToastNotificationManager.Save(Scheduled, [.. ToastNotificationManager.Load(Scheduled), new(toast.Tag, toast.Group, toast.DeliveryTime, toast.Content.OuterXml)]);
        public void RemoveFromSchedule(ScheduledToastNotification toast) =>
            ToastNotificationManager.Save(Scheduled, ToastNotificationManager.Load(Scheduled).Where(t => t.Tag != toast.Tag || t.Group != toast.Group));
        public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications() =>
            [.. ToastNotificationManager.Load(Scheduled).Where(t => t.DeliveryTime > DateTimeOffset.Now).Select(t =>
            {
                var content = new XmlDocument();
                content.LoadXml(t.Content);
                return new ScheduledToastNotification(content, t.DeliveryTime) { Tag = t.Tag, Group = t.Group };
            })];
        /// <summary>
        /// A toast with the same tag and group as one already shown is appended as a second entry
        /// here, whereas Windows replaces the earlier toast.
        /// </summary>
        public void Show(ToastNotification toast) =>
            ToastNotificationManager.Save(ToastNotificationHistory.Shown, [.. ToastNotificationManager.Load(ToastNotificationHistory.Shown), new(toast.Tag, toast.Group, DateTimeOffset.Now, toast.Content.OuterXml)]);
    }

    public sealed class ToastNotificationHistory
    {
        internal const string Shown = "toasts-shown.json";
        public void Remove(string tag, string group, string applicationId) =>
            ToastNotificationManager.Save(Shown, ToastNotificationManager.Load(Shown).Where(t => t.Tag != tag || t.Group != group));
    }
}
