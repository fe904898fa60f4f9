// Stand-in for the separate licence manager (LicenseManager.dll, its activation portal): the
// same plain key form as WizardMainForm, opened as an activation request, which is refused.
using LordaRio.ServiceClasses;

namespace LordaRio.LicenseManager
{
    /// <summary>
    /// The activation portal window; activation is always refused.
    /// </summary>
    public class WizardActivationPortal : WizardMainForm
    {
        public WizardActivationPortal()
            : base(MainMode.Activate)
        {
        }
    }
}
