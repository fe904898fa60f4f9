// Stand-in for the separate licence manager (LicenseManager.dll, its licence-server panel): the
// remote licence server cannot be reached here, so a key request always fails.
namespace LordaRio.LicenseManager
{
    /// <summary>
    /// Fetches a licence key from the licence server.
    /// </summary>
    public class PanelsOrlm
    {
        /// <summary>
        /// Takes the owner, key worker and settings; there is nothing to prepare.
        /// </summary>
        public void Init(object owner, object keyWorker, object settings)
        {
        }

        /// <summary>
        /// Always refuses: no licence server answers here.
        /// </summary>
        public bool GetAndCheckKeyFromRmc(string login, string password, ref string errMessage)
        {
            errMessage = "The licence server is not available.";
            return false;
        }
    }
}
