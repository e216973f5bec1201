/*
 * Plain data holder for one listed entry; Form1 and the tests show filename, ext and text joined
 * together.
 */
namespace d88disk98
{
    // ディレクトリエントリ 1 件分
    class D88filetable
    {
        public string filename;
        public byte flag;
        public int cluster;
        public string ext;
        public string text;
    }
}
