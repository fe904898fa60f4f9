using System;
using System.Windows.Forms;
using LordaRio.UI.Common;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The edit menu of text boxes and editable combo boxes: Cut, Copy, Paste, Delete and Select
    /// All, acting on the control the menu was opened on. Commands that cannot apply are disabled
    /// when the menu opens.
    /// </summary>
    public class UGTextBoxContextMenu : ContextMenuStrip
    {
        private const string ResourcePath = "App/Strings/TextBoxMenu/";

        private readonly ToolStripMenuItem _cut = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _copy = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _paste = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _delete = new ToolStripMenuItem();
        private readonly ToolStripMenuItem _selectAll = new ToolStripMenuItem();

        public UGTextBoxContextMenu()
        {
            _cut.Click += (s, e) => Edit(box => box.Cut(), combo => { Clipboard.SetText(combo.SelectedText); combo.SelectedText = ""; });
            _copy.Click += (s, e) => Edit(box => box.Copy(), combo => Clipboard.SetText(combo.SelectedText));
            _paste.Click += (s, e) => Edit(Paste, combo => combo.SelectedText = Clipboard.GetText());
            _delete.Click += (s, e) => Edit(box => box.SelectedText = "", combo => combo.SelectedText = "");
            _selectAll.Click += (s, e) => Edit(box => box.SelectAll(), combo => combo.SelectAll());
            Items.AddRange(new ToolStripItem[] { _cut, _copy, _paste, _delete, new ToolStripSeparator(), _selectAll });
            InitializeStrings();
        }

        /// <summary>Reads the item texts of the current language.</summary>
        public void InitializeStrings()
        {
            _cut.Text = ProductManager.ReadResource(ResourcePath + "Cut");
            _copy.Text = ProductManager.ReadResource(ResourcePath + "Copy");
            _paste.Text = ProductManager.ReadResource(ResourcePath + "Paste");
            _delete.Text = ProductManager.ReadResource(ResourcePath + "Delete");
            _selectAll.Text = ProductManager.ReadResource(ResourcePath + "SelectAll");
        }

        protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
        {
            base.OnOpening(e);
            var box = SourceControl as TextBoxBase;
            var combo = SourceControl as ComboBox;
            var editable = box != null ? !box.ReadOnly : combo != null && combo.DropDownStyle != ComboBoxStyle.DropDownList;
            var selected = box != null ? box.SelectionLength > 0 : combo != null && combo.SelectionLength > 0;
            var text = SourceControl != null && SourceControl.Text.Length > 0;
            _cut.Enabled = _delete.Enabled = editable && selected;
            _copy.Enabled = selected;
            _paste.Enabled = editable && Clipboard.ContainsText();
            _selectAll.Enabled = text;
        }

        private void Edit(Action<TextBoxBase> boxAction, Action<ComboBox> comboAction)
        {
            var box = SourceControl as TextBoxBase;
            if (box != null)
            {
                boxAction(box);
                return;
            }
            var combo = SourceControl as ComboBox;
            if (combo != null)
            {
                comboAction(combo);
            }
        }

        private static void Paste(TextBoxBase box)
        {
            var plain = box as RichTextBoxPlain;
            if (plain != null)
            {
                plain.PastePlainText();
            }
            else
            {
                box.Paste();
            }
        }
    }
}
