using System.Reflection;
using LordaRio.Protection;
using LordaRio.ServiceClasses;

namespace LordaRio.Tests
{
    /// <summary>
    /// Tests of jobs begin where the licence check leaves off: this sets, in the test's own
    /// process, the state of the key worker that a passed check yields (a cached success, a
    /// Standard licence, and the products the key covers). No key is made.
    /// </summary>
    internal static class TestLicence
    {
        public static void PassedCheck()
        {
            var key = (Key)CommonUtils.GetKeyWorker();
            key.SerialProcessingWas = true;
            typeof(Key).GetField("_nRes", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, KeyErrors.Ok);
            key.LicenseType = (int)LicenseVersion.Standard;
            var days = new int[128];
            foreach (string product in new[] { "esr", "olr", "msr" })
            {
                days[key.ProductStringToCode(product)] = 365;
            }
            typeof(Key).GetProperty("ProductDays").SetValue(key, days);
        }
    }
}
