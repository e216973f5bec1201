/*
 * Builds an N88-BASIC D88 image byte by byte in buf. It has a 0x2B0-byte header with a table of
 * track offsets from 0x20. Each track holds nsectors sectors, each a 0x10-byte header followed by
 * 0x100 data bytes. The constructor formats every sector, fills directory sectors 1–12 and both
 * FAT sectors with 0xFF, and marks the directory track 0xFE in the FAT. Entry, Put and Fat then
 * edit buf in place, and Save writes it to a new temp folder. A cluster is one whole track, so
 * cluster number equals track index.
 */
using System;
using System.IO;
using System.Text;

namespace d88disk98.Tests
{
    // テスト用の N88-BASIC D88 イメージをコードで組み立てる
    class D88Image
    {
        public byte[] buf;
        public readonly int nsectors;
        readonly int dirtrack, fatsector;

        public D88Image(byte media)
        {
            // Media 0x10 means 160 tracks × 16 sectors, directory on track 80, FAT in sectors
            // 14–15. Any other value means 154 × 26, track 70, sectors 24–25.
            int ntracks = media == 0x10 ? 160 : 154;
            nsectors = media == 0x10 ? 16 : 26;
            dirtrack = media == 0x10 ? 80 : 70;
            fatsector = media == 0x10 ? 14 : 24;
            buf = new byte[0x2B0 + ntracks * nsectors * 0x110];
            buf[27] = media;
            for (int t = 0; t < ntracks; t++)
            {
                // Slot t of the table at 0x20 holds, as a little-endian int, the offset of that
                // track's sector 1.
                BitConverter.GetBytes(Sector(t, 1)).CopyTo(buf, 0x20 + t * 4);
                for (int r = 1; r <= nsectors; r++)
                {
                    int adrs = Sector(t, r);
                    // Sector ID: cylinder t/2, head t%2, record r, size code 1 (256 bytes).
                    buf[adrs] = (byte)(t / 2);
                    buf[adrs + 1] = (byte)(t % 2);
                    buf[adrs + 2] = (byte)r;
                    buf[adrs + 3] = 1;
                    buf[adrs + 0x0F] = 1; // データ長 0x100
                }
            }
            for (int r = 1; r <= 12; r++) Fill(dirtrack, r, 0xFF);
            Fill(dirtrack, fatsector, 0xFF);
            Fill(dirtrack, fatsector + 1, 0xFF);
            Fat(dirtrack, 0xFE);
        }

        /// <summary>
        /// Example: track 70, sector 25 on a 26-sector disk gives 0x2B0 + (70*26+24)*0x110.
        /// </summary>
        public int Sector(int track, int r) { return 0x2B0 + (track * nsectors + r - 1) * 0x110; }

        void Fill(int track, int r, byte b)
        {
            for (int i = 0; i < 0x100; i++) buf[Sector(track, r) + 0x10 + i] = b;
        }

        public void Fat(int cluster, byte value)
        {
            // Both FAT copies get the same byte, since the loader refuses images whose copies
            // differ.
            buf[Sector(dirtrack, fatsector) + 0x10 + cluster] = value;
            buf[Sector(dirtrack, fatsector + 1) + 0x10 + cluster] = value;
        }

        // n 番目のディレクトリエントリ (name は 9 バイト、削除済みなら先頭 0x00)
        public void Entry(int n, string name, byte attr, int cluster)
        {
            // 16 entries of 0x10 bytes per sector. Entry 20 lands in sector 2 at offset 0x10 +
            // 4*0x10.
            int adrs = Sector(dirtrack, 1 + n / 16) + 0x10 + (n % 16) * 0x10;
            // The name needs 9 ASCII bytes; the attribute goes at +9 and the first cluster at +10.
            Encoding.ASCII.GetBytes(name).CopyTo(buf, adrs);
            buf[adrs + 9] = attr;
            buf[adrs + 10] = (byte)cluster;
        }

        // data をクラスタ列に書き込み、FAT をつなぐ
        public void Put(byte[] data, params int[] clusters)
        {
            for (int p = 0; p < data.Length; p += 0x100)
            {
                // Each cluster holds nsectors*256 bytes. k picks the cluster, and p/0x100 %
                // nsectors + 1 picks the sector within it.
                int k = p / 0x100 / nsectors;
                Buffer.BlockCopy(data, p, buf, Sector(clusters[k], p / 0x100 % nsectors + 1) + 0x10, Math.Min(0x100, data.Length - p));
            }
            for (int k = 0; k < clusters.Length - 1; k++) Fat(clusters[k], (byte)clusters[k + 1]);
            // Counts the sectors used in the last cluster. Example: 6956 bytes is 28 sectors,
            // minus 26 leaves 2, giving FAT value 0xC2.
            int last = (data.Length + 0xFF) / 0x100 - (clusters.Length - 1) * nsectors;
            Fat(clusters[clusters.Length - 1], (byte)(0xC0 + last));
        }

        public string Save(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, buf);
            return path;
        }
    }
}
