using System.Windows.Forms;

namespace LordaRio.UI.UserForms
{
    public class UGSplashScreen : System.Windows.Forms.Form
    {
        public bool AllowClosing;
        private System.ComponentModel.IContainer components;
        private Label lbSplashText;
        private Panel panel1;

        public UGSplashScreen(string text)
        {
            InitializeComponent();

            lbSplashText.Text = text;
            // Centres the label inside the form.
            lbSplashText.Top = (Height - lbSplashText.Height)/2;
            lbSplashText.Left = (Width - lbSplashText.Width)/2;
        }

        public UGSplashScreen(string text, int x, int y)
        {
            InitializeComponent();
            Size = new System.Drawing.Size(x, y);

            lbSplashText.Text = text;
            lbSplashText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12);
            
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            lbSplashText.Top = (Height - lbSplashText.Height) / 2;
            lbSplashText.Left = (Width - lbSplashText.Width) / 2;
        }

        private void UGSplashScreen_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The user cannot close the splash unless AllowClosing is set. Closes from code still
            // pass.
            if (AllowClosing)
                return;

            if (e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
        }

        public void SetText(string text)
        {
            lbSplashText.Text = text;
            // Resizes the form to keep the label's left margin on both sides. With Left 241 and a
            // label width of 100, Width becomes 582.
            Width = lbSplashText.Left*2 + lbSplashText.Width;

        }

        public void SetCaption(string text)
        {
            Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lbSplashText = new Label();
            panel1 = new Panel();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // lbSplashText
            // 
            lbSplashText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lbSplashText.AutoSize = true;
            lbSplashText.Location = new System.Drawing.Point(241, 104);
            lbSplashText.Name = "lbSplashText";
            lbSplashText.Size = new System.Drawing.Size(63, 13);
            lbSplashText.TabIndex = 0;
            lbSplashText.Text = "Splash Text";
            lbSplashText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panel1
            // 
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(lbSplashText);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(567, 261);
            panel1.TabIndex = 1;
            // 
            // UGSplashScreen
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(567, 261);
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "UGSplashScreen";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "UGSplashScreen";
            FormClosing += UGSplashScreen_FormClosing;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
