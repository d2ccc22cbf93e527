/*
 * Reads a MIFARE Classic 1K or 4K tag that maps NDEF through its sector directory. Inspect
 * authenticates the directory sectors with one fixed key, checks their trailers and CRC, and
 * collects the sectors that are flagged for NDEF. It then authenticates each of those sectors with
 * the second key and accepts only one access layout. The trailer bytes and directories become
 * snapshot metadata, and the resulting address list drives both the message reads and the block
 * writes.
 */
namespace ZalreVo.Windows;

internal static class ClassicTag
{
    private static readonly byte[] MadKey = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
    private static readonly byte[] NdefKey = { 0xD3, 0xF7, 0xD3, 0xF7, 0xD3, 0xF7 };
    /// <summary>
    /// Sectors 0-31 have four blocks and later sectors have sixteen, so sector 5 starts at block 20
    /// and sector 33 at 128 + 16 = 144.
    /// </summary>
    internal static int FirstBlock(int sector) => sector < 32 ? sector * 4 : 128 + (sector - 32) * 16;

    /// <summary>
    /// This is a bitwise 8-bit CRC: each byte is xored into the register, then eight left shifts
    /// fold in a constant whenever the top bit was set. Directory compares the result with the
    /// directory's first byte.
    /// </summary>
    internal static byte MadCrc(byte[] bytes)
    {
        int crc = 0xC7;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc << 1 ^ ((crc & 0x80) != 0 ? 0x1D : 0)) & 0xFF;
        }
        return (byte)crc;
    }

    /// <summary>
    /// Each block's C1, C2 and C3 bits are stored together with inverted copies in trailer bytes
    /// 6-8, and any mismatch is rejected. The result packs the bits as C1C2C3 (0-7), and index 3 is
    /// the trailer's own condition.
    /// </summary>
    private static int[] Access(byte[] trailer)
    {
        var result = new int[4];
        for (var index = 0; index < 4; index++)
        {
            var c1 = (trailer[7] >> 4 + index) & 1;
            var c2 = (trailer[8] >> index) & 1;
            var c3 = (trailer[8] >> 4 + index) & 1;
            if (((trailer[6] >> index) & 1) != (c1 ^ 1) || ((trailer[6] >> 4 + index) & 1) != (c2 ^ 1) || ((trailer[7] >> index) & 1) != (c3 ^ 1)) throw new NfcException("TAG_UNSUPPORTED");
            result[index] = c1 << 2 | c2 << 1 | c3;
        }
        return result;
    }

    internal static TagSnapshot Inspect(StorageAdapter adapter, bool fourK, Action check)
    {
        byte[] Read(int block) { check(); return adapter.Read(block, 16); }
        void Auth(int sector, byte[] key) { check(); adapter.Authenticate(FirstBlock(sector), key); }
        var metadata = new List<byte>();
        var sectors = new List<int>();

        void Directory(int sector, int first, int blocks, int startSector, int count)
        {
            Auth(sector, MadKey);
            var trailer = Read(FirstBlock(sector) + 3);
            var conditions = Access(trailer);
            var gpb = trailer[9];
            if (sector == 0 && (gpb & 0x80) == 0) throw new NfcException("NDEF_ABSENT");
            // Sector 0's byte 9 must have bit 7 set, low two bits equal to 1 on 1K or 2 on 4K, and
            // bits 2-5 clear.
            if (sector == 0 && ((gpb & 3) != (fourK ? 2 : 1) || (gpb & 0x3C) != 0)) throw new NfcException("TAG_UNSUPPORTED");
            var sectorMayRead = conditions[3] is 0x03 or 0x06;
            if (!sectorMayRead || conditions.Take(3).Any(v => v is not 2 and not 4)) throw new NfcException("TAG_UNSUPPORTED");
            var directory = Enumerable.Range(first, blocks).SelectMany(Read).ToArray();
            if (MadCrc(directory[1..]) != directory[0] || (directory[1] & 0xC0) != 0 || (directory[1] & 0x3F) is > 39 or 16 || (fourK is false && directory[1] > 15)) throw new NfcException("TAG_UNSUPPORTED");
            metadata.AddRange(trailer.AsSpan(6, 4).ToArray().Concat(directory));
            // Entry i sits in bytes 2+2i and 3+2i and maps to startSector+i, so the first
            // directory covers sectors 1-15 and the 4K one covers sectors 17-39.
            for (var entry = 0; entry < count; entry++)
                if (directory[2 + 2 * entry] is 3 && directory[3 + 2 * entry] is 0xE1) sectors.Add(startSector + entry);
        }

        Directory(0, 1, 2, 1, 15);
        if (fourK) Directory(16, 64, 3, 17, 23);
        if (sectors.Count == 0) throw new NfcException("NDEF_ABSENT");
        // NDEF sectors must be consecutive, except that 15 may be followed by 17, because sector
        // 16 holds the second directory.
        for (var index = 1; index < sectors.Count; index++) if (sectors[index] != sectors[index - 1] + 1 && (sectors[index - 1] != 15 || sectors[index] != 17)) throw new NfcException("TAG_UNSUPPORTED");
        var addresses = new List<(int Block, int Sector)>();
        foreach (var sector in sectors)
        {
            Auth(sector, NdefKey);
            var first = FirstBlock(sector);
            var blocks = sector < 32 ? 3 : 15;
            var trailer = Read(first + blocks);
            var conditions = Access(trailer);
            // Byte 9 must have high nibble 4 and bits 2-3 clear. Low bits of 3 mean protected and
            // any other nonzero value is unsupported, as is a trailer condition other than 3 or 6.
            if ((trailer[9] & 0xF0) != 0x40) throw new NfcException("TAG_UNSUPPORTED");
            if ((trailer[9] & 0x0C) != 0) throw new NfcException("TAG_AUTH_REQUIRED");
            if ((trailer[9] & 3) == 3) throw new NfcException("TAG_PROTECTED");
            var unsupported = (trailer[9] & 3) != 0 || conditions[3] is not (3 or 6);
            if (unsupported) throw new NfcException("TAG_UNSUPPORTED");
            // Data blocks accept only condition 0: 1, 2, 5 and 7 report TAG_PROTECTED, while 3, 4
            // and 6 report TAG_AUTH_REQUIRED.
            foreach (var condition in conditions.Take(3))
            {
                if (condition is 1 or 2 or 5 or 7) throw new NfcException("TAG_PROTECTED");
                if (condition != 0) throw new NfcException("TAG_AUTH_REQUIRED");
            }
            metadata.AddRange(trailer.AsSpan(6, 4).ToArray());
            for (var block = 0; block < blocks; block++) addresses.Add((first + block, sector));
        }

        // A block size of 16 lets the writer map a byte offset to addresses[offset / 16],
        // re-authenticating that block's sector before each write.
        return TagSnapshot.Tlv(fourK ? "MIFARE Classic 4K" : "MIFARE Classic 1K", "NXP-MAD-NDEF", adapter.Uid(), metadata.ToArray(), Message(), 16, Message, (offset, bytes) =>
        {
            var found = addresses[offset / 16];
            Auth(found.Sector, NdefKey);
            adapter.Write(found.Block, bytes);
        });

        // This method re-authenticates only when the sector changes, so NDEF in sectors 1 and 2
        // costs two authentications for six block reads.
        byte[] Message()
        {
            var output = new List<byte>();
            var authenticated = -1;
            foreach (var (block, sector) in addresses)
            {
                if (sector != authenticated) { Auth(sector, NdefKey); authenticated = sector; }
                output.AddRange(Read(block));
            }
            return output.ToArray();
        }
    }
}
