using System.Linq;
using System.Reflection;
using EasySetup.Localization;
using Xunit;

namespace EasySetup.Localization.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// The designer's public static string properties, one per resource key.
        /// </summary>
        private static readonly PropertyInfo[] Keys = typeof(Resource)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .ToArray();

        [Fact]
        public void EveryKeyOfTheDesignerHasItsText()
        {
            // Fixed key count, so adding or removing a key means updating this number.
            Assert.Equal(178, Keys.Length);
            // A key whose text is null or empty counts as missing.
            var missing = Keys.Where(p => string.IsNullOrEmpty((string)p.GetValue(null))).Select(p => p.Name);
            Assert.Empty(missing);
        }

        [Fact]
        public void TextsThatEasySetupComparesByValueMatchItsLiterals()
        {
            // WifiSettingService switches on these authentication texts and tests the encryption text against "auto".
            Assert.Equal(new[] { "WPA2-PSK", "WPA2/WPA-PSK", "WPA3-SAE", "WPA3-SAE/WPA2-PSK" },
                new[] { Resource.WPA2_PSK, Resource.WPA2_WPA_PSK, Resource.WPA3_SAE, Resource.WPA3_SAE_WPA2_PSK });
            // Compared in lower case, so only the letters of AUTO matter.
            Assert.Equal("auto", Resource.AUTO.ToLower());
            Assert.Equal("Open", Resource.OPEN);
            Assert.Equal("LeftToRight", Resource.FLOW_DIRECTION);
            // LicenseAgreementViewModel keys its language dictionary by these names, so they must differ.
            var languages = Keys.Where(p => p.Name.StartsWith("LANG_")).Select(p => (string)p.GetValue(null)).ToList();
            // 28 language names with none repeated.
            Assert.Equal(28, languages.Distinct().Count());
        }
    }
}
