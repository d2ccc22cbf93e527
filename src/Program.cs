/*
 * Runs either as the widget COM server or, with --request, as a one-shot helper. In helper mode it
 * reads one JSON line from stdin, dispatches its command and options to a service, and writes a
 * JSON object with either result or error to stdout. Shared helpers locate and replace files in
 * the packaged app's local data folder.
 */
using System.Text.Json;

namespace ZalreVo.Windows;

static class Program
{
    [System.MTAThread]
    static int Main(string[] args)
    {
        if (!args.Contains("--request")) return WidgetServer.Run();
        try
        {
            // Only the first stdin line is read; no input becomes an empty object, whose missing
            // command property throws into the generic failure branch.
            using var request = JsonDocument.Parse(Console.In.ReadLine() ?? "{}");
            var root = request.RootElement;
            var command = root.GetProperty("command").GetString();
            var options = root.GetProperty("options");
            // An unknown command throws an InvalidOperationException, so its message is reported
            // as the error code.
            object? result = command switch
            {
                "startup.get" => StartupService.Execute(options, false).GetAwaiter().GetResult(),
                "startup.set" => StartupService.Execute(options, true).GetAwaiter().GetResult(),
                "notifications.checkPermissions" => NotificationService.Permissions(),
                "notifications.getPending" => NotificationService.Pending(),
                "notifications.activate" => NotificationService.Activate(options),
                "notifications.schedule" => NotificationService.Schedule(options),
                "notifications.cancel" => NotificationService.Cancel(options),
                "notifications.registerActionTypes" => NotificationService.RegisterActions(options),
                "widgets.sync" => WidgetServer.Sync(options),
                "widgets.status" => WidgetServer.Status(),
                "passkeys.isSupported" => PasskeyService.Supported(),
                "passkeys.register" => PasskeyService.Perform(options, true),
                "passkeys.authenticate" => PasskeyService.Perform(options, false),
                "nfc.status" => NfcService.Status(),
                "nfc.write" => NfcService.Write(options),
                _ => throw new InvalidOperationException("WINDOWS_METHOD_UNSUPPORTED")
            };
            Console.Write(JsonSerializer.Serialize(new { result }));
            return 0;
        }
        catch (Exception error)
        {
            // InvalidOperationException messages, including those of subclasses, pass through as
            // codes; anything else becomes its HRESULT in eight hex digits, e.g. -2147024891 gives
            // WINDOWS_API_FAILED:0x80070005. overwriteToken stays null unless the failure is an
            // NfcException.
            Console.Write(JsonSerializer.Serialize(new
            {
                error = error is InvalidOperationException ? error.Message : $"WINDOWS_API_FAILED:0x{error.HResult:X8}",
                overwriteToken = (error as NfcException)?.OverwriteToken
            }));
            return 1;
        }
    }

    internal static string DataFile(string name)
    {
        try
        {
            // ApplicationData.Current only resolves in a packaged process, so any failure here is
            // reported as a missing MSIX install.
            return Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, name);
        }
        catch
        {
            throw new InvalidOperationException("WINDOWS_MSIX_INSTALL_REQUIRED");
        }
    }

    internal static void WriteData(string name, string value) => WriteFile(DataFile(name), value);

    internal static void WriteFile(string destination, string value)
    {
        // A uniquely named temporary file beside the destination is written first and then moved
        // over it, so readers do not see a half-written file and concurrent writers cannot share a
        // temporary name.
        var temporary = destination + "." + Guid.NewGuid() + ".tmp";
        File.WriteAllText(temporary, value);
        File.Move(temporary, destination, true);
    }
}
