using System;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.UI.Props;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// One "field, condition, value" row of the SQL fields search. The check box takes the field
    /// into the query.
    /// </summary>
    public class SqlField : ControlToDynamicallyPanel
    {
        private readonly CheckBox _cbName = new CheckBox { AutoEllipsis = true, Location = new Point(3, 4), Size = new Size(130, 20) };
        private readonly ComboBox _cbCondition = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(136, 3), Size = new Size(60, 21) };
        private readonly TextBox _tbValue = new TextBox { Location = new Point(200, 3), Size = new Size(130, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

        /// <summary>
        /// Raised when the value, the condition or the check changes.
        /// </summary>
        public EventHandler ValueChanged;

        public SqlField(SqlSearchController.KeyField keyField, bool showCheckBox)
        {
            KeyField = keyField;
            Name = "SqlField" + keyField.Id;
            Size = new Size(333, 28);
            _cbName.Text = keyField.Name;
            _cbName.Visible = showCheckBox;
            _cbCondition.Items.AddRange(SqlSearchController.Conditions.ConditionsList.ToArray());
            _cbCondition.SelectedIndex = 0;
            Controls.AddRange(new Control[] { _cbName, _cbCondition, _tbValue });
            _tbValue.TextChanged += (s, e) =>
            {
                _tbValue.ForeColor = SqlSearchController.FieldIsValid(KeyField, Value) ? SystemColors.WindowText : Color.Red;
                if (_tbValue.Text.Length > 0)
                {
                    _cbName.Checked = true;
                }
                OnValueChanged();
            };
            _cbCondition.SelectedIndexChanged += (s, e) => OnValueChanged();
            _cbName.CheckedChanged += (s, e) => OnValueChanged();
        }

        /// <summary>
        /// The field of the table.
        /// </summary>
        public SqlSearchController.KeyField KeyField { get; private set; }

        public string Value
        {
            get { return _tbValue.Text; }
            set { _tbValue.Text = value; }
        }

        /// <summary>
        /// True when the row takes part in the query.
        /// </summary>
        public bool Checked
        {
            get { return _cbName.Checked; }
        }

        /// <summary>
        /// Index of the condition in SqlSearchController.Conditions.ConditionsList.
        /// </summary>
        public int ConditionIndex
        {
            get { return _cbCondition.SelectedIndex; }
            set { _cbCondition.SelectedIndex = value >= 0 && value < _cbCondition.Items.Count ? value : 0; }
        }

        public override void SetControlCheckState(bool state)
        {
            _cbName.Checked = state;
        }

        public override void InitializeFieldWidth(int width, bool scrollbar)
        {
            base.InitializeFieldWidth(width, scrollbar);
            _tbValue.Width = Math.Max(40, Width - _tbValue.Left - 3);
        }

        /// <summary>
        /// The condition of the row in the search language ([field] condition value); values of
        /// text and date fields are put in quotes. Empty when the row is not checked or has no
        /// value.
        /// </summary>
        public string GetCondition()
        {
            if (!Checked || string.IsNullOrEmpty(Value.Trim()))
            {
                return string.Empty;
            }
            var value = Value.Trim();
            // NULL stays a bare word: it finds the rows without a value.
            if (KeyField.NeedsQuotes && !value.StartsWith("'") && value != "NULL")
            {
                value = "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }
            return string.Format("[{0}] {1} {2}", KeyField.Name, _cbCondition.Text, value);
        }

        private void OnValueChanged()
        {
            if (ValueChanged != null)
            {
                ValueChanged(this, EventArgs.Empty);
            }
        }
    }
}
