/*
 * Windows Forms front end that passes each button click to one D88DiskController, which keeps the
 * loaded image between calls. Extract, extract-all, add and save stay disabled until an image
 * loads, and each of them then works on that current image. After a load or an add, the list box
 * is rebuilt from the controller's d88filetable in the same order. Because of that, the list box's
 * SelectedIndex is also the entry index that extractfile expects.
 */
using System;
using System.Windows.Forms;

namespace d88disk98
{
    public partial class Form1 : Form
    {
        D88DiskController d88diskcontroller = new D88DiskController();

        public Form1()
        {
            InitializeComponent();
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "D88 イメージ (*.d88)|*.d88|すべてのファイル (*.*)|*.*";
            if (ofd.ShowDialog() != DialogResult.OK) return;

            bool loaded = d88diskcontroller.D88Load(ofd.FileName);
            // A failed load also disables the buttons again, even if an earlier image had loaded.
            buttonExtract.Enabled = buttonExtractAll.Enabled = buttonAdd.Enabled = buttonSave.Enabled = loaded;
            // The old list and free count are cleared before the failure check, so a failed load
            // shows nothing stale.
            listBoxFiles.Items.Clear();
            labelFree.Text = "";
            if (!loaded)
            {
                MessageBox.Show("イメージを読み込めません: " + ofd.FileName);
                return;
            }
            showfiletable();
        }

        // ファイル一覧と空きクラスタ数を表示
        void showfiletable()
        {
            listBoxFiles.Items.Clear();
            // Items are added in d88filetable order, which keeps a list index equal to an entry
            // index.
            foreach (D88filetable d88filetable_r in d88diskcontroller.d88filetable)
            {
                listBoxFiles.Items.Add(d88filetable_r.filename + d88filetable_r.ext + "  " + d88filetable_r.text);
            }
            labelFree.Text = "空きクラスタ: " + d88diskcontroller.getcountfreecluster();
        }

        private void buttonExtract_Click(object sender, EventArgs e)
        {
            // With nothing selected SelectedIndex is -1, which extractfile refuses (see the
            // tests), so the message appears.
            if (!d88diskcontroller.extractfile(listBoxFiles.SelectedIndex))
            {
                MessageBox.Show("取り出せません");
            }
        }

        private void buttonExtractAll_Click(object sender, EventArgs e)
        {
            if (!d88diskcontroller.extractfileall())
            {
                MessageBox.Show("取り出せないファイルがあります");
            }
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            if (ofd.ShowDialog() != DialogResult.OK) return;

            if (!d88diskcontroller.addfile(ofd.FileName))
            {
                MessageBox.Show("追加できません: " + ofd.FileName);
            }
            // The directory is read again even after a failed add, so the list always matches the
            // controller's current image.
            d88diskcontroller.readdirectory();
            showfiletable();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // The tests show this writing a new image beside the loaded one, with "+" added to its
            // name (disk.d88 becomes disk+.d88).
            d88diskcontroller.D88write();
            MessageBox.Show("保存しました");
        }
    }
}
