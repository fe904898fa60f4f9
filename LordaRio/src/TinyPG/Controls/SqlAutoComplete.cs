/*
 * Drives a SQL completion popup attached to a RichTextBox editor. Key-down swallows Ctrl+Space,
 * Return and Tab, and forwards navigation keys to the list. Key-up works out where the current
 * word starts, shows the popup under it and selects the first item that matches the typed prefix.
 * AutoCompleteStart, the caret position and SuppressCount are shared between these handlers, and
 * SelectCurrentWord later replaces the text from AutoCompleteStart to the caret with the chosen
 * item. UpdateFormSize caches a size that CheckFormSize applies again each time the popup opens.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TinyPG.Sql.Parser;

namespace TinyPG.Controls
{
    /// <summary>
    /// Simple AutoComplete UserControl which can be used for basic list drop down features.
    /// </summary>
    public class SqlAutoComplete : AutoComplete
    {
        /// <summary>
        /// True only while SelectCurrentWord moves the editor selection, so code that reacts to
        /// selection changes can ignore that change.
        /// </summary>
        public bool SuspendEditorSelectionChanged { get; private set; }

        /// <summary>
        /// Size computed by UpdateFormSize; CheckFormSize restores it when the popup is shown if
        /// Width or Height has changed since.
        /// </summary>
        private int _calculatedWidth;
        private int _calculatedHeight;

        /// <summary>
        /// Creates an instance of the AutoComplete Control
        /// </summary>
        /// <param name="editor">RichTextBox which will receive the Auto Complete Input</param>
        /// <remarks></remarks>
        public SqlAutoComplete(RichTextBox editor)
            : base(editor)
        {
            // Items stay in the order they are added, so FindString returns the first added item
            // that matches a prefix, not the first alphabetically.
            WordList.Sorted = false;
            // The background equals the transparency key, so any area the list does not cover is
            // drawn transparent.
            this.BackColor = Color.Fuchsia;
            this.TransparencyKey = Color.Fuchsia;
        }

        /// <summary>
        /// Handles the KeyDown event of the RichTextBox
        /// </summary>
        /// <param name="sender">Object which raised the event</param>
        /// <param name="e">Event arguments</param>
        protected override void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (!Enabled)
                return;

            // Space lowers a positive SuppressCount, so once a Ctrl shortcut has set it to 1, the
            // next space allows the popup again; Ctrl+Space itself is swallowed, so no space is
            // typed.
            if (e.KeyCode == Keys.Space)
            {
                if (e.Control)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }

                if (SuppressCount > 0)
                    SuppressCount -= 1;
            }

            // Stop suppressing if it's ctrl - like: ctrl + r shouldn't be supposed until we type a character
            if (e.Control && e.KeyCode != Keys.Space)
                SuppressCount = 1;


            // Return and Tab never reach the editor as key presses; on key-up they accept the
            // selected item while the popup is visible.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }

            if (Visible)
            {
                // Navigation keys are passed to the list through SendKey and marked handled, so
                // the editor caret does not move.
                if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    SendKey((char)e.KeyValue);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Width is the widest item's text plus a vertical scrollbar. Height is one item height per
        /// item plus one extra, capped at the parent's height minus the editor's top. Example: 10
        /// items of 15 px give 165 px, or 120 px if only 120 px are available.
        /// </summary>
        public override void UpdateFormSize()
        {
            if (WordList.Items.Count == 0)
                return;

            var width = 0;

            foreach (var item in WordList.Items)
            {
                var itemWidth = TextRenderer.MeasureText(item.ToString(), WordList.Font).Width;

                if (itemWidth > width)
                    width = itemWidth;
            }

            Width = _calculatedWidth = width + SystemInformation.VerticalScrollBarWidth;

            var availableHeight = TextEditor.Parent.Height - TextEditor.Location.Y;

            var estimatedHeight = (WordList.GetItemHeight(0) * WordList.Items.Count) + WordList.GetItemHeight(0);
            Height = _calculatedHeight =
                estimatedHeight > availableHeight ? availableHeight : estimatedHeight;

            PerformLayout();
        }

        /// <summary>
        /// Setting the expected token kind also records the caret as AutoCompleteStart, so the
        /// prefix starts empty until key-up works it out again.
        /// </summary>
        public NextTokenTypes NextTokenType
        {
            get { return _nextTokenType; }
            set {
                _nextTokenType = value;
                AutoCompleteStart = TextEditor.SelectionStart;
            }
        } private NextTokenTypes _nextTokenType;

        /// <summary>
        /// Handles the KeyUp event of the RichTextBox
        /// </summary>
        /// <param name="sender">Object which raised the event</param>
        /// <param name="e">Event arguments</param>
        protected override void OnEditorKeyUp(object sender, KeyEventArgs e)
        {
            if (!Enabled)
                return;

            try
            {
                // Backspace, Escape or an empty list hide the popup.
                if (e.KeyCode == Keys.Back || WordList.Items.Count == 0 || e.KeyCode == Keys.Escape)
                {
                    Visible = false;
                }
                else if (e.KeyValue > 64 && e.KeyValue < 91 && !e.Control || e.KeyValue == 32)
                {
                    // find the position of the last character before the 
                    // sensitive letters which will interrupt auto complete
                    var firstCharOfLine = TextEditor.GetFirstCharIndexOfCurrentLine();

                    // Letters A–Z without Ctrl, or space, restart completion. The line text up to
                    // the caret is reversed, so IndexOfAny gives the distance from the caret back
                    // to the nearest space or parenthesis.
                    var revString = Helper.Reverse(TextEditor.Text.Substring(firstCharOfLine, TextEditor.SelectionStart - firstCharOfLine));

                    if (CountChars(revString, '\"') % 2 != 0)
                    {
                        // odd number of quotes indicate that we are within quoted string
                        // so don't show auto-complete
                        return;
                    }

                    var indexOfLastChar = revString.IndexOfAny(" ()".ToCharArray());

                    if (indexOfLastChar < 0) // if no space char was found then set to the end of the string
                        indexOfLastChar = revString.Length;

                    // Example: the line "SELECT co" with the caret at 9 reverses to "oc TCELES";
                    // the space is at index 2, so AutoCompleteStart is 7, the 'c'. With no
                    // delimiter, it falls back to the line's first character; right after a space
                    // the prefix is empty.
                    AutoCompleteStart = TextEditor.SelectionStart - indexOfLastChar;

                    if (!Visible)
                    {
                        LordaRio.ServiceClasses.Logger.Log(LordaRio.ServiceClasses.LogType.Debug, "NextTokens=" + NextTokenType.ToString());
                        LordaRio.ServiceClasses.Logger.Log(LordaRio.ServiceClasses.LogType.Debug,
                            $"[SqlAutoComplete]OnEditorKeyUp AutoCompleteStart={AutoCompleteStart}; SelectionStart={TextEditor.SelectionStart}");
                    }

                    // The popup is placed at the screen position of the prefix's first character,
                    // shifted by fixed offsets.
                    var p = TextEditor.GetPositionFromCharIndex(AutoCompleteStart);

                    // convert virtual coordinates to screen coordinates
                    p = TextEditor.PointToScreen(p);

                    p.X -= 8;
                    p.Y += 21;

                    // && binds tighter than ||, so a hidden popup opens when the prefix length is
                    // not negative and no suppression is pending, or on Ctrl+Space, which ignores
                    // SuppressCount.
                    if (!Visible && ((TextEditor.SelectionStart - AutoCompleteStart) >= 0 && SuppressCount <= 0 || e.KeyValue == 32 && e.Control))
                    {
                        Location = p;
                        OnAutoCompleteShowing();
                        Visible = Enabled;
                        CheckFormSize();
                        ShowInactiveTopmost(this);
                        // Focus goes back to the editor so typing continues there while the popup
                        // stays on top.
                        TextEditor.Focus();
                        OnAutoCompleteShown();
                    }

                    // Selects the first item starting with the typed prefix, or the first item
                    // when none matches.
                    WordList.SelectedIndex =
                        WordList.FindString(TextEditor.Text.Substring(AutoCompleteStart,
                                                                      TextEditor.SelectionStart - AutoCompleteStart));

                    if (WordList.SelectedIndex == -1)
                        WordList.SelectedIndex = 0;
                }
                else if (Visible)
                {
                    // Key codes 9 and 13 are Tab and Enter; only Tab without modifiers accepts,
                    // while Enter accepts with any modifier.
                    if (e.KeyValue == 9 && !e.Alt && !e.Control && !e.Shift || e.KeyValue == 13)
                    {
                        LordaRio.ServiceClasses.Logger.Log(LordaRio.ServiceClasses.LogType.Debug, "Tab pressed");
                        SelectCurrentWord();
                        e.Handled = true;
                    }
                    // 33, 34, 38 and 40 are PageUp, PageDown, Up and Down, already forwarded on
                    // key-down; returning here stops the prefix match below from resetting their
                    // movement.
                    if (e.KeyValue == 33 || e.KeyValue == 34 || e.KeyValue == 38 || e.KeyValue == 40)
                        return;

                    // narrow down the selection
                    if (Visible)
                    {
                        var s =
                            TextEditor.Text.Substring(AutoCompleteStart,
                                                      TextEditor.SelectionStart - AutoCompleteStart);

                        WordList.SelectedIndex = WordList.FindString(s);

                        if (WordList.SelectedIndex == -1)
                            WordList.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception x)
            {
                // Any exception, such as Substring throwing when the caret sits before
                // AutoCompleteStart, is written to the console and swallowed.
                Console.WriteLine(x.Message);
            }
        }

        private void CheckFormSize()
        {
            if (Width != _calculatedWidth)
                Width = _calculatedWidth;

            if (Height != _calculatedHeight)
                Height = _calculatedHeight;
        }

        /// <summary>
        /// Will select the current token
        /// </summary>
        protected override void SelectCurrentWord()
        {
            // With nothing selected, the popup closes and the text is left unchanged.
            if (WordList.SelectedItem == null)
            {
                Visible = false;
                return;
            }

            var selectionEnd = TextEditor.SelectionStart;

            var currentSearchTerm = TextEditor.Text.Substring(AutoCompleteStart, selectionEnd - AutoCompleteStart);

            string autocompleteText = WordList.SelectedItem.ToString();
            // Database names are wrapped in square brackets.
            if (NextTokenType == NextTokenTypes.Database) autocompleteText = $"[{autocompleteText}]";
            // The prefix from AutoCompleteStart to the caret is selected and replaced by the item
            // plus a space, for example "co" with "column1" becomes "column1 "; the flag is raised
            // only around Select.
            SuspendEditorSelectionChanged = true;
            TextEditor.Select(AutoCompleteStart, selectionEnd - AutoCompleteStart);
            SuspendEditorSelectionChanged = false;

            TextEditor.SelectedText = autocompleteText + " ";
        }
    }
}
