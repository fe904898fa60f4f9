using System.Windows.Forms;
using TinyPG.Sql;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Debug view of the SQL search: the parse tree of the typed condition, the simplified tree
    /// sent to the engine, and the parse errors.
    /// </summary>
    public class SqlDebugForm : Form
    {
        private readonly SqlSearchController _controller;
        private readonly TreeView _parsed = new TreeView { Dock = DockStyle.Fill };
        private readonly TreeView _backEnd = new TreeView { Dock = DockStyle.Fill };
        private readonly ListBox _errors = new ListBox { Dock = DockStyle.Bottom, Height = 60 };

        public SqlDebugForm(SqlSearchController controller)
        {
            _controller = controller;
            Text = DialogLayout.Text("SqlDebugForm", "Caption");
            Width = 500;
            Height = 500;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(_parsed);
            split.Panel2.Controls.Add(_backEnd);
            Controls.Add(split);
            Controls.Add(_errors);
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Shows the trees of the condition.
        /// </summary>
        public void UpdateTree(string queryString)
        {
            var parsed = _controller.SqlParser.Parse(queryString ?? string.Empty);
            Fill(_parsed, parsed);
            Fill(_backEnd, _controller.CreateTreeForBackEnd(queryString));
            _errors.Items.Clear();
            foreach (var error in parsed.Errors)
            {
                _errors.Items.Add(string.Format("{0} ({1}, {2})", error.Message, error.Position, error.Length));
            }
        }

        private static void Fill(TreeView view, ParseNode root)
        {
            view.BeginUpdate();
            view.Nodes.Clear();
            Add(view.Nodes, root);
            view.ExpandAll();
            view.EndUpdate();
        }

        private static void Add(TreeNodeCollection nodes, ParseNode node)
        {
            var treeNode = nodes.Add(node.Token != null ? node.Token.Type + " " + node.Text : node.Text);
            foreach (var child in node.Nodes)
            {
                Add(treeNode.Nodes, child);
            }
        }
    }
}
