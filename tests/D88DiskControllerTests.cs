/*
 * xUnit tests that build D88 images in code with D88Image, save each one to a new temp folder, and
 * drive D88DiskController through load, listing, extraction, adding and writing. Both media bytes
 * are covered: 0x10 (160 tracks of 16 sectors) and 0x20 (154 tracks of 26 sectors). Each cluster
 * is one whole track. Extracted files are expected beside the image, named "<image name>-<entry
 * name><ext>". Every Save uses a fresh folder, so a directory listing only sees files made by that
 * test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace d88disk98.Tests
{
    public class D88DiskControllerTests
    {
        static byte[] Pattern(int length)
        {
            // Bytes run from 1 to 251 and are never 0. The period of 251 does not line up with
            // 256-byte sectors, so sectors stored or read in the wrong order change the content.
            return Enumerable.Range(0, length).Select(i => (byte)(i % 251 + 1)).ToArray();
        }

        /// <summary>
        /// The first four bytes are little-endian start 0xC000 and end 0xC010, followed by 16
        /// bytes. Test 314 expects exactly these 20 bytes back.
        /// </summary>
        static readonly byte[] Binary = new byte[] { 0x00, 0xC0, 0x10, 0xC0 }.Concat(Pattern(16)).ToArray();
        /// <summary>
        /// 280 'A', one 0 byte, then 10 'B': 291 bytes over two sectors of cluster 13.
        /// </summary>
        static readonly byte[] Text = Enumerable.Repeat((byte)'A', 280).Concat(new byte[] { 0 }).Concat(Enumerable.Repeat((byte)'B', 10)).ToArray();

        // BASIC (2 クラスタ), 機械語, ASCII, 削除済み (クラスタは空き)
        static D88Image Sample(int media)
        {
            // Entries, in order: a BASIC file over two clusters, a machine-code file, an ASCII
            // file, and a deleted entry whose cluster 14 is never linked in the FAT.
            D88Image img = new D88Image((byte)media);
            img.Entry(0, "PROG  BAS", 0x80, 10);
            // For media 0x20 this is 26*256+300 = 6956 bytes. It fills cluster 10 and 2 sectors of
            // cluster 11, and Put sets FAT 10→11 and 11→0xC2.
            img.Put(Pattern(img.nsectors * 256 + 300), 10, 11);
            img.Entry(1, "CODE  BIN", 0x01, 12);
            img.Put(Binary, 12);
            img.Entry(2, "TEXT  TXT", 0x00, 13);
            img.Put(Text, 13);
            // The leading 0x00 marks the entry as deleted; test 283 expects it listed as "ZOLD
            // TXT(kill)".
            img.Entry(3, "\0OLD  TXT", 0x00, 14);
            return img;
        }

        static D88DiskController Load(D88Image img, string name)
        {
            D88DiskController c = new D88DiskController();
            Assert.True(c.D88Load(img.Save(name)));
            return c;
        }

        static string Beside(D88DiskController c, string name)
        {
            // Extracted files are written to the folder that holds the loaded image.
            return Path.Combine(Path.GetDirectoryName(c.d88filename), name);
        }

        [Theory, InlineData(0x10), InlineData(0x20)]
        public void D88Load_lists_entries_by_attribute_and_counts_free_clusters(int media)
        {
            D88DiskController c = Load(Sample(media), "disk.d88");

            Assert.Equal(new[] { "PROG  BAS.bas BASIC", "CODE  BIN.bin 機械語", "TEXT  TXT.txt ASCII", "ZOLD  TXT(kill).txt ASCII" },
                c.d88filetable.Select(f => f.filename + f.ext + " " + f.text));
            // Used clusters are the directory track plus clusters 10–13. For 0x20 that gives 154−5
            // = 149 free, and for 0x10 it gives 155; the deleted entry's cluster stays free.
            Assert.Equal((media == 0x10 ? 160 : 154) - 5, c.getcountfreecluster());
        }

        [Fact]
        public void D88Load_refuses_2D_short_unequal_FAT_and_missing_images()
        {
            D88DiskController c = new D88DiskController();
            D88Image twoD = new D88Image(0x20);
            // Offset 27 is the media byte; 0 matches neither supported media.
            twoD.buf[27] = 0;
            Assert.False(c.D88Load(twoD.Save("2d.d88")));

            D88Image fat = new D88Image(0x20);
            // Only the first FAT copy changes at cluster 5, so the two FAT sectors no longer
            // match.
            fat.buf[fat.Sector(70, 25) + 0x10 + 5] = 0xFE;
            Assert.False(c.D88Load(fat.Save("fat.d88")));

            string shortimage = fat.Save("short.d88");
            // 0x100 bytes is shorter than the 0x2B0-byte header.
            File.WriteAllBytes(shortimage, new byte[0x100]);
            Assert.False(c.D88Load(shortimage));
            // A missing file gives false rather than an exception.
            Assert.False(c.D88Load(shortimage + ".missing"));
        }

        [Fact]
        public void Extractfile_writes_entry_beside_image_with_length_by_kind()
        {
            D88DiskController c = Load(Sample(0x20), "disk.d88");

            Assert.True(c.extractfile(0));
            // BASIC output runs to the end of the last used sector: 300 bytes use 2 sectors (512),
            // so 212 zero bytes follow.
            Assert.Equal(Pattern(26 * 256 + 300).Concat(new byte[212]), File.ReadAllBytes(Beside(c, "disk-PROG  BAS.bas")));
            Assert.True(c.extractfile(1));
            // Machine code is cut to the header's range, giving no sector padding.
            Assert.Equal(Binary, File.ReadAllBytes(Beside(c, "disk-CODE  BIN.bin")));
            Assert.True(c.extractfile(2));
            Assert.Equal(Text.Concat(new byte[3]), File.ReadAllBytes(Beside(c, "disk-TEXT  TXT.txt")));

            // パス区切りを含む名前もイメージの横に書く
            D88Image img = new D88Image(0x20);
            // Test 324 expects "/" and "\" in the entry name to become "#" in the output file
            // name.
            img.Entry(0, "A/B\\C BAS", 0x80, 10);
            img.Put(Pattern(256), 10);
            c = Load(img, "disk.d88");
            Assert.True(c.extractfile(0));
            Assert.Equal(Pattern(256), File.ReadAllBytes(Beside(c, "disk-A#B#C BAS.bas")));
        }

        [Fact]
        public void Extractfile_refuses_killed_free_entry_no_selection_and_image_not_named_d88()
        {
            D88DiskController c = Load(Sample(0x20), "disk.d88");
            Assert.False(c.extractfile(3));
            Assert.False(c.extractfile(-1));

            // Loading succeeds, but extraction is refused when the image file is not named .d88.
            Assert.False(Load(Sample(0x20), "disk.img").extractfile(0));
        }

        [Fact]
        public void Extractfile_reads_a_file_on_the_last_cylinder()
        {
            D88Image img = new D88Image(0x20);
            // Track 152 is cylinder 76, head 0; the image has tracks 0–153.
            img.Entry(0, "LAST  BAS", 0x80, 152);
            img.Put(Pattern(512), 152);
            D88DiskController c = Load(img, "disk.d88");

            Assert.True(c.extractfile(0));
            Assert.Equal(Pattern(512), File.ReadAllBytes(Beside(c, "disk-LAST  BAS.bas")));
        }

        [Fact]
        public void Extractfileall_writes_one_file_per_entry()
        {
            D88Image img = Sample(0x20);
            // Filling cluster 14 and linking its FAT makes the deleted entry extractable.
            img.Put(Text, 14); // 削除済みでもクラスタが残っていれば取り出せる
            D88DiskController c = Load(img, "disk.d88");

            Assert.True(c.extractfileall());
            // Four extracted files plus the image itself, sorted ordinally.
            Assert.Equal(new[] { "disk-CODE  BIN.bin", "disk-PROG  BAS.bas", "disk-TEXT  TXT.txt", "disk-ZOLD  TXT(kill).txt", "disk.d88" },
                Directory.GetFiles(Path.GetDirectoryName(c.d88filename)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Addfile_lists_new_entry_and_takes_its_clusters()
        {
            D88DiskController c = Load(Sample(0x20), "disk.d88");
            // After "disk-", the 9-character name NEWPROG01 and the .bas extension give a BASIC
            // entry. 8000 bytes are more than one 26*256 = 6656-byte cluster, so two clusters are
            // taken.
            string host = Beside(c, "disk-NEWPROG01.bas");
            File.WriteAllBytes(host, Pattern(8000));

            Assert.True(c.addfile(host));
            c.readdirectory();
            Assert.Contains(c.d88filetable, f => f.filename + f.ext + f.text == "NEWPROG01.basBASIC");
            // 154 tracks minus the directory track, the four sample clusters and the two new ones:
            // 147 free.
            Assert.Equal(154 - 5 - 2, c.getcountfreecluster());
        }

        [Fact]
        public void Addfile_refuses_unknown_extension_and_name_not_nine_characters()
        {
            D88DiskController c = Load(new D88Image(0x20), "disk.d88");
            // .dat is an unknown extension, and SHORT has fewer than 9 characters.
            foreach (string name in new[] { "disk-NEWPROG01.dat", "disk-SHORT.bas" })
            {
                File.WriteAllBytes(Beside(c, name), Pattern(100));
                Assert.False(c.addfile(Beside(c, name)));
            }
            // readdirectory returns the entry count, and 0 shows that neither refused add wrote an
            // entry.
            Assert.Equal(0, c.readdirectory());
            // On a fresh 0x20 image only the directory track (marked 0xFE) is in use.
            Assert.Equal(153, c.getcountfreecluster());

            // ディレクトリに空きがない
            D88Image full = new D88Image(0x20);
            // 12 directory sectors × 16 entries = 192 entries, all used. They point at cluster 10
            // without touching the FAT, so 153 clusters stay free.
            for (int n = 0; n < 12 * 16; n++) full.Entry(n, "FULL  TXT", 0x00, 10);
            c = Load(full, "full.d88");
            File.WriteAllBytes(Beside(c, "full-NEWPROG01.bas"), Pattern(100));
            Assert.False(c.addfile(Beside(c, "full-NEWPROG01.bas")));
            Assert.Equal(153, c.getcountfreecluster());
        }

        [Theory, InlineData(0x10), InlineData(0x20)]
        public void D88write_saves_plus_image_that_lists_and_extracts_added_file(int media)
        {
            // 拡張領域の印 (@exst) がセクタの最後から 2 番目にある
            D88Image img = new D88Image((byte)media);
            for (int n = 0; n < 14; n++) img.Entry(n, "OLD   TXT", 0x00, 10);
            // Places the "@exst" entry at slot 14 of sector 1, the second-to-last of its 16 slots.
            img.Entry(14, "@exst    ", 0x00, 0);
            D88DiskController c = Load(img, "disk.d88");
            // 機械語: 開始 0xC000, 終了 0xC000 + 20 * 256 + 96 (最後のセクタは途中まで)
            byte[] data = new byte[] { 0x00, 0xC0, 0x60, 0xD4 }.Concat(Pattern(20 * 256 + 96)).ToArray();
            File.WriteAllBytes(Beside(c, "disk-SAVEPROG1.bin"), data);
            Assert.True(c.addfile(Beside(c, "disk-SAVEPROG1.bin")));
            c.D88write();

            D88DiskController saved = new D88DiskController();
            // The written copy loads and lists correctly on its own.
            Assert.True(saved.D88Load(Beside(c, "disk+.d88")));
            // 14 old entries plus the added file, which is listed at index 14.
            Assert.Equal(15, saved.d88filetable.Count);
            Assert.Equal("SAVEPROG1.bin", saved.d88filetable[14].filename + saved.d88filetable[14].ext);
            Assert.True(saved.extractfile(14));
            // The header's end 0xD460 = 0xC000 + 20*256 + 96, so extraction returns all 5220
            // bytes, including the part-filled last sector.
            Assert.Equal(data, File.ReadAllBytes(Beside(c, "disk+-SAVEPROG1.bin")));
        }
    }
}
