/*
 * An abstract base for a search panel that lives in a borderless popup form and reacts to Enter
 * and Escape. InitializeAdvancedSearchForm must run before SearchFormVisible can be true. It moves
 * this control into a fill-docked panel on a new form and wires Escape on the form to
 * HideAdvancedSearch. Subclasses supply hiding, search start and Escape behaviour through the
 * three abstract methods, which ProcessKeyPreview and the form's KeyDown handler call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserControls
{
    public abstract class UGCommonSearchControl : UserControl
    {
        private const int WM_KEYDOWN = 0x0100;

        protected UGController mPublisher;
        protected Form AdvancedSearchForm;
        /// <summary>
        /// Static, so one flag is shared by every instance and subclass.
        /// </summary>
        public static bool PreventCloseOnLoseFocus;
        protected Size _defaultSize = new Size(434, 354);
        protected NodeInfo PreviousLoadedNode;

        protected override Size DefaultSize
        {
            get { return _defaultSize; }
        }

        public bool SearchFormVisible
        {
            get { return AdvancedSearchForm != null && AdvancedSearchForm.Visible; }
        }

        public abstract void HideAdvancedSearch();
        public abstract void CheckStartSearch();
        public abstract void OnEscapePressed();

        private void Log(LogType type, string text)
        {
            Logger.Log(type, String.Format("[UGCommonSearchControl]{0}", text), false);
        }

        protected void InitializeAdvancedSearchForm()
        {
            // KeyPreview lets the form's KeyDown see keys before the focused child does. A Manual
            // start position means the caller must set Location before showing the form.
            AdvancedSearchForm = new AdvancedSearchForm
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                ShowIcon = false,
                KeyPreview = true,
                Size = Size,
                StartPosition = FormStartPosition.Manual
            };

            Panel panel = new Panel
            {
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            panel.Controls.Add(this);
            // Each dimension of the default size only grows, to at least the control's current
            // size: 300x400 against 434x354 gives 434x400.
            if (DefaultSize.Width < Width)
            {
                _defaultSize.Width = Width;
            }
            if (DefaultSize.Height < Height)
            {
                _defaultSize.Height = Height;
            }
            AdvancedSearchForm.Controls.Add(panel);

            AdvancedSearchForm.KeyDown += OnRtSearchFormKeyDown;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Pen p = new Pen(Color.FromArgb(180, 180, 180), 1);
            // One is subtracted because a 1-pixel rectangle of width Width would put its right and
            // bottom edges outside the client area.
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        private void OnRtSearchFormKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Escape)
                {
                    HideAdvancedSearch();
                }
            }
            catch (Exception exc)
            {
                Log(LogType.Error, "OnRtSearchFormKeyDown Error: " + exc.Message + " " + exc.StackTrace);
            }
        }

        protected override bool ProcessKeyPreview(ref Message m)
        {
            try
            {
                if (m.Msg == WM_KEYDOWN)
                {
                    // For WM_KEYDOWN, WParam holds the virtual key code, which matches the Keys
                    // values. Base is still called afterwards, so the key is not consumed.
                    if (m.WParam.ToInt32() == (int) Keys.Enter)
                    {
                        CheckStartSearch();
                    }
                    if (m.WParam.ToInt32() == (int) Keys.Escape)
                    {
                        OnEscapePressed();
                    }
                }
            }
            catch (Exception exc)
            {
                Log(LogType.Error, "ProcessKeyPreview Error: " + exc.Message + " " + exc.StackTrace);
            }
            return base.ProcessKeyPreview(ref m);
        }
    }
}
