/*
 * Reads an NFC Forum Type 4 tag over ISO 7816 APDUs: it selects the NDEF application and the
 * capability container, takes the NDEF file's id, size and write access from it, then selects the
 * NDEF file and reads NLEN and the message in chunks no longer than the container's MLe. Publish
 * clears NLEN, writes the message in chunks no longer than MLc, sets NLEN and reads it back.
 */
namespace ZalreVo.Windows;

internal static class Type4Tag
{
    internal static TagSnapshot Inspect(IPcscCard card, Action check, byte[]? uid = null)
    {
        byte[] Send(byte[] apdu, int count, string failure = "NFC_PROTOCOL_ERROR") { check(); return Apdu.Exact(card.Transmit(apdu), count, failure); }
        byte[] Read(int offset, int length) => Send([0x00, 0xB0, (byte)(offset >> 8), (byte)offset, (byte)length], length);
        void Update(int offset, byte[] bytes) => Send([0x00, 0xD6, (byte)(offset >> 8), (byte)offset, (byte)bytes.Length, .. bytes], 0, "WRITE_FAILED");
        check();
        Apdu.Data(card.Transmit([0x00, 0xA4, 0x04, 0x00, 0x07, 0xD2, 0x76, 0x00, 0x00, 0x85, 0x01, 0x01, 0x00]), "NDEF_ABSENT");
        Send([0x00, 0xA4, 0x00, 0x0C, 0x02, 0xE1, 0x03], 0, "NDEF_ABSENT");
        // CCLEN(2) version MLe(2) MLc(2), then the NDEF file control TLV: 04 06 id(2) size(2) read write.
        var cc = Read(0, 15);
        var maxRead = Math.Min(cc[3] * 256 + cc[4], 255);
        var maxWrite = Math.Min(cc[5] * 256 + cc[6], 255);
        if (cc[7] != 0x04 || cc[8] < 6 || maxRead == 0 || maxWrite == 0) throw new NfcException("TAG_UNSUPPORTED");
        var size = cc[11] * 256 + cc[12];
        if (cc[14] == 0xFF) throw new NfcException("TAG_PROTECTED");
        if (cc[14] != 0) throw new NfcException("TAG_AUTH_REQUIRED");
        Send([0x00, 0xA4, 0x00, 0x0C, 0x02, cc[9], cc[10]], 0, "NDEF_ABSENT");
        byte[] Message()
        {
            var header = Read(0, 2);
            var length = header[0] * 256 + header[1];
            if (length > size - 2) throw new NfcException("TAG_UNSUPPORTED");
            var message = new List<byte>();
            while (message.Count < length) message.AddRange(Read(2 + message.Count, Math.Min(maxRead, length - message.Count)));
            return [.. message];
        }
        var stored = Message();
        NdefMessage.Validate(stored);
        return new("NFC Forum Type 4", "NFC-Forum-Type-4", uid ?? [], cc, stored, size - 2, stored, (message, _) =>
        {
            Update(0, [0, 0]);
            for (var offset = 0; offset < message.Length; offset += maxWrite) Update(2 + offset, message[offset..Math.Min(offset + maxWrite, message.Length)]);
            Update(0, [(byte)(message.Length >> 8), (byte)message.Length]);
            if (!Message().AsSpan().SequenceEqual(message)) throw new NfcException("WRITE_FAILED");
        });
    }
}
