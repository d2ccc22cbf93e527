/*
 * Keeps the entries behind the URLs that toasts launch. Add stores a notification's id, action and
 * extra under a fresh random token and returns the app URL for the toast's route with that token;
 * Read finds the entry again from such a URL, and with consume removes it so a URL activates once.
 * The file is rewritten whole (temporary file, then move), and expired entries go at every write.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalreVo.Windows;

internal sealed record NotificationActivation(int Id, string Action, JsonElement Extra, DateTimeOffset Expires);

internal sealed class NotificationActivations(string path)
{
    private Dictionary<string, NotificationActivation> Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, NotificationActivation>>(File.ReadAllText(path)) ?? [] : [];

    private void Save(Dictionary<string, NotificationActivation> entries) =>
        Program.WriteFile(path, JsonSerializer.Serialize(entries.Where(e => e.Value.Expires > DateTimeOffset.UtcNow).ToDictionary()));

    internal string Add(int id, string action, JsonElement extra, DateTimeOffset expires)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var entries = Load();
        entries[token] = new(id, action, extra.Clone(), expires);
        Save(entries);
        var route = extra.GetProperty("path").GetString() ?? "/reminders";
        return "com.zalrevo.app:/" + route + (route.Contains('?') ? '&' : '?') + "activation=" + token;
    }

    internal NotificationActivation? Read(string url, bool consume)
    {
        var match = Regex.Match(url, "[?&]activation=([0-9A-F]{32})(?:&|#|$)");
        var entries = Load();
        if (!match.Success || !entries.Remove(match.Groups[1].Value, out var entry) || entry.Expires <= DateTimeOffset.UtcNow) return null;
        if (consume) Save(entries);
        return entry;
    }

    internal void Remove(IEnumerable<int> ids)
    {
        var set = ids.ToHashSet();
        var entries = Load();
        Save(entries.Where(e => !set.Contains(e.Value.Id)).ToDictionary());
    }
}
