/*
 * The startup, notification and widget commands through the built program on the host stand-ins.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalreVo.Windows.Tests;

public class HostJobTests
{
    [Fact]
    public void StartupTaskIsReadAndSet()
    {
        using var app = new App();
        Assert.Equal("Disabled", app.Result("startup.get").GetProperty("state").GetString());
        Assert.Equal("Enabled", app.Result("startup.set", new { enabled = true }).GetProperty("state").GetString());
        Assert.Equal("Enabled", app.Result("startup.get").GetProperty("state").GetString());
        Assert.Equal("Disabled", app.Result("startup.set", new { enabled = false }).GetProperty("state").GetString());
        // A string where a boolean is expected must be refused with this code.
        Assert.Equal("WINDOWS_STARTUP_INVALID_OPTION", app.Error("startup.set", new { enabled = "yes" }));
    }

    [Fact]
    public void PermissionsAreGranted()
    {
        using var app = new App();
        Assert.Equal("granted", app.Result("notifications.checkPermissions").GetProperty("permission").GetString());
    }

    [Fact]
    public void NotificationsAreScheduledActivatedAndCancelled()
    {
        using var app = new App();
        // Registers the action type reminder with one button, Done; notification 7 below uses it.
        app.Result("notifications.registerActionTypes", new { types = new[] { new { id = "reminder", actions = new[] { new { id = "done", title = "Done" } } } } });
        // Notification 7 is scheduled a day ahead; 8 has no schedule, so it is expected to be
        // shown at once instead of being scheduled.
        app.Result("notifications.schedule", new
        {
            notifications = new object[]
            {
                new { id = 7, title = "Rent", body = "Pay it", actionTypeId = "reminder", schedule = new { at = DateTimeOffset.UtcNow.AddDays(1) }, extra = new { path = "/reminders/7" } },
                new { id = 8, title = "Now", body = "Shown now", extra = new { path = "/calendar" } },
            },
        });
        var pending = app.Result("notifications.getPending").GetProperty("notifications");
        // Only 7 is pending, because 8 went to the shown list instead.
        Assert.Equal(7, Assert.Single(pending.EnumerateArray()).GetProperty("id").GetInt32());
        Assert.Equal("/reminders/7", pending[0].GetProperty("extra").GetProperty("path").GetString());
        var toast = File.ReadAllText(app.Data("toasts-scheduled.json"));
        Assert.Contains("Done", toast);
        // A shown toast's tag is the notification id as text.
        Assert.Equal("8", Assert.Single(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(app.Data("toasts-shown.json"))).EnumerateArray()).GetProperty("Tag").GetString());
        var url = Regex.Match(JsonSerializer.Deserialize<JsonElement>(toast)[0].GetProperty("Content").GetString()!, "launch=\"([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith("com.zalrevo.app://reminders/7?", url);
        // A launch without a button is reported as the action tap, together with the stored id.
        var activated = app.Result("notifications.activate", new { url });
        Assert.Equal("tap", activated.GetProperty("action").GetString());
        Assert.Equal(7, activated.GetProperty("notification").GetProperty("id").GetInt32());
        // A second activation with the same URL must give null, because the token works only once.
        Assert.Equal(JsonValueKind.Null, app.Result("notifications.activate", new { url }).ValueKind);
        app.Result("notifications.cancel", new { notifications = new[] { new { id = 7 }, new { id = 8 } } });
        Assert.Empty(app.Result("notifications.getPending").GetProperty("notifications").EnumerateArray());
        // Cancelling removes the shown toast as well as the scheduled one, and the emptied list is
        // saved as an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(app.Data("toasts-shown.json")));
    }

    [Fact]
    public void ScheduleRefusesBadRoutesAndSkipsPastToasts()
    {
        using var app = new App();
        // A route that begins with two slashes is refused before anything is stored.
        Assert.Equal("INVALID_NOTIFICATION_ROUTE", app.Error("notifications.schedule", new { notifications = new[] { new { id = 1, title = "t", body = "b", extra = new { path = "//elsewhere" } } } }));
        // A delivery time one minute in the past is neither scheduled nor shown, so the shown list
        // file is not even created.
        app.Result("notifications.schedule", new { notifications = new[] { new { id = 2, title = "t", body = "b", schedule = new { at = DateTimeOffset.UtcNow.AddMinutes(-1) }, extra = new { path = "/reminders" } } } });
        Assert.Empty(app.Result("notifications.getPending").GetProperty("notifications").EnumerateArray());
        Assert.False(File.Exists(app.Data("toasts-shown.json")));
        app.Result("notifications.schedule", new { notifications = new[] { new { id = 2, title = "t", body = "b", schedule = new { at = DateTimeOffset.UtcNow.AddDays(1) }, extra = new { path = "/reminders" } } } });
        app.Result("notifications.schedule", new { notifications = new[] { new { id = 2, title = "t", body = "b", schedule = new { at = DateTimeOffset.UtcNow.AddMinutes(-1) }, extra = new { path = "/reminders" } } } });
        Assert.Empty(app.Result("notifications.getPending").GetProperty("notifications").EnumerateArray());
    }

    [Fact]
    public void WidgetsSyncToPinnedCardsAndReportStatus()
    {
        using var app = new App();
        Assert.Equal(0, app.Result("widgets.status").GetProperty("count").GetInt32());
        File.WriteAllText(app.Data("widget-board.json"), """[{"id":"r","definitionId":"ZalreVo.Reminders","size":"medium"},{"id":"c","definitionId":"ZalreVo.Calendar","size":"large"}]""");
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // Today has an activity count of 3 and appears twice in reminderDates, which the reminders
        // card must show as 2 reminders.
        var payload = JsonSerializer.Serialize(new { language = "en", cells = new[] { new { date = today, activityCount = 3 } }, reminderDates = new[] { today, today } });
        Assert.True(app.Result("widgets.sync", new { payload }).GetProperty("synced").GetBoolean());
        string Card(string id) => JsonDocument.Parse(File.ReadAllText(app.Data($"widget-{id}.json"))).RootElement.GetProperty("template").GetString()!.Replace("\\u0027", "'");
        Assert.Contains("Today's activities: 3", Card("r"));
        Assert.Contains($"{today}: 2 reminders", Card("r"));
        Assert.Contains("Calendar", Card("c"));
        Assert.Equal(7, Regex.Matches(Card("c"), "ColumnSet").Count);
        var status = app.Result("widgets.status");
        Assert.Equal(2, status.GetProperty("count").GetInt32());
        Assert.Equal("Large", status.GetProperty("widgets")[1].GetProperty("size").GetString());
        // One character past 4 MiB, that is 4,194,305 characters, must be refused as too large.
        Assert.Equal("WIDGET_PAYLOAD_TOO_LARGE", app.Error("widgets.sync", new { payload = new string(' ', 4 * 1024 * 1024 + 1) }));
    }

    [Fact]
    public void UnknownCommandIsUnsupported()
    {
        using var app = new App();
        // Any command name the app does not know gives WINDOWS_METHOD_UNSUPPORTED.
        Assert.Equal("WINDOWS_METHOD_UNSUPPORTED", app.Error("clipboard.read", new { }));
    }
}
