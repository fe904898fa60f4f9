/*
 * A read-only drop-down list that draws its own items and, while the list is open, shows the full
 * text of the highlighted item in a tooltip when that text is wider than the item. The constructor
 * switches to owner drawing and hooks DrawItem and DropDownClosed. Both handlers share the one
 * ToolTip, and the second hides it when the list closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;

namespace orui_classic.src.WELVATOR.UGControls;

public class ToolTipComboBox : ComboBox
{
    private readonly ToolTip _toolTip = new ToolTip();

    public ToolTipComboBox()
    {
        base.DropDownStyle = ComboBoxStyle.DropDownList;
        base.DrawMode = DrawMode.OwnerDrawFixed;
        base.DrawItem += ToolTipComboBox_DrawItem;
        base.DropDownClosed += ToolTipComboBox_DropDownClosed;
    }

    private void Log(LogType type, string text)
    {
        Logger.Log(type, string.Format("[{0}]{1}", "ToolTipComboBox", text), writeFile: false);
    }

    private void ToolTipComboBox_DrawItem(object sender, DrawItemEventArgs e)
    {
        try
        {
            // Index is negative when there is no item to draw, and such calls draw nothing.
            if (e.Index >= 0)
            {
                string itemText = GetItemText(base.Items[e.Index]);
                e.DrawBackground();
                StringFormat stringFormat = new StringFormat
                {
                    FormatFlags = StringFormatFlags.NoWrap,
                    Trimming = StringTrimming.None
                };
                using (SolidBrush brush = new SolidBrush(e.ForeColor))
                {
                    e.Graphics.DrawString(itemText, e.Font, brush, e.Bounds, stringFormat);
                }

                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected && base.DroppedDown)
                {
                    // Measuring with an unlimited width gives the whole unwrapped text width,
                    // truncated to whole pixels before it is compared with the item bounds. The
                    // tooltip appears at the item's bottom-right corner.
                    if ((int)e.Graphics.MeasureString(itemText, e.Font, int.MaxValue, stringFormat).Width > e.Bounds.Width)
                    {
                        _toolTip.Show(itemText, this, e.Bounds.Right, e.Bounds.Bottom);
                    }
                    else
                    {
                        _toolTip.Hide(this);
                    }
                }

                e.DrawFocusRectangle();
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "ToolTipComboBox_DrawItem Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    private void ToolTipComboBox_DropDownClosed(object sender, EventArgs e)
    {
        try
        {
            _toolTip.Hide(this);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "ToolTipComboBox_DropDownClosed Error: " + ex.Message + " " + ex.StackTrace);
        }
    }
}
