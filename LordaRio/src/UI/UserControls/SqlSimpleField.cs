/*
 * Shows one search key as a label and a text box, turning the text red whenever the value fails
 * the key's validity check and raising ValueChanged after every edit. The key is fixed in the
 * constructor, and the hosting panel sets the width through InitializeFieldWidth.
 */
using System.Windows.Forms;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Security.Principal;
using LordaRio.UI.Common;
using LordaRio.UI.Props;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// This class represents a named key field and its value for the Sql search
    /// </summary>
    public class SqlSimpleField : ControlToDynamicallyPanel
    {
        public SqlSearchController.KeyField FieldKey;

        public string Value
        {
            get { return tbValue.Text; }
            set { tbValue.Text = value; }
        }

        public EventHandler ValueChanged;

        public SqlSimpleField(SqlSearchController.KeyField field)
        {
            InitializeComponent();
            FieldKey = field;
            lFieldName.Text = field.Name;
        }

        public override void InitializeFieldWidth(int width, bool scrollbar)
        {
            // With a scrollbar the width shrinks by the scrollbar width minus five, so a 300 pixel
            // width with a 17 pixel bar gives 288.
            if (scrollbar) width -= SystemInformation.VerticalScrollBarWidth - 5;
            Width = width;
        }

        private void tbValue_TextChanged(object sender, EventArgs e)
        {
            // Validation runs before listeners are notified, so a handler that reads IsValid or
            // the colour sees the state for the new text.
            CheckForValid();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private void CheckForValid()
        {
            if (IsValid())
                tbValue.ForeColor = SystemColors.WindowText;
            else
                tbValue.ForeColor = Color.Red;
        }

        public bool IsValid()
        {
            return SqlSearchController.FieldIsValid(FieldKey, this.Value);
        }
        public void Clear()
        {
            // Clearing goes through the text box, so if the text was not already empty,
            // TextChanged fires and ValueChanged is raised.
            this.Value = "";
        }

        private System.ComponentModel.IContainer components;
        private TextBox tbValue;
        private Label lFieldName;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lFieldName = new Label();
            this.tbValue = new TextBox();
            this.SuspendLayout();
            // 
            // lFieldName
            // 
            this.lFieldName.AutoEllipsis = true;
            this.lFieldName.Location = new Point(12, 6);
            this.lFieldName.Name = "lFieldName";
            this.lFieldName.Size = new Size(98, 13);
            this.lFieldName.TabIndex = 4;
            this.lFieldName.Text = "FieldName";
            // 
            // tbValue
            // 
            this.tbValue.Anchor = (AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right;
            this.tbValue.Location = new Point(116, 3);
            this.tbValue.Name = "tbValue";
            this.tbValue.Size = new Size(213, 20);
            this.tbValue.TabIndex = 3;
            this.tbValue.TextChanged += new EventHandler(this.tbValue_TextChanged);
            // 
            // SqlSimpleField
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.lFieldName);
            this.Controls.Add(this.tbValue);
            this.Name = "SqlSimpleField";
            this.Size = new Size(332, 29);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
