/*
 * An xUnit test that lays out files in the printer's card folder, then browses, deletes and copies
 * through Form1's SD card tab and checks the folder on disk. Listed returns the names shown in
 * listView1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class CardTests
    {
        static string[] Listed(Form1 form)
        {
            return form.Get<ListView>("listView1").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void CardIsBrowsedAndItsFilesDeletedAndCopied()
        {
            Directory.CreateDirectory(Harness.Card("a:/RenreVo/Browse/Empty"));
            File.WriteAllText(Harness.Card("a:/RenreVo/top.brf"), "top");
            File.WriteAllText(Harness.Card("a:/RenreVo/Browse/inner.brf"), "inner");
            string pc = Path.Combine(Harness.Temp(), "pc.brf");
            File.WriteAllText(pc, "from the pc");
            using (Form1 form = Harness.Open())
            {
                form.Get<TabControl>("tabControl1").SelectedTab = form.Get<TabPage>("tabSDCARD");
                // Entering, leaving and entering again must not list the card twice, so top.brf
                // appears once.
                form.Raise("tabSDCARD", "Enter");
                form.Raise("tabSDCARD", "Leave");
                form.Raise("tabSDCARD", "Enter");
                TreeView tree = form.Get<TreeView>("treeView1");
                Assert.Equal(new[] { "Audio", "Browse", "firmware" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(1, Listed(form).Count(name => name == "top.brf"));

                tree.SelectedNode = tree.Nodes[1];
                // Double-clicking a folder lists its files and adds its subfolders under its node.
                form.Raise("treeView1", "DoubleClick");
                Assert.Equal(new[] { "inner.brf" }, Listed(form));
                Assert.Equal("Empty", tree.Nodes[1].Nodes[0].Text);

                using (new FileStream(pc, FileMode.Open, FileAccess.Write, FileShare.Read))     /* still open in an editor */
                using (Harness.Answer(pc))
                {
                    // The file is held open for writing with only reading shared, so the copy must
                    // open it without denying that writer. The copy lands in the folder being
                    // browsed.
                    form.Raise("buttonCopyTo");
                }
                Assert.Equal("from the pc", File.ReadAllText(Harness.Card("a:/RenreVo/Browse/" + Path.GetFileName(pc))));

                form.Get<ListView>("listView1").Items[0].Selected = true;
                form.Raise("buttonDeleteFile");
                Assert.False(File.Exists(Harness.Card("a:/RenreVo/Browse/inner.brf")));

                tree.SelectedNode = tree.Nodes[1].Nodes[0];
                form.Get<ListView>("listView1").SelectedItems.Clear();
                form.Raise("buttonDeleteFile");     /* no file selected: the folder goes */
                Assert.False(Directory.Exists(Harness.Card("a:/RenreVo/Browse/Empty")));
            }
        }
    }
}
