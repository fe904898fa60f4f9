using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TinyPG.Controls
{
    /// <summary>
    /// Drop-down word list attached to a RichTextBox. It opens while a word that starts like a
    /// listed word is typed (or on Ctrl+Space), narrows to the typed prefix, and Tab, Enter or a
    /// double-click puts the selected word in place of the prefix. The editor keeps the focus.
    /// </summary>
    public class AutoComplete : Form
    {
        private const int MaxVisibleItems = 10;
        private static readonly char[] WordBreaks = { ' ', '(', ')', '-' };

        /// <summary>
        /// Creates the list for the given editor and listens to its keys.
        /// </summary>
        public AutoComplete(RichTextBox editor)
        {
            TextEditor = editor;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(150, 100);

            WordList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Sorted = true };
            WordList.DoubleClick += WordList_DoubleClick;
            Controls.Add(WordList);

            TextEditor.KeyDown += OnEditorKeyDown;
            TextEditor.KeyUp += OnEditorKeyUp;
            TextEditor.LostFocus += OnEditorLostFocus;
        }

        #region Properties and events

        /// <summary>Raised before the list opens.</summary>
        public event EventHandler AutoCompleteShowing;

        /// <summary>Raised after the list has opened.</summary>
        public event EventHandler AutoCompleteShown;

        /// <summary>The offered words.</summary>
        public ListBox WordList { get; private set; }

        /// <summary>True while the list is being opened.</summary>
        public bool IsShowing { get; private set; }

        /// <summary>The editor the list completes.</summary>
        protected RichTextBox TextEditor { get; private set; }

        /// <summary>Start of the word being completed in the editor's text.</summary>
        protected int AutoCompleteStart { get; set; }

        /// <summary>While above zero, typing does not open the list.</summary>
        protected int SuppressCount { get; set; }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        #endregion

        #region Public methods

        /// <summary>Stops listening to the editor.</summary>
        public void UnsubscribeEvents()
        {
            TextEditor.KeyDown -= OnEditorKeyDown;
            TextEditor.KeyUp -= OnEditorKeyUp;
            TextEditor.LostFocus -= OnEditorLostFocus;
        }

        /// <summary>Fits the form to the widest word and up to ten rows.</summary>
        public virtual void UpdateFormSize()
        {
            if (WordList.Items.Count == 0)
                return;
            var width = WordList.Items.Cast<object>().Max(item => TextRenderer.MeasureText(item.ToString(), WordList.Font).Width);
            Width = width + SystemInformation.VerticalScrollBarWidth + 4;
            Height = WordList.GetItemHeight(0) * Math.Min(WordList.Items.Count, MaxVisibleItems) + 4;
        }

        #endregion

        #region Editor events

        protected virtual void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (!Enabled || !Visible)
                return;
            switch (e.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                    SendKey((char)e.KeyValue);
                    e.Handled = true;
                    break;
                case Keys.Return:
                case Keys.Tab:
                    // KeyUp puts the word in.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;
            }
        }

        protected virtual void OnEditorKeyUp(object sender, KeyEventArgs e)
        {
            if (!Enabled)
                return;
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back || WordList.Items.Count == 0)
            {
                Visible = false;
                return;
            }
            if (Visible && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab))
            {
                SelectCurrentWord();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown)
                return;

            var forced = e.Control && e.KeyCode == Keys.Space;
            var letter = e.KeyValue > 64 && e.KeyValue < 91 && !e.Control;
            if (letter || forced)
            {
                var caret = TextEditor.SelectionStart;
                AutoCompleteStart = caret == 0 ? 0 : TextEditor.Text.LastIndexOfAny(WordBreaks, caret - 1) + 1;
            }
            else if (!Visible)
                return;

            var length = TextEditor.SelectionStart - AutoCompleteStart;
            var index = length < 0 ? -1 : WordList.FindString(TextEditor.Text.Substring(AutoCompleteStart, length));
            if (index < 0 && !forced)
            {
                Visible = false;
                return;
            }
            if (!Visible && (SuppressCount <= 0 || forced))
                Open();
            WordList.SelectedIndex = Math.Max(index, 0);
        }

        private void OnEditorLostFocus(object sender, EventArgs e)
        {
            // A click into the list takes the focus from the editor; the list stays open for it.
            if (!IsShowing && !Bounds.Contains(Cursor.Position))
                Visible = false;
        }

        private void WordList_DoubleClick(object sender, EventArgs e)
        {
            SelectCurrentWord();
            TextEditor.Focus();
        }

        #endregion

        #region Helpers for derived lists

        /// <summary>Puts the selected word in place of the typed prefix and closes the list.</summary>
        protected virtual void SelectCurrentWord()
        {
            var length = TextEditor.SelectionStart - AutoCompleteStart;
            if (WordList.SelectedItem != null && length >= 0)
            {
                TextEditor.Select(AutoCompleteStart, length);
                TextEditor.SelectedText = WordList.SelectedItem.ToString();
            }
            Visible = false;
        }

        /// <summary>Moves the list selection for the Up, Down, PageUp and PageDown keys.</summary>
        protected void SendKey(char key)
        {
            if (WordList.Items.Count == 0)
                return;
            var page = Math.Max(1, WordList.ClientSize.Height / WordList.ItemHeight);
            int step;
            switch ((Keys)key)
            {
                case Keys.Up:
                    step = -1;
                    break;
                case Keys.Down:
                    step = 1;
                    break;
                case Keys.PageUp:
                    step = -page;
                    break;
                case Keys.PageDown:
                    step = page;
                    break;
                default:
                    return;
            }
            WordList.SelectedIndex = Math.Max(0, Math.Min(WordList.Items.Count - 1, WordList.SelectedIndex + step));
        }

        /// <summary>Counts the occurrences of a character in a text.</summary>
        protected int CountChars(string text, char c)
        {
            return text.Count(ch => ch == c);
        }

        protected void OnAutoCompleteShowing()
        {
            IsShowing = true;
            AutoCompleteShowing?.Invoke(this, EventArgs.Empty);
        }

        protected void OnAutoCompleteShown()
        {
            IsShowing = false;
            AutoCompleteShown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Shows the form on top without taking the focus.</summary>
        protected static void ShowInactiveTopmost(Form form)
        {
            form.TopMost = true;
            if (!form.Visible)
                form.Show();
        }

        private void Open()
        {
            var p = TextEditor.PointToScreen(TextEditor.GetPositionFromCharIndex(AutoCompleteStart));
            Location = new Point(p.X, p.Y + TextEditor.Font.Height + 2);
            OnAutoCompleteShowing();
            UpdateFormSize();
            ShowInactiveTopmost(this);
            TextEditor.Focus();
            OnAutoCompleteShown();
        }

        #endregion
    }
}
