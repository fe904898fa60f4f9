using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.UI.UserControls;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// A dialog that shows its pages one at a time with Back, Next (Finish on the last page) and
    /// Cancel. Every page edits the same Data object (page.Tag). A page is checked on a worker
    /// thread before the wizard moves on; the dialog ends with OK after the last page is checked.
    /// </summary>
    public class WizardForm : Form
    {
        private readonly List<WizardPage> _pages = new List<WizardPage>();
        private readonly Panel _pagePanel = new Panel { Dock = DockStyle.Fill };
        private readonly Button _back = new Button { AutoSize = true };
        private readonly Button _next = new Button { AutoSize = true };
        private readonly Button _cancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel };
        private readonly string _nextText;
        private readonly string _finishText;
        private int _current = 1;

        public WizardForm(string caption, object data, string back, string next, string finish, string cancel)
        {
            Data = data;
            _nextText = next;
            _finishText = finish;
            Text = caption;
            _back.Text = back;
            _cancel.Text = cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Colors.FormBackColor;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            buttons.Controls.AddRange(new Control[] { _cancel, _next, _back });
            Controls.Add(_pagePanel);
            Controls.Add(buttons);
            CancelButton = _cancel;
            AcceptButton = _next;
            _back.Click += (s, e) => RefreshView(_current - 1);
            _next.Click += Next_Click;
        }

        /// <summary>
        /// The object the pages edit.
        /// </summary>
        public object Data { get; private set; }

        /// <summary>
        /// Adds a page; it edits Data.
        /// </summary>
        public void AddPage(WizardPage page)
        {
            page.Tag = Data;
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _pages.Add(page);
            _pagePanel.Controls.Add(page);
            ClientSize = new Size(Math.Max(ClientSize.Width, page.Width), Math.Max(_pagePanel.Height, page.Height) + (ClientSize.Height - _pagePanel.Height));
        }

        /// <summary>
        /// Shows the page with that number (1 is the first).
        /// </summary>
        public void RefreshView(int page)
        {
            if (page < 1 || page > _pages.Count)
            {
                return;
            }
            _current = page;
            for (var i = 0; i < _pages.Count; i++)
            {
                _pages[i].Visible = i == page - 1;
            }
            _back.Enabled = page > 1;
            _next.Text = page == _pages.Count ? _finishText : _nextText;
        }

        private void Next_Click(object sender, EventArgs e)
        {
            var page = _pages[_current - 1];
            SetBusy(page, true);
            var check = new Thread(() =>
            {
                bool valid;
                try
                {
                    valid = page.ValidateFieldsInSeparateThread();
                }
                catch (Exception)
                {
                    valid = false;
                }
                if (IsDisposed)
                {
                    return;
                }
                BeginInvoke(new MethodInvoker(() =>
                {
                    SetBusy(page, false);
                    if (!valid)
                    {
                        return;
                    }
                    if (_current == _pages.Count)
                    {
                        DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        RefreshView(_current + 1);
                    }
                }));
            }) { IsBackground = true, Name = "WizardPageCheck" };
            check.Start();
        }

        private void SetBusy(WizardPage page, bool busy)
        {
            page.EnabledControls(!busy);
            _next.Enabled = !busy;
            _back.Enabled = !busy && _current > 1;
            UseWaitCursor = busy;
        }
    }
}
