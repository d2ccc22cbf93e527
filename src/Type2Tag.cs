/*
 * Reads an NFC Forum Type 2 tag (NTAG213, 215 or 216) through the reader's storage commands. The
 * chip's version names it; page 3 is the capability container with the data area's size and write
 * access; the data area from page 4 holds the NDEF TLV, is read four pages at a time and written
 * one four-byte page at a time.
 */
namespace ZalreVo.Windows;

internal static class Type2Tag
{
    private static readonly Dictionary<string, string> Chips = new()
    {
        ["0004040201000F03"] = "NTAG213", ["0004040201001103"] = "NTAG215", ["0004040201001303"] = "NTAG216",
    };

    internal static TagSnapshot Inspect(StorageAdapter adapter, Action check)
    {
        check();
        var version = adapter.GetVersion();
        if (!Chips.TryGetValue(Convert.ToHexString(version), out var family)) throw new NfcException("TAG_UNSUPPORTED");
        check();
        var cc = adapter.Read(3, 4);
        if (cc[0] != 0xE1) throw new NfcException("NDEF_ABSENT");
        if (cc[3] == 0x0F) throw new NfcException("TAG_PROTECTED");
        if (cc[3] != 0) throw new NfcException("TAG_UNSUPPORTED");
        var size = cc[2] * 8;
        byte[] Read()
        {
            var data = new List<byte>();
            for (var offset = 0; offset < size; offset += 16) { check(); data.AddRange(adapter.Read(4 + offset / 4, 16)); }
            return [.. data.Take(size)];
        }
        return TagSnapshot.Tlv(family, "NFC-Forum-Type-2", adapter.Uid(), [.. version, .. cc], Read(), 4, Read, (offset, page) => adapter.Write(4 + offset / 4, page));
    }
}
