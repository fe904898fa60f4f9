using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ControlType = AsyncClient.DataTypes.Enums.ControlType;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using Control = AsyncClient.DataTypes.Full.Control;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// A message with links: the first label is the text, every further label is a link that
    /// opens in the browser (an http, https or mailto address). The first button closes the
    /// dialog with OK; ReturnValue is its index in Form.Controls.
    /// </summary>
    public class UGHyperLinkForm : UGForm
    {
        private const int Gap = 12;
        private readonly PictureBox _picture = new PictureBox { SizeMode = PictureBoxSizeMode.CenterImage };

        /// <summary>
        /// The button that closes the dialog.
        /// </summary>
        public Button okButton;

        public UGHyperLinkForm(UserForm form, Icon icon, string caption, bool topMost)
            : this(form, icon, caption, topMost, null)
        {
        }

        public UGHyperLinkForm(UserForm form, Icon icon, string caption, bool topMost, Icon pictureIcon)
            : base(form, icon, caption)
        {
            TopMost = topMost;
            var picture = pictureIcon ?? icon;
            if (picture != null)
            {
                _picture.Image = picture.ToBitmap();
            }
            CreateFormAppearence();
        }

        /// <summary>
        /// A message and one link (for example the support page) with an OK button.
        /// </summary>
        public UGHyperLinkForm(Icon icon, string caption, string message, string url, Icon pictureIcon)
            : this(new UserForm
            {
                IdDialog = uint.MaxValue,
                Controls = new List<Control>
                {
                    new Control { Type = ControlType.Label, Text = message },
                    new Control { Type = ControlType.Label, Text = url },
                    new Control { Type = ControlType.Button, Text = Dialogs.Ok, DefaultButton = true }
                }
            }, icon, caption, false, pictureIcon)
        {
        }

        public sealed override void CreateFormAppearence()
        {
            SuspendLayout();
            BackColor = Colors.FormBackColor;
            _picture.Location = new Point(Gap, Gap);
            _picture.Size = _picture.Image != null ? new Size(_picture.Image.Width, _picture.Image.Height) : Size.Empty;
            Controls.Add(_picture);

            var left = _picture.Right + Gap;
            var top = Gap;
            var width = 300;
            var textShown = false;
            for (var i = 0; i < Form.Controls.Count; i++)
            {
                var ctrl = Form.Controls[i];
                if (ctrl.Type == ControlType.Button)
                {
                    if (okButton == null)
                    {
                        okButton = new Button { Text = ctrl.Text, AutoSize = true, BackColor = Colors.ButtonBackColor, DialogResult = DialogResult.OK, Tag = i };
                        okButton.Click += (s, e) => ReturnValue = (int)((Button)s).Tag;
                    }
                    continue;
                }
                if (ctrl.Type != ControlType.Label && ctrl.Type != ControlType.Static || string.IsNullOrEmpty(ctrl.Text))
                {
                    continue;
                }
                Label label;
                if (textShown)
                {
                    var link = new LinkLabel { LinkColor = Colors.LinkColor };
                    link.LinkClicked += Link_LinkClicked;
                    label = link;
                }
                else
                {
                    label = new Label();
                    textShown = true;
                }
                label.Text = ctrl.Text;
                label.AutoSize = true;
                label.MaximumSize = new Size(450, 0);
                label.Location = new Point(left, top);
                Controls.Add(label);
                top = label.Bottom + Gap / 2;
                width = Math.Max(width, label.Right + Gap);
            }

            if (okButton == null)
            {
                okButton = new Button { Text = Dialogs.Ok, AutoSize = true, DialogResult = DialogResult.OK };
            }
            top = Math.Max(top, _picture.Bottom) + Gap;
            Controls.Add(okButton);
            okButton.Location = new Point(width - okButton.Width - Gap, top);
            AcceptButton = okButton;
            ClientSize = new Size(width, okButton.Bottom + Gap);
            ResumeLayout(true);
        }

        private void Link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var url = ((LinkLabel)sender).Text.Trim();
            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(url);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.Error, "[UGHyperLinkForm]Link_LinkClicked Error: " + ex.Message, false);
            }
        }
    }
}
