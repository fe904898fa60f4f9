using System.Windows.Forms;
using TinyPG.Controls;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The search query box: a rich text box (so parts of the query can be coloured) into which
    /// only plain text is pasted. A single-line box gets pasted line breaks as spaces.
    /// </summary>
    public class RichTextBoxPlain : RichTextBox
    {
        /// <summary>The word list that completes the query typed here.</summary>
        public AutoComplete AutoCompleteControl { get; set; }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
            {
                PastePlainText();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Puts the clipboard text in place of the selection, without formatting.</summary>
        public void PastePlainText()
        {
            if (ReadOnly || !Clipboard.ContainsText())
            {
                return;
            }
            var text = Clipboard.GetText();
            if (!Multiline)
            {
                text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            }
            SelectedText = text;
        }
    }
}
