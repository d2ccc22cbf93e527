/*
 * Handles two host requests: Status lists the PC/SC readers and their capabilities, and Write
 * waits for a tag on the chosen reader and writes one https link to it. Write validates the link,
 * starts a stdin listener whose "cancel" line sets a shared flag, and polls for a card. Execute
 * then inspects the tag, enforces capacity and overwrite consent, inspects the tag again to
 * confirm it is the same one, and publishes the record. Every failure surfaces as an NfcException
 * whose message is a short code.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZalreVo.Windows;

internal static class NfcService
{
    /// <summary>
    /// A transport failure returns a reader-less result of the same shape instead of throwing;
    /// permissionProvisioned just mirrors whether any reader was found.
    /// </summary>
    internal static object Status()
    {
        try
        {
            using var transport = new PcscTransport();
            var readers = transport.ListReaders();
            return new
            {
                supported = true,
                hasAdapter = readers.Count > 0,
                permissionProvisioned = readers.Count > 0,
                platform = "windows",
                readers = readers.Count,
                readerList = readers.Select(r => new { r.Id, r.Name, r.AdapterId, capabilities = new { card = "probe", r.Type2, mifareClassic = r.Classic } }).ToArray()
            };
        }
        catch (NfcException)
        {
            return new
            {
                supported = true,
                hasAdapter = false,
                permissionProvisioned = false,
                platform = "windows",
                readers = 0,
                readerList = Array.Empty<object>()
            };
        }
    }

    internal static object Write(JsonElement options)
    {
        // Encoding here only validates, before any reader is opened, so a bad link fails with
        // WRITE_FAILED (or TAG_TOO_SMALL) without touching hardware.
        NdefMessage.Uri(options.GetProperty("uri").GetString() ?? "");
        using var transport = new PcscTransport();
        var reader = ReaderAdapters.Select(transport.ListReaders(), Text(options, "readerId"));
        var cancelled = 0;
        // The listener reads a single stdin line and only the exact text cancel sets the flag.
        // Check turns that flag into SESSION_CANCELED at every checkpoint, including those inside
        // the tag inspectors.
        new Thread(() => { if (Console.In.ReadLine() == "cancel") Interlocked.Exchange(ref cancelled, 1); }) { IsBackground = true }.Start();
        void Check()
        {
            if (Volatile.Read(in cancelled) != 0)
                throw new NfcException("SESSION_CANCELED");
        }
        var deadline = Stopwatch.StartNew();
        // The loop polls every 100 ms for up to 120 seconds, and a null card means no tag is
        // present yet. Expiry reports the same code as a user cancel.
        while (deadline.Elapsed < TimeSpan.FromSeconds(120))
        {
            Check();
            using var card = transport.Connect(reader.Id);
            if (card is not null)
            {
                using var transaction = card.BeginTransaction();
                return Execute(reader, card, options, Check);
            }
            Thread.Sleep(100);
        }
        throw new NfcException("SESSION_CANCELED");
    }

    internal static string? Text(JsonElement options, string name) =>
        options.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal static object Execute(ReaderDescriptor reader, IPcscCard card, JsonElement options, Action check)
    {
        var encoded = NdefMessage.Uri(Text(options, "uri") ?? "");
        var secret = Text(options, "consentSecret") ?? "";

        TagSnapshot Inspect()
        {
            check();
            // The parser is picked from the storage type derived from the ATR: 1 and 2 are Classic
            // (2 meaning 4K), 3 is Type 2, and 0 is Type 4 with the storage UID; any other value
            // is rejected.
            if (reader.Type2 || reader.Classic)
            {
                var adapter = new StorageAdapter(card, reader);
                var type = StorageAdapter.StorageType(card.Atr);
                return type is 1 or 2
                    ? ClassicTag.Inspect(adapter, type == 2, check)
                    : type == 3 ? Type2Tag.Inspect(adapter, check) : type == 0 ? Type4Tag.Inspect(card, check, adapter.Uid()) : throw new NfcException("TAG_UNSUPPORTED");
            }
            return Type4Tag.Inspect(card, check);
        }

        var first = Inspect();
        if (encoded.Length > first.Capacity) throw new NfcException("TAG_TOO_SMALL");
        var supplied = Text(options, "overwriteToken");
        // A supplied token must verify against this reader, snapshot and record. Without a token,
        // a tag holding any message is refused, and the error carries a fresh token for a retry.
        // An empty tag needs no token.
        if (supplied is not null) OverwriteConsent.Verify(secret, supplied, reader.Id, first, encoded, DateTimeOffset.UtcNow);
        else if (first.Message.Length != 0) throw new NfcException("TAG_NOT_EMPTY", overwriteToken: OverwriteConsent.Create(secret, reader.Id, first, encoded, DateTimeOffset.UtcNow));
        var second = Inspect();
        // The second read catches a tag that was swapped or rewritten after the consent decision.
        if (second.Fingerprint != first.Fingerprint) throw new NfcException("TAG_CHANGED");
        check();
        second.Publish(encoded, check);
        return new { ok = true, verified = true, capacity = second.Capacity, bytesWritten = encoded.Length, tagFamily = second.Family, mapping = second.Mapping, readerId = reader.Id, adapterId = reader.AdapterId };
    }
}

internal sealed class NfcException : InvalidOperationException
{
    public NfcException(string code, string? overwriteToken = null) : base(code)
    {
        OverwriteToken = overwriteToken;
    }

    internal string? OverwriteToken { get; }
}
