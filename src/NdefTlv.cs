/*
 * Builds and checks the NDEF bytes stored on a tag. NdefMessage.Uri encodes one https link as a
 * single URI record, and Validate walks a stored message record by record. NdefTlv locates the
 * NDEF TLV in a tag's raw data area and builds the replacement bytes. Malformed layouts are
 * rejected with a code rather than repaired.
 */
using System.Text;

namespace ZalreVo.Windows;

internal static class NdefMessage
{
    internal static byte[] Uri(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Scheme != "https" || parsed.UserInfo.Length != 0 || !uri.StartsWith("https://", StringComparison.Ordinal))
            throw new NfcException("WRITE_FAILED");
        var abbreviated = uri.StartsWith("https://www.", StringComparison.Ordinal);
        var payload = Encoding.UTF8.GetBytes(uri[(abbreviated ? 12 : 8)..]);
        if (payload.Length > 4096) throw new NfcException("TAG_TOO_SMALL");
        var length = payload.Length + 1;
        return (length <= 255 ? new byte[] { 0xD1, 1, (byte)length } : new byte[] { 0xC1, 1, 0, 0, (byte)(length >> 8), (byte)length }).Concat(new[] { (byte)'U', (byte)(abbreviated ? 2 : 4) }).Concat(payload).ToArray();
    }

    internal static void Validate(byte[] bytes)
    {
        var offset = 0;
        var first = true;
        var terminal = false;
        void Bad() { throw new NfcException("TAG_UNSUPPORTED"); }
        while (offset < bytes.Length)
        {
            if (terminal || offset + 2 > bytes.Length) Bad();
            var flags = bytes[offset++];
            var type = bytes[offset++];
            // Only the first record may carry the begin bit. Chunked records and formats 6 and 7
            // are refused, and nothing may follow a record that has the end bit.
            if ((flags & 0x80) != 0 != first || (flags & 0x20) != 0 || (flags & 7) is 6 or 7) Bad();
            first = false;
            var lengthBytes = (flags & 0x10) != 0 ? 1 : 4;
            if (offset + lengthBytes > bytes.Length) Bad();
            long payload = 0;
            for (var index = 0; index < lengthBytes; index++) payload = payload * 256 + bytes[offset++];
            var id = 0;
            if ((flags & 8) != 0)
            {
                if (offset >= bytes.Length) Bad();
                id = bytes[offset++];
            }
            // Empty-format records must have zero type, id and payload lengths, and format 5 must
            // have no type; an empty array passes as no message.
            if ((flags & 7) == 0 && (type != 0 || id != 0 || payload != 0) || (flags & 7) == 5 && type != 0) Bad();
            var next = offset + type + id + payload;
            if (next > bytes.Length) Bad();
            offset = (int)next;
            terminal = (flags & 0x40) != 0;
        }
        if (bytes.Length != 0 && !terminal) Bad();
    }
}

internal sealed record NdefTlv(int Offset, int End, byte[] Message)
{
    internal static NdefTlv Inspect(byte[] bytes)
    {
        var offset = 0;
        while (offset < bytes.Length && bytes[offset] == 0) offset++;
        if (offset == bytes.Length || bytes[offset] == 0xFE) throw new NfcException("NDEF_ABSENT");
        if (bytes[offset] != 3 || offset + 2 > bytes.Length) throw new NfcException("TAG_UNSUPPORTED");
        var start = offset++;
        int length = bytes[offset++];
        // A length byte of 255 introduces a two-byte length, which must itself be at least 255.
        if (length == 255)
        {
            if (offset + 2 > bytes.Length) throw new NfcException("TAG_UNSUPPORTED");
            length = bytes[offset++] * 256 + bytes[offset++];
            if (length < 255) throw new NfcException("TAG_UNSUPPORTED");
        }
        if (length > bytes.Length - offset) throw new NfcException("TAG_UNSUPPORTED");
        var message = bytes.AsSpan(offset, length).ToArray();
        NdefMessage.Validate(message);
        offset += length;
        // For example, 00 03 08, the eight-byte record above, then FE gives Offset 1 and End 12,
        // because End moves past a terminator that follows the padding.
        var end = offset;
        while (offset < bytes.Length && bytes[offset] == 0) offset++;
        if (offset < bytes.Length && bytes[offset] != 0xFE) throw new NfcException("TAG_UNSUPPORTED");
        if (offset < bytes.Length) end = offset + 1;
        return new(start, end, message);
    }

    internal byte[] Target(byte[] original, byte[] message, int blockSize)
    {
        var tlv = message.Length < 255 ? new byte[] { 3, (byte)message.Length } : new byte[] { 3, 255, (byte)(message.Length >> 8), (byte)message.Length };
        var required = Offset + tlv.Length + message.Length;
        if (required > original.Length) throw new NfcException("TAG_TOO_SMALL");
        // The TLV header must not straddle a block. Bytes from the old end up to one past the new
        // message, where the terminator goes, must already be zero, so only the old TLV region is
        // cleared.
        if (Offset / blockSize != (Offset + tlv.Length - 1) / blockSize) throw new NfcException("TAG_UNSUPPORTED");
        var protectedEnd = Math.Min(required + 1, original.Length);
        if (protectedEnd > End && original.AsSpan(End, protectedEnd - End).IndexOfAnyExcept((byte)0) >= 0) throw new NfcException("TAG_UNSUPPORTED");
        var output = original.ToArray();
        output.AsSpan(Offset, Math.Max(End, protectedEnd) - Offset).Clear();
        tlv.CopyTo(output, Offset);
        message.CopyTo(output, Offset + tlv.Length);
        // Writing the eight-byte record at Offset 1 needs a 2-byte header, so required is 11 and
        // FE lands at index 11 when the area is longer.
        if (required < output.Length) output[required] = 0xFE;
        return output;
    }
}
