/*
 * nfc.status and nfc.write through the built program on the PC/SC reader stand-in, with tag images
 * built here, then the NDEF, Classic and ATR rules that the writes rest on.
 */
using System.Text.Json;

namespace ZalreVo.Windows.Tests;

public class NfcTests
{
    private const string Link = "https://example.com/a";
    private static readonly string Secret = Convert.ToBase64String(new byte[32]);

    private static byte[] Ntag(int length = 180)
    {
        var tag = new byte[length];
        // Offset 12 is page 3, the capability container Type2Tag checks: E1, version, a size byte
        // (0x12 gives 18*8 = 144 data bytes for the default image, 0x3E gives 496), then 00 for
        // open write access. Page 4 begins with an empty NDEF TLV, 03 00, followed by the FE
        // terminator.
        byte[] header = [0x04, 0x11, 0x22, 0x00, 0x33, 0x44, 0x55, 0x66, 0, 0, 0, 0, 0xE1, 0x10, (byte)(length == 180 ? 0x12 : 0x3E), 0, 0x03, 0x00, 0xFE];
        header.CopyTo(tag, 0);
        return tag;
    }

    /// <summary>
    /// The access parameter is the general purpose byte of each NDEF sector trailer, and key is the
    /// first byte of key A, so 0xFF there stops the well-known NFC Forum key D3F7D3F7D3F7 from
    /// matching.
    /// </summary>
    private static byte[] Classic(bool fourK, byte access = 0x40, byte key = 0xD3)
    {
        var tag = new byte[fourK ? 4096 : 1024];
        new byte[] { 0x5A, 0x11, 0x22, 0x33 }.CopyTo(tag, 0);
        for (var sector = 0; sector < (fourK ? 40 : 16); sector++)
        {
            // A trailer is the last block of its sector: block 3 of a sector below 32 and block 15
            // of a larger sector above, times 16 bytes per block.
            var at = (ClassicTag.FirstBlock(sector) + (sector < 32 ? 3 : 15)) * 16;
            // Sectors 0 and 16 hold the directory, with the public MAD key A0A1A2A3A4A5; their
            // general purpose byte is C1 for a 1K image and C2 for a 4K image.
            byte[] trailer = sector is 0 or 16
                ? [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x78, 0x77, 0x88, (byte)(sector == 16 ? 0 : fourK ? 0xC2 : 0xC1)]
                : [key, 0xF7, 0xD3, 0xF7, 0xD3, 0xF7, 0x7F, 0x07, 0x88, access];
            trailer.CopyTo(tag, at);
        }
        // Fills a MAD: info byte 1, then for each sector the application id 0xE103 written low
        // byte first, and the CRC over the bytes after it, 31 bytes for the one-block-pair
        // directory at offset 16 and 47 for the three-block one at offset 1024.
        void Directory(int at, int entries)
        {
            tag[at + 1] = 1;
            for (var entry = 0; entry < entries; entry++) { tag[at + 2 + 2 * entry] = 3; tag[at + 3 + 2 * entry] = 0xE1; }
            tag[at] = ClassicTag.MadCrc(tag[(at + 1)..(at + (entries > 15 ? 48 : 32))]);
        }
        Directory(16, 15);
        if (fourK) Directory(64 * 16, 23);
        // Offset 64 is block 4, the first data block of sector 1, which gets an empty NDEF TLV.
        new byte[] { 0x03, 0x00, 0xFE }.CopyTo(tag, 64);
        return tag;
    }

    private static App Reader(byte[]? tag)
    {
        var app = new App();
        app.Environment["ZALREVO_PCSC_TAG"] = Path.Combine(app.Home, "tag.bin");
        if (tag is not null) File.WriteAllBytes(app.Environment["ZALREVO_PCSC_TAG"], tag);
        return app;
    }

    /// <summary>
    /// Looks for the encoded message anywhere in the image, without checking where it sits.
    /// </summary>
    private static bool Holds(App app, string link) => File.ReadAllBytes(app.Environment["ZALREVO_PCSC_TAG"]).AsSpan().IndexOf(NdefMessage.Uri(link)) >= 0;

    [Fact]
    public void StatusListsTheReaders()
    {
        using var app = Reader(null);
        var status = app.Result("nfc.status");
        Assert.Equal(1, status.GetProperty("readers").GetInt32());
        Assert.Equal("ACS ACR122U PICC Interface 0", status.GetProperty("readerList")[0].GetProperty("Name").GetString());
        Assert.True(status.GetProperty("readerList")[0].GetProperty("capabilities").GetProperty("mifareClassic").GetBoolean());
        // An empty reader list means no adapter and zero readers.
        app.Environment["ZALREVO_PCSC_READERS"] = "";
        status = app.Result("nfc.status");
        Assert.False(status.GetProperty("hasAdapter").GetBoolean());
        Assert.Equal(0, status.GetProperty("readers").GetInt32());
    }

    [Theory]
    [InlineData("NTAG213", 4)]
    [InlineData("MIFARE Classic 1K", 1)]
    [InlineData("MIFARE Classic 4K", 2)]
    [InlineData("NFC Forum Type 4", 0)]
    public void WritesALinkToAnEmptyTag(string family, int kind)
    {
        // The kind only picks the image: 4 gives the default NTAG image, 0 gives 302 zero bytes
        // for the Type 4 card, and 1 or 2 give a Classic 1K or 4K image.
        using var app = Reader(kind switch { 4 => Ntag(), 0 => new byte[302], _ => Classic(kind == 2) });
        var result = app.Result("nfc.write", new { uri = Link, consentSecret = Secret });
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal(family, result.GetProperty("tagFamily").GetString());
        // The count is the NDEF message alone, without the TLV header.
        Assert.Equal(NdefMessage.Uri(Link).Length, result.GetProperty("bytesWritten").GetInt32());
        Assert.True(Holds(app, Link));
    }

    [Fact]
    public void OverwriteNeedsTheTokenForTheSameLink()
    {
        using var app = Reader(Ntag(540));
        app.Result("nfc.write", new { uri = Link, consentSecret = Secret });
        // The first write filled the tag, so a different link is refused and the reply carries an
        // overwrite token.
        var refused = app.Run("nfc.write", new { uri = "https://example.com/b", consentSecret = Secret });
        Assert.Equal("TAG_NOT_EMPTY", refused.GetProperty("error").GetString());
        var overwriteToken = refused.GetProperty("overwriteToken").GetString();
        // The token is not accepted for a different link than the one refused, giving TAG_CHANGED.
        Assert.Equal("TAG_CHANGED", app.Error("nfc.write", new { uri = "https://example.com/c", consentSecret = Secret, overwriteToken }));
        Assert.True(app.Result("nfc.write", new { uri = "https://example.com/b", consentSecret = Secret, overwriteToken }).GetProperty("ok").GetBoolean());
        Assert.True(Holds(app, "https://example.com/b"));
    }

    [Fact]
    public void WriteRefusesBadLinksReadersAndCancels()
    {
        using var app = Reader(Ntag());
        // An http link is refused with WRITE_FAILED.
        Assert.Equal("WRITE_FAILED", app.Error("nfc.write", new { uri = "http://example.com/a" }));
        // With 150 extra characters the message no longer fits the 144-byte data area of the
        // default image.
        Assert.Equal("TAG_TOO_SMALL", app.Error("nfc.write", new { uri = Link + new string('a', 150) }));
        File.Delete(app.Environment["ZALREVO_PCSC_TAG"]);
        // With the image deleted the write waits, and the second input line cancel ends it.
        Assert.Equal("SESSION_CANCELED", app.Error("nfc.write", new { uri = Link }, "cancel"));
        // Readers are separated by semicolons; with two of them the write must be told which one
        // to use.
        app.Environment["ZALREVO_PCSC_READERS"] = "ACS ACR122U PICC Interface 0;ACS ACR122U PICC Interface 1";
        Assert.Equal("NFC_READER_SELECTION_REQUIRED", app.Error("nfc.write", new { uri = Link }));
    }

    [Fact]
    public void ClassicSectorsMustBeOpenAndKeyed()
    {
        // A general purpose byte of 0x43 in the NDEF sectors makes the tag count as protected.
        using (var app = Reader(Classic(false, access: 0x43))) Assert.Equal("TAG_PROTECTED", app.Error("nfc.write", new { uri = Link }));
        using (var app = Reader(Classic(false, key: 0xFF))) Assert.Equal("TAG_AUTH_REQUIRED", app.Error("nfc.write", new { uri = Link }));
        var tag = Classic(false);
        // Clears the high byte of sector 5's MAD entry, turning E103 into 0003, then recomputes
        // the CRC so that the refusal comes from the entry and not from the checksum.
        tag[16 + 11] = 0;
        tag[16] = ClassicTag.MadCrc(tag[17..48]);
        using (var app = Reader(tag)) Assert.Equal("TAG_UNSUPPORTED", app.Error("nfc.write", new { uri = Link }));
    }

    [Fact]
    public void TlvIsFoundAndReplacedInPlace()
    {
        // A URI record with header D1, type length 1, payload length 4, type U, prefix code 04 and
        // a.b; the area puts a NULL TLV before the NDEF TLV 03 08, so the TLV starts at offset 1,
        // the terminator sits at 11 and End is 12.
        byte[] record = [0xD1, 0x01, 0x04, 0x55, 0x04, 0x61, 0x2E, 0x62];
        byte[] area = [0x00, 0x03, 0x08, .. record, 0xFE, 0x00, 0x00, 0x00, 0x00];
        var tlv = NdefTlv.Inspect(area);
        Assert.Equal((1, 12), (tlv.Offset, tlv.End));
        Assert.Equal(record, tlv.Message);
        var target = tlv.Target(area, record, 4);
        Assert.Equal(0xFE, target[11]);
        Assert.Equal(area[..12], target[..12]);
        // A 14-byte message with its two-byte header from offset 1 needs 17 bytes, one more than
        // the 16-byte area.
        Assert.Equal("TAG_TOO_SMALL", Assert.Throws<NfcException>(() => tlv.Target(area, new byte[14], 4)).Message);
        Assert.Equal("NDEF_ABSENT", Assert.Throws<NfcException>(() => NdefTlv.Inspect(new byte[8])).Message);
        // 03 FF opens the three-byte length form, giving 0x0010 = 16, but only one byte follows,
        // so the TLV is refused.
        Assert.Equal("TAG_UNSUPPORTED", Assert.Throws<NfcException>(() => NdefTlv.Inspect([0x03, 0xFF, 0x00, 0x10, 0x00])).Message);
    }

    /// <summary>
    /// Each message breaks one NDEF framing rule: a second record that again sets message begin, a
    /// byte after the record with message end, the chunk flag, no message end flag, type format 6
    /// (unchanged) in an unchunked record, and a payload length of 9 with no payload bytes.
    /// </summary>
    [Theory]
    [InlineData("91010055D1010055")]
    [InlineData("D1010055FF")]
    [InlineData("B1010055")]
    [InlineData("91010055")]
    [InlineData("D601000000")]
    [InlineData("D1010955")]
    public void ValidateRefusesMalformedMessages(string hex) =>
        Assert.Equal("TAG_UNSUPPORTED", Assert.Throws<NfcException>(() => NdefMessage.Validate(Convert.FromHexString(hex))).Message);

    [Fact]
    public void StorageTypeReadsTheCardNameOnlyFromAValidAtr()
    {
        // A PC/SC storage-card ATR: the historical bytes 80 4F 0C carry RID A000000306, standard
        // byte 03 and card name 00 01, read as 1. The last byte is the checksum, so changing it to
        // 6B gives 0, and an ATR without these historical bytes also gives 0.
        byte[] atr = [0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A];
        Assert.Equal(1, StorageAdapter.StorageType(atr));
        Assert.Equal(0, StorageAdapter.StorageType([.. atr[..19], 0x6B]));
        Assert.Equal(0, StorageAdapter.StorageType([0x3B, 0x80, 0x80, 0x01, 0x01]));
    }
}
