/*
 * One reading of a tag: its family and NDEF mapping, its identity (the UID, empty when unknown),
 * the longest message that fits, the stored message, and a fingerprint of identity, metadata and
 * data that the two reads of a write compare and the consent token seals. Publish writes a new
 * message through the writer of the mapping that made the reading, and verifies it.
 */
using System.Security.Cryptography;

namespace ZalreVo.Windows;

internal sealed record TagSnapshot(string Family, string Mapping, byte[] Identity, byte[] Metadata, byte[] Data, int Capacity, byte[] Message, Action<byte[], Action> Writer)
{
    internal string Fingerprint { get; } = Convert.ToHexString(SHA256.HashData([.. Field(Identity), .. Field(Metadata), .. Field(Data)]));
    private static byte[] Field(byte[] value) => [.. BitConverter.GetBytes(value.Length), .. value];
    internal void Publish(byte[] message, Action check) => Writer(message, check);

    /// <summary>
    /// For a data area that holds TLVs: the NDEF TLV gives the message, and Publish writes only the
    /// blocks of NdefTlv.Target that differ, then reads the area back. A message of 255 bytes or
    /// more needs a four-byte TLV header instead of two.
    /// </summary>
    internal static TagSnapshot Tlv(string family, string mapping, byte[] identity, byte[] metadata, byte[] data, int blockSize, Func<byte[]> read, Action<int, byte[]> write)
    {
        var tlv = NdefTlv.Inspect(data);
        var room = data.Length - tlv.Offset - 2;
        return new(family, mapping, identity, metadata, data, room < 255 ? room : Math.Max(254, room - 2), tlv.Message, (message, check) =>
        {
            var target = tlv.Target(data, message, blockSize);
            for (var offset = 0; offset < target.Length; offset += blockSize)
            {
                var block = target[offset..Math.Min(offset + blockSize, target.Length)];
                if (block.AsSpan().SequenceEqual(data.AsSpan(offset, block.Length))) continue;
                check();
                write(offset, block);
            }
            if (!read().AsSpan().SequenceEqual(target)) throw new NfcException("WRITE_FAILED");
        });
    }
}
