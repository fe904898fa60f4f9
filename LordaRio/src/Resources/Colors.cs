using System.Drawing;
using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Colours of the window: Options/Customization/Colors/&lt;Name&gt; as a colour name or #RRGGBB,
    /// else the system colour.
    /// </summary>
    public static class Colors
    {
        public static Color ButtonBackColor => Read("ButtonBackColor", SystemColors.Control);
        public static Color FontColor => Read("FontColor", SystemColors.ControlText);
        public static Color FormBackColor => Read("FormBackColor", SystemColors.Control);
        public static Color LinkColor => Read("LinkColor", SystemColors.HotTrack);
        public static Color ListBackColor => Read("ListBackColor", SystemColors.Window);
        public static Color MenuBarBackColor => Read("MenuBarBackColor", SystemColors.MenuBar);
        public static Color MenuItemsBackColor => Read("MenuItemsBackColor", SystemColors.Menu);
        public static Color MessagesBackColor => Read("MessagesBackColor", SystemColors.Window);
        public static Color PreviewBackColor => Read("PreviewBackColor", SystemColors.Window);
        public static Color PreviewHeaderBackColor => Read("PreviewHeaderBackColor", SystemColors.Control);
        public static Color SearchControlBackColor => Read("SearchControlBackColor", SystemColors.Control);
        public static Color StatusBarBackColor => Read("StatusBarBackColor", SystemColors.Control);
        public static Color TabBackColor => Read("TabBackColor", SystemColors.Control);
        public static Color TextBoxBackColor => Read("TextBoxBackColor", SystemColors.Window);
        public static Color TextBoxDisabledBackColor => Read("TextBoxDisabledBackColor", SystemColors.Control);
        public static Color ToolbarBackColor => Read("ToolbarBackColor", SystemColors.Control);
        public static Color TreeBackColor => Read("TreeBackColor", SystemColors.Window);

        private static Color Read(string name, Color fallback)
        {
            string value = ProductManager.ReadResourceDefault("Options/Customization/Colors/" + name, "");
            return value.Length == 0 ? fallback : ColorTranslator.FromHtml(value);
        }
    }
}
