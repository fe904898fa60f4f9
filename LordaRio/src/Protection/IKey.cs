using System;
using LordaRio.ServiceClasses;

namespace LordaRio.Protection
{
    /// <summary>
    /// The licence-key worker as the program uses it; Key implements it.
    /// </summary>
    public interface IKey
    {
        int LicenseType { get; }
        int[] ProductDays { get; }
        KeyErrors ProductSerialProcessing(DateTime dt, ref string error, bool showNotify);
        void CheckProductExpire(string product, int[] allProducts, bool showMessageBox);
        int ProductStringToCode();
        int ProductStringToCode(string sCode);
        bool SaveActivationInfo(string product, bool bErase, string key, string response, string user = "", string company = "", string password = "");
        string GetLicenseString(LicenseVersion license);
        string DecryptStringForCurrentMachine(string input);
        int GetKeyValidityDays(string product, string key, DateTime currentTime);
    }
}
