using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A menu item of the recent-connections menus (the menus and their "clear" items). Its own
    /// type tells those items apart from the saved connections listed beside them.
    /// </summary>
    public class ToolStripMenuItemEx : ToolStripMenuItem
    {
    }
}
