using LordaRio.UI.Common;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// How resources and user settings are read and written.
    /// </summary>
    public class ProductManagerTests
    {
        [Fact]
        public void ReadsKeysAndFallsBackOnMissingOnes()
        {
            Assert.Equal("esr", ProductManager.InternalProductHandle);
            Assert.Contains("<esr><value>10</value></esr>", ProductManager.ReadResource("Options/ProductCodes"));
            Assert.Equal(ProductManager.NoResource, ProductManager.ReadResource("App/Strings/Nothing/Here"));
            Assert.Equal("fallback", ProductManager.ReadResourceDefault("App/Strings/Nothing/Here", "fallback"));
            Assert.Equal("engine text, not a key", ProductManager.ReadResource("engine text, not a key"));
        }

        [Fact]
        public void UserValuesAreWrittenAndReadBack()
        {
            ProductManager.SetUserResource("ItemsOnPage", "250");
            ProductManager.LoadXmlDocuments();
            Assert.Equal("250", ProductManager.ReadResourceDefault("User/ItemsOnPage", "100"));
            XmlManager.ResourceSet("olr", "Activation/Name", "someone");
            Assert.Equal("someone", ProductManager.ReadResourceDefault("olr", "User/Activation/Name", ""));
            Assert.NotEqual("someone", ProductManager.ReadResourceDefault("User/Activation/Name", ""));
        }
    }
}
