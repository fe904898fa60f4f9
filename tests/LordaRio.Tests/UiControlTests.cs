using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.UI.Controls;
using LordaRio.UI.UserForms;
using Microsoft.API;
using MyVisualStyleApp;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>Rules of the tree, list and file-search controls that browsing, checks and search rest on.</summary>
    public class UiControlTests
    {
        private static UGTreeNode Node(string name, ulong id, ulong rootId = 7) =>
            new UGTreeNode(name, new NodeInfo { Name = name, Description = { Id = id, RootId = rootId } });

        [Fact]
        public void TreeNodeKeepsTheFirstCopyOfAnItemAndCountsItOnce()
        {
            var node = Node("Inbox", 5);
            var first = new ItemInfo { Description = { Id = 1, SubId = 2 }, Checked = true };

            Assert.True(node.AddItemInfo(first));
            Assert.False(node.AddItemInfo(new ItemInfo { Description = { Id = 1, SubId = 2 } }));
            Assert.Equal(1u, node.ItemsCount);
            Assert.Same(first, node.NodeInfo.Items.Values.Single());
        }

        [Fact]
        public void TreeNodesMatchByIdsAndTheirPathLeavesOutTheRoot()
        {
            var root = Node("file.pst", 1);
            var box = Node("Mailbox", 2);
            var inbox = Node("Inbox", 5);
            root.Nodes.Add(box);
            box.Nodes.Add(inbox);

            Assert.Equal(@"Mailbox\Inbox", inbox.FullPathNoRoot);
            Assert.Equal("file.pst", root.FullPathNoRoot);
            Assert.True(inbox.EqualsId(Node("copy", 5)));
            Assert.False(inbox.EqualsId(Node("Inbox", 5, 8)));
            Assert.True(root.GetNode(null, inbox.NodeId));
            Assert.False(box.GetNode(null, root.NodeId));
        }

        [Fact]
        public void NodeCacheAndSearchScopeFindNodesByTheirIds()
        {
            var cache = new NodeMap();
            var inbox = Node("Inbox", 5);
            cache.Add(inbox);
            Assert.Same(inbox, cache[new DataId { Id = 5, RootId = 7 }]);
            Assert.Null(cache[new DataId { Id = 5, RootId = 8 }]);

            var scope = new SelectedNodesMap { inbox, Node("copy", 5) };
            scope.Insert(0, Node("Sent", 6));
            Assert.Equal(new[] { "Sent", "Inbox" }, scope.Select(n => n.Text));
            Assert.True(scope.Remove(inbox.NodeIntId));
            Assert.False(scope.Contains(inbox.NodeIntId));
        }

        [Fact]
        public void ListRowHasACheckBoxOnlyForTheCheckFieldAndChecksItsItem()
        {
            var item = new ItemInfo { Data = { new Field { Type = (int)FieldType.Check }, new Field { Type = (int)FieldType.Text } } };
            var row = new UGListItem(item);
            row.SetChecked(true);

            Assert.True(row.HasCheckBox);
            Assert.True(row.Checked && item.Checked);
            Assert.False(new UGListItem(new ItemInfo { Data = { new Field { Type = (int)FieldType.Text } } }).HasCheckBox);
        }

        [Fact]
        public void FoundFilesListShowsOnlyTheFilesOfTheChosenType()
        {
            var list = new FileSearchListView();
            var changes = 0;
            list.VisibleItemsCollectionChanged += (s, e) => changes++;
            list.Items.Add(new ListViewItem("a.pst"));
            list.Items.SetFilter(new FilterDescription("Exchange", new[] { "*.edb" }));
            list.Items.Add(new ListViewItem("b.edb"));

            Assert.Equal(new[] { "b.edb" }, ((ListView)list).Items.Cast<ListViewItem>().Select(i => i.Text));
            list.Items.ClearFilter();
            Assert.Equal(2, ((ListView)list).Items.Count);
            Assert.Equal(4, changes);
        }

        [Theory]
        [InlineData(500, "500 bytes")]
        [InlineData(1536, "1.50 KB")]
        [InlineData(123456789, "117 MB")]
        public void ByteSizesAreWrittenTheWayWindowsShowsThem(long size, string text)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var buffer = new StringBuilder();
            Win32.StrFormatByteSize(size, buffer, 100);
            Assert.Equal(text, buffer.ToString());
        }

        [Fact]
        public void TreeFindsTheCheckBoxUnderTheMouse()
        {
            using (var form = new Form())
            {
                var tree = new UGTree { Dock = DockStyle.Fill };
                form.Controls.Add(tree);
                form.Show();
                tree.CreateStateImageList();
                var node = Node("Inbox", 5);
                node.StateImageIndex = 0;
                tree.Nodes.Add(node);
                Application.DoEvents();

                var position = new TV_HITTESTINFO { pt = new Point(node.Bounds.Left - 8, node.Bounds.Top + node.Bounds.Height / 2) };
                Win32.SendMessage(tree.Handle, TreeViewMessages.TVM_HITTEST, 0, ref position);
                Assert.Equal(TVHITTESTINFOFLAGS.TVHT_ONITEMSTATEICON, position.flags);
            }
        }

        [Fact]
        public void TreeDrawsADifferentCheckBoxForEachCheckState()
        {
            using (var tree = new UGTree())
            {
                tree.CreateStateImageList();
                var images = new[] { new Bitmap(16, 16) }.Concat(tree.StateImageList.Images.Cast<Image>()).Select(i => new Bitmap(i));
                Assert.Equal(4, images.Select(b => string.Join(",", Enumerable.Range(0, 256).Select(p => b.GetPixel(p % 16, p / 16).ToArgb()))).Distinct().Count());
            }
        }

        [Fact]
        public void SelectAllInAPreviewHeaderFieldSelectsItsText()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                w.Select("Contoso", "Alice", "Inbox");
                w.SelectRow(0);
                Assert.True(PreviewSaveWindow.Pump(() => w.Ws.PreviewTab.CurrentItemPreview != null));
                var field = (TextBoxBase)w.Ws.PreviewTab.CurrentItemPreview.Controls.Find("tFrom", true)[0];
                // A right-click (button down and up) opens the field's menu with the field as its source.
                foreach (var msg in new[] { 0x204, 0x205 })
                {
                    typeof(System.Windows.Forms.Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(field, new object[] { Message.Create(field.Handle, msg, IntPtr.Zero, (IntPtr)0x50005) });
                }
                field.ContextMenuStrip.Items["menuSelectAll"].PerformClick();
                Assert.Equal("bob@contoso.test", field.SelectedText);
            }
        }
    }
}
