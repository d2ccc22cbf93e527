/*
 * Runs the built program as the app does: one request line (and a second line where given) on
 * its standard input with --request, in a fresh XDG_DATA_HOME, and returns the JSON it prints.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZalreVo.Windows.Tests;

internal sealed class App : IDisposable
{
    /// <summary>
    /// Finds the app's build output by replacing the /tests/bin/ segment of the test's own
    /// directory with /src/bin/, so both projects must share one configuration and target folder;
    /// with backslashes or without that segment the string is left unchanged.
    /// </summary>
    internal static readonly string Output = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
    internal readonly string Home = Directory.CreateTempSubdirectory().FullName;
    internal readonly Dictionary<string, string> Environment = [];
    internal string Data(string name) => Path.Combine(Home, "ZalreVo", name);

    internal JsonElement Run(string command, object options, string? second = null)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Output, "ZalreVo.Windows.dll"), "--request"]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = Home;
        // Applied after XDG_DATA_HOME, so an entry of that name in Environment would override it.
        foreach (var (name, value) in Environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.WriteLine(JsonSerializer.Serialize(new { command, options }));
        if (second is not null) process.StandardInput.WriteLine(second);
        // Closing standard input ends the app's input, so it sees only the request and the
        // optional second line.
        process.StandardInput.Close();
        // Output is read to the end before waiting for exit, so a full pipe cannot stall the
        // child; Clone detaches the element from the parsed document.
        var output = JsonDocument.Parse(process.StandardOutput.ReadToEnd()).RootElement.Clone();
        process.WaitForExit();
        // The exit code must be 0 when the reply has a result property and 1 otherwise, as for an
        // error reply.
        Assert.Equal(output.TryGetProperty("result", out _) ? 0 : 1, process.ExitCode);
        return output;
    }

    internal JsonElement Result(string command, object? options = null) => Run(command, options ?? new { }).GetProperty("result");
    internal string? Error(string command, object options, string? second = null) => Run(command, options, second).GetProperty("error").GetString();
    /// <summary>
    /// Deletes the whole home recursively, including any tag image a test wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(Home, true);
}
