using System.Windows.Forms;

namespace LordaRio.UI.Props
{
    /// <summary>
    /// Base of the rows that a dynamic panel stacks (SQL search fields and tables).
    /// </summary>
    public class ControlToDynamicallyPanel : UserControl
    {
        /// <summary>
        /// Fits the row to the panel width; with scrollbar the panel shows its vertical bar.
        /// </summary>
        public virtual void InitializeFieldWidth(int width, bool scrollbar)
        {
            Width = scrollbar ? width - SystemInformation.VerticalScrollBarWidth : width;
        }

        /// <summary>
        /// Checks or unchecks the row.
        /// </summary>
        public virtual void SetControlCheckState(bool state)
        {
        }
    }
}
