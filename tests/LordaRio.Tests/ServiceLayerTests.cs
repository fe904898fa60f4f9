using System.Collections.Generic;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using uicommon;
using Xunit;
using IContainer = LordaRio.UI.UserControls.IContainer;

namespace LordaRio.Tests
{
    /// <summary>
    /// The message bus between the controller and the panels, and the language rules of the
    /// product resources.
    /// </summary>
    public class ServiceLayerTests
    {
        /// <summary>
        /// A panel that records what reaches it; it answers questions aimed at its name.
        /// </summary>
        private class Panel : UserControl, IContainer
        {
            private readonly List<string> _log;

            public Panel(string name, List<string> log)
            {
                Name = name;
                _log = log;
            }

            public void Notification(UGCommand command, object obj, string toElement = "")
            {
                if (toElement == "" || toElement == Name)
                {
                    _log.Add(Name + ":" + command);
                }
            }

            public object Query(UGCommand command, object obj, string toElement = "")
            {
                return toElement == "" || toElement == Name ? Name : null;
            }
        }

        [Fact]
        public void BusDeliversInOrderAndHonoursTargetsAndRegistration()
        {
            var log = new List<string>();
            var bus = new BaseController();
            var host = new Panel("host", log);
            var inner = new Panel("inner", log);
            var holder = new UserControl();
            holder.Controls.Add(inner);
            host.Controls.Add(holder);
            var late = new Panel("late", log);

            bus.AddControl(host);
            bus.AddOneControl(late);
            bus.AddOneControl(late);
            bus.Notify(UGCommand.ClearCtrl);
            bus.Notify(UGCommand.ShowCtrl, null, "inner");
            Assert.Equal(new[] { "host:ClearCtrl", "inner:ClearCtrl", "late:ClearCtrl", "inner:ShowCtrl" }, log);

            Assert.Equal("host", bus.Request(UGCommand.GetRootNode));
            Assert.Equal("late", bus.Request(UGCommand.GetRootNode, null, "late"));
            Assert.Null(bus.Request(UGCommand.GetRootNode, null, "nobody"));

            log.Clear();
            bus.RemoveControls(holder);
            bus.Notify(UGCommand.HideCtrl);
            Assert.Equal(new[] { "host:HideCtrl", "late:HideCtrl" }, log);
        }

        [Fact]
        public void LanguageChoosesTheTextsAndFallsBackToEnglish()
        {
            string before = XmlManager.CurrentLanguage;
            try
            {
                Assert.Contains(ProductManager.Languages, l => l.Abbreviation == "de");
                XmlManager.CurrentLanguage = "de";
                Assert.Equal("&Datei", ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/File"));
                Assert.Equal("Cancel", ProductManager.ReadResource("App/Strings/Dialogs/Cancel"));
                XmlManager.CurrentLanguage = "en";
                Assert.Equal("&File", ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/File"));
            }
            finally
            {
                XmlManager.CurrentLanguage = before;
            }
        }
    }
}
