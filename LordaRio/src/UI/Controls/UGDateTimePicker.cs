/*
 * A DateTimePicker that can show a blank value. Assigning DateTime.MinValue saves the current
 * format, switches to a one-space custom format and parks Value at MinDate, and a later real date
 * restores the saved format. OnValueChanged treats a Value of MinDate as that blank state. Mouse,
 * focus and key handlers move the control between blank and dated states and raise NullChanged.
 * _isDroppedDown and _preventFocus track the drop-down and skip focus handling while CloseCalendar
 * runs.
 */
using System;
using System.Windows.Forms;
using Microsoft.API;

namespace LordaRio.UI.Controls
{
    internal class UGDateTimePicker : DateTimePicker
    {
        public delegate void NullChangedDelegate(bool isNull);

        private string _oldCustomFormatString;
        private bool _isNull;
        private DateTimePickerFormat _oldFormat = DateTimePickerFormat.Short;
        private const string EmptyFormatString = " ";
        private bool _isDroppedDown;
        private bool _preventFocus;

        public event NullChangedDelegate NullChanged;

        public DateTime DateTimeValue
        {
            get
            {
                if (_isNull)
                {
                    return DateTime.MinValue;
                }
                return Value;
            }
            set
            {
                if (value == DateTime.MinValue)
                {
                    if (!_isNull)
                    {
                        // The format is saved only on the first move into the blank state, so
                        // repeated MinValue assignments keep the real format instead of saving the
                        // one-space format.
                        _oldFormat = Format;
                        _oldCustomFormatString = CustomFormat;
                        _isNull = true;
                    }
                    Format = DateTimePickerFormat.Custom;
                    CustomFormat = EmptyFormatString;

                    // This re-enters the setter once through OnValueChanged. Because _isNull is
                    // already true, the saved format is left untouched.
                    Value = MinDate;
                }
                else
                {
                    if (_isNull)
                    {
                        Format = _oldFormat;
                        CustomFormat = _oldCustomFormatString;
                        _isNull = false;
                    }

                    Value = value;
                }

                if (NullChanged != null)
                {
                    NullChanged(_isNull);
                }
            }
        }

        protected override void OnValueChanged(EventArgs eventargs)
        {
            // A user-picked date differs from MinDate, so it goes through the setter, which
            // restores the saved format if the control was blank.
            DateTimeValue = Value == MinDate ? DateTime.MinValue : Value;
            base.OnValueChanged(eventargs);
        }

        public void Reset()
        {
            Value = DateTime.Now;
        }

        protected override void OnDropDown(EventArgs eventargs)
        {
            _isDroppedDown = true;
            base.OnDropDown(eventargs);
        }

        protected override void OnCloseUp(EventArgs eventargs)
        {
            _isDroppedDown = false;

            // NullChanged is raised here only when no mouse button is held at close-up.
            if (MouseButtons == MouseButtons.None)
            {
                // Make sure _isNull is back to false
                if (_isNull)
                {
                    _isNull = false;
                }

                if (NullChanged != null)
                {
                    NullChanged(_isNull);
                }
            }

            base.OnCloseUp(eventargs);
        }
        
        // This turns out to be a much better experience than turning the up/down arrows into a dropdown button - see TFS 85979
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Don't show the dropdown if it's already droppeddown since we'll get screen flicker
            if (!_isDroppedDown)
            {
                if (Value == MinDate)
                {
                    // A blank picker gets the current time before opening. That change passes
                    // through OnValueChanged, which brings back the real format.
                    Value = DateTime.Now;
                }

                // Alt+Down opens the calendar drop-down.
                SendKeys.Send("%{DOWN}");
            }

            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Delete)
            {
                // Delete blanks the picker after the base key handling has run.
                DateTimeValue = DateTime.MinValue;
            }
            else if (!_isNull)
            {
                CustomFormat = _oldCustomFormatString;
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            if (_preventFocus)
            {
                return;
            }
            if (Value == MinDate)
            {
                Value = DateTime.Now;
            }
            base.OnGotFocus(e);
        }

        public void CloseCalendar()
        {
            _preventFocus = true;
            // _preventFocus is set while the message is sent, so any OnGotFocus raised meanwhile
            // returns early without filling in the current time.
            Win32.SendMessage(Handle, 0x100D, 0, 0);
            _preventFocus = false;
        }
    }
}
