/*
 * Reads or changes whether the packaged startup task ZalreVo.Startup is enabled, returning the
 * task's state as a string after any change.
 */
using System.Text.Json;
using Windows.ApplicationModel;

namespace ZalreVo.Windows;

static class StartupService
{
    internal static async Task<object?> Execute(JsonElement options, bool update)
    {
        try { _ = Package.Current.Id.Name; }
        catch { throw new InvalidOperationException("WINDOWS_MSIX_INSTALL_REQUIRED"); }
        var task = await StartupTask.GetAsync("ZalreVo.Startup");
        if (update)
        {
            if (!options.TryGetProperty("enabled", out var enabled) ||
                enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidOperationException("WINDOWS_STARTUP_INVALID_OPTION");
            // Enabling only sends a request while the state is Disabled; other states are left
            // unchanged, and disabling is unconditional.
            if (enabled.GetBoolean()) { if (task.State == StartupTaskState.Disabled) await task.RequestEnableAsync(); }
            else task.Disable();
        }
        return new { state = task.State.ToString() };
    }
}
