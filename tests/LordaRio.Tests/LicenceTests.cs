using LordaRio.Protection;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// The licence check that every start passes through: no key and a malformed key are refused.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void EmptyAndMalformedKeysAreRefused()
        {
            string error = "";
            IKey key = new Key();
            key.SaveActivationInfo(ProductManager.InternalProductHandle, false, "", ProductManager.SupportEmail);
            Assert.Equal(KeyErrors.NullLicense, new Key().ProductSerialProcessing(ProductManager.GetDateTime(), ref error, false));

            key.SaveActivationInfo(ProductManager.InternalProductHandle, false, "SOMETHING", ProductManager.SupportEmail);
            var stored = new Key();
            Assert.Equal("SOMETHING", stored.DecryptStringForCurrentMachine(ProductManager.ReadResource("User/Activation/Key")));
            Assert.Equal(KeyErrors.Common, stored.ProductSerialProcessing(ProductManager.GetDateTime(), ref error, false));
            Assert.False(stored.SerialProcessingWas);
        }

        [Fact]
        public void WindowStartWithoutKeyEndsInRefusal()
        {
            string output;
            // The refusal is printed and the licence manager waits for the user instead of the window.
            TestEnvironment.Run("", out output, timeoutSeconds: 20);
            Assert.Contains("no valid license key is registered (NullLicense)", output);
        }
    }
}
