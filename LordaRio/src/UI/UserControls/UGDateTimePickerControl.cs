/*
 * Wraps a UGDateTimePicker together with a borderless text box so a date field can show as empty.
 * The picker's NullChanged event shows or hides the text box and sets a private null flag, and
 * while that flag is set DateTimeValue reads as DateTime.MinValue. Typing into the empty box sets
 * the picker to the current time and hides the box. The picker's drop-down, close-up and
 * value-change events are raised again as this control's own events.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    public class UGDateTimePickerControl : UserControl
    {
        public event EventHandler ValueChanged;

        public DateTime DateTimeValue
        {
            get { return _isNull ? DateTime.MinValue : dtPicker.DateTimeValue; }
            // Raises ValueChanged with this as sender after writing to the picker; _isNull is
            // updated only by the picker's ValueChanged and NullChanged handlers.
            set
            {
                dtPicker.DateTimeValue = value;
                if (null != ValueChanged)
                    ValueChanged(this, new EventArgs());
            }
        }

        public event MethodInvoker DroppedDown;
        public event MethodInvoker DropDownClosed;
        private bool _isNull = true;
        public UGDateTimePickerControl()
        {
            InitializeComponent();
            dtPicker.NullChanged += DtPickerOnNullChanged;
            dtPicker.DropDown += dtPicker_DropDown;
            dtPicker.ValueChanged += DtPickerOnValueChanged;
            emptyTextBox.TextChanged += EmptyTextBoxOnTextChanged;
            dtPicker.CloseUp += DtPickerOnCloseUp;
            // Starts out of the tab order because _isNull starts true; DtPickerOnNullChanged turns
            // it back on once a value exists.
            dtPicker.TabStop = false;
        }

        private void DtPickerOnCloseUp(object sender, EventArgs e)
        {
            if (null != DropDownClosed)
                DropDownClosed.Invoke();
        }

        private void dtPicker_DropDown(object sender, EventArgs e)
        {
            if (null != DroppedDown)
                DroppedDown.Invoke();
        }

        private void DtPickerOnValueChanged(object sender, EventArgs eventArgs)
        {
            // A picker value of DateTime.MinValue is treated as empty; the picker, not this
            // control, is passed on as sender.
            _isNull = dtPicker.DateTimeValue == DateTime.MinValue;
            if (null != ValueChanged)
                ValueChanged(sender, eventArgs);
        }


        /// <summary>
        /// Keeps the text box, the null flag and the picker's tab stop in step with the picker's
        /// null state.
        /// </summary>
        private void DtPickerOnNullChanged(bool isNull)
        {
            emptyTextBox.Visible = isNull;
            _isNull = isNull;
            dtPicker.TabStop = !isNull;
            if (null != ValueChanged)
                ValueChanged(this, new EventArgs());
        }

        /// <summary>
        /// Any typed character leaves the empty state; clearing Text raises TextChanged again, but
        /// the empty-text check stops that second call.
        /// </summary>
        private void EmptyTextBoxOnTextChanged(object sender, EventArgs eventArgs)
        {
            if (!string.IsNullOrEmpty(emptyTextBox.Text))
            {
                dtPicker.DateTimeValue = DateTime.Now;
                emptyTextBox.Visible = false;
                emptyTextBox.Text = string.Empty;
                dtPicker.Visible = true;
            }
        }






        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            emptyTextBox = new TextBox();
            dtPicker = new UGDateTimePicker();
            SuspendLayout();
            // 
            // emptyTextBox
            // 
            emptyTextBox.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right;
            emptyTextBox.BorderStyle = BorderStyle.None;
            emptyTextBox.Location = new System.Drawing.Point(2, 3);
            emptyTextBox.Name = "emptyTextBox";
            emptyTextBox.Size = new System.Drawing.Size(58, 13);
            emptyTextBox.TabIndex = 0;
            // 
            // dtPicker
            // 
            dtPicker.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right;
            
            dtPicker.Format = DateTimePickerFormat.Short;
            dtPicker.Location = new System.Drawing.Point(0, 0);
            dtPicker.Name = "dtPicker";
            dtPicker.Size = new System.Drawing.Size(95, 20);
            dtPicker.TabIndex = 1;
            dtPicker.DateTimeValue = new DateTime(2013, 11, 25, 11, 30, 49, 809);
            // 
            // UGDateTimePickerControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.Transparent;
            Controls.Add(emptyTextBox);
            Controls.Add(dtPicker);
            Name = "UGDateTimePickerControl";
            Size = new System.Drawing.Size(95, 20);
            ResumeLayout(false);
            PerformLayout();

        }

        private TextBox emptyTextBox;
        private UGDateTimePicker dtPicker;

        #endregion
    }
}
