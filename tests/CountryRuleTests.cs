using Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper;
using Xunit;

namespace Ixvevo.Bridge.Server.Services.HttpHelper.Tests
{
    public class CountryRuleTests
    {
        /// <summary>
        /// The lower-case "de" case shows that the halt check ignores case.
        /// </summary>
        [Theory]
        [InlineData("CN", false)]
        [InlineData("de", false)]
        [InlineData("FR", true)]
        public void IsMetricCollectionAllowed_IsFalseOnlyForHaltedCountries(string countryCode, bool expected)
        {
            Assert.Equal(expected, GeoMapping.IsMetricCollectionAllowed(countryCode));
        }

        [Theory]
        [InlineData("IR", true)]
        [InlineData("kp", true)]
        [InlineData("US", false)]
        [InlineData("", false)]
        public void IsEmbargoCountry_IsTrueOnlyForDisallowedCountries(string countryCode, bool expected)
        {
            Assert.Equal(expected, GeoMapping.IsEmbargoCountry(countryCode));
        }
    }
}
