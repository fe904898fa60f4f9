using LordaRio.UI;
using LordaRio.UI.UserControls;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// The main window as Program.StartWindow builds it, behind the licence check.
    /// </summary>
    public class MainWindowTests
    {
        [Fact]
        public void WindowBuildsWithItsPanesControllerAndEngine()
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                Assert.False(form.IsLicenseInvalid);
                var workspace = (UGWorkspace)form.Controls.Find("workspaceMain", true)[0];
                Assert.NotNull(workspace.TreeControl);
                Assert.NotNull(workspace.GetPublisher().Client);
                Assert.NotEmpty(form.MainMenuStrip.Items);
            }
        }
    }
}
