using System;
using System.Drawing;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Message form whose buttons are built from Form.Controls. ReturnValue is the index in
    /// Form.Controls of the button chosen.
    /// </summary>
    public class UGYesNoForm : UGForm
    {
        private Button _okButton;
        public CheckBox CheckBox;
        private PictureBox _iconBox;
        private Label _simpleLabel;

        public UGYesNoForm(UserForm form, Icon ic, string caption)
            : base(form, ic, caption)
        {
            InitializeComponent();

            CreateFormAppearence();
        }

        public UGYesNoForm(UserForm form, Icon ic, string caption, Icon bodyIcon, bool useCheckBox = false, string cbText = "")
            : this (form, ic, caption)
        {
            if (bodyIcon != null)
            {
                _iconBox.Image = bodyIcon.ToBitmap();
                _iconBox.InitialImage = bodyIcon.ToBitmap();
            }
            else
            {
                // With no body icon, the window icon ic is shown instead, so ic must not be null
                // then.
                _iconBox.Image = ic.ToBitmap();
                _iconBox.InitialImage = ic.ToBitmap();
            }
            if (useCheckBox)
            {
                // Grows the form by the checkbox height plus 10 and places the checkbox 10 px
                // above the bottom.
                Size = new Size(Size.Width, Size.Height + CheckBox.Size.Height + 10);
                CheckBox.Location = new Point(10, ClientSize.Height - CheckBox.Size.Height - 10);
                CheckBox.Visible = true;
                CheckBox.Text = cbText;                
            }
        }

        
        public override sealed void CreateFormAppearence()
        {
           # region BODY_TEXT

            Graphics g = CreateGraphics();

            AsyncClient.DataTypes.Full.Control label = Form.Controls[0];
            // The replaced string is used only for measuring. The label shows the original text.
            string temp = label.Text.Replace('\r', '\n');

            const int maxBodyWidth = 470;
            
            // Text wider than 470 px wraps, which caps the form width.
            SizeF sizes = g.MeasureString(temp, Font, maxBodyWidth);
            _simpleLabel.AutoSize = false;
            _simpleLabel.Width = (int)Math.Ceiling(sizes.Width) + 20;
            _simpleLabel.Height = (int)Math.Ceiling(sizes.Height) + 10;

            _simpleLabel.Text = label.Text;


            int width = _simpleLabel.Left + _simpleLabel.Width + 18;
            if (_simpleLabel.Left + (int)sizes.Width + 18 > Width)
                width = _simpleLabel.Left + (int)Math.Ceiling(sizes.Width) + 18;
            // The height fits the label, the hidden template button's row and a 36 px margin.
            int height = _simpleLabel.Top + _simpleLabel.Height + _okButton.Height + 36;


            SetClientSizeCore(width, height);
            Refresh();

            #endregion

            #region BUTTONS

            int leftBorder = 18; // border
            width = Width;

            foreach (AsyncClient.DataTypes.Full.Control ctrl in Form.Controls)
            {
                if (ctrl.Type != AsyncClient.DataTypes.Enums.ControlType.Button)
                    continue;

                // Buttons are laid out right to left, 18 px from the right edge with 5 px gaps. At
                // width 400, a 75 px button sits at x=307 and the next ends at 400-98.
                Button button = new Button { Text = ctrl.Text, BackColor = Colors.ButtonBackColor, AutoSize = true};
                Controls.Add(button);

                int locX = width - leftBorder - button.Width;

                // The hidden _okButton only supplies the row's Top.
                button.Location = new Point(locX, _okButton.Top);
                button.Visible = true;
                button.Click += button_Clicked;

                if (ctrl.DefaultButton)
                {
                    AcceptButton = button;
                    // This focus does not take before the form is shown, so the Shown handler
                    // applies it again.
                    button.Focus();
                }              

                leftBorder += button.Width + 5;

            }   

            Refresh();
            if (leftBorder < 18)
            {
                width += 18 - leftBorder;
                SetClientSizeCore(width, height);
            }

            #endregion

            g.Dispose();

            BackColor = Colors.FormBackColor;
            _okButton.BackColor = Colors.ButtonBackColor;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes without a choice, and FormClosing then picks the first button.
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }   

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void button_Clicked(object sender, EventArgs e)
        {
            Button button = sender as Button;

            ReturnValue = GetElementIndex(button.Text, AsyncClient.DataTypes.Enums.ControlType.Button);
            DialogResult = System.Windows.Forms.DialogResult.OK;            
            Close();            
        }

        private void UGYesNoForm_Shown(object sender, EventArgs e)
        {
            foreach (System.Windows.Forms.Control c in Controls)
            {
                Button button = c as Button;
                
                if ((button != null) && ((AcceptButton != null) && (AcceptButton == button)))
                    button.Focus();
            }
        }

        private void UGYesNoForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing without a button picks the index of the first Button in Form.Controls. With
            // no buttons, ReturnValue stays -1.
            if (ReturnValue == -1)
            {
                for (int index = 0; index < Form.Controls.Count; index ++)
                {
                    if (Form.Controls[index].Type == AsyncClient.DataTypes.Enums.ControlType.Button)
                    {
                        ReturnValue = index;
                        return;
                    }
                }
            }
        }

        private void InitializeComponent()
        {
            _okButton = new Button();
            CheckBox = new System.Windows.Forms.CheckBox();
            _iconBox = new PictureBox();
            _simpleLabel = new Label();
            ((System.ComponentModel.ISupportInitialize)_iconBox).BeginInit();
            SuspendLayout();
            // 
            // _okButton
            // 
            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _okButton.Enabled = false;
            _okButton.Location = new Point(2, 140);
            _okButton.Name = "_okButton";
            _okButton.Size = new Size(75, 23);
            _okButton.TabIndex = 2;
            _okButton.Text = "sample";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Visible = false;
            // 
            // checkBox
            // 
            CheckBox.AutoSize = true;
            CheckBox.Location = new Point(97, 136);
            CheckBox.Name = "checkBox";
            CheckBox.Size = new Size(74, 17);
            CheckBox.TabIndex = 3;
            CheckBox.Text = "checkBox";
            CheckBox.UseVisualStyleBackColor = true;
            CheckBox.Visible = false;
            // 
            // _iconBox
            // 
            _iconBox.Location = new Point(13, 9);
            _iconBox.Name = "_iconBox";
            _iconBox.Size = new Size(54, 50);
            _iconBox.SizeMode = PictureBoxSizeMode.CenterImage;
            _iconBox.TabIndex = 5;
            _iconBox.TabStop = false;
            // 
            // _simpleLabel
            // 
            _simpleLabel.Location = new Point(88, 9);
            _simpleLabel.Name = "_simpleLabel";
            _simpleLabel.Size = new Size(226, 73);
            _simpleLabel.TabIndex = 4;
            _simpleLabel.Text = "Sample text";
            // 
            // UGYesNoForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            ClientSize = new Size(356, 177);
            Controls.Add(_iconBox);
            Controls.Add(_simpleLabel);
            Controls.Add(CheckBox);
            Controls.Add(_okButton);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MinimumSize = new Size(301, 195);
            Name = "UGYesNoForm";
            FormClosing += UGYesNoForm_FormClosing;
            Shown += UGYesNoForm_Shown;
            ((System.ComponentModel.ISupportInitialize)_iconBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
