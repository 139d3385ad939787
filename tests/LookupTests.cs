using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper;
using Ixvevo.Bridge.Server.Services.HttpHelper.HttpWrapperUnmanaged;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Ixvevo.Bridge.Server.Services.HttpHelper.Tests
{
    public class StandInFixture : IDisposable
    {
        public readonly string Countries = Path.GetTempFileName();
        public readonly WebApplication App;

        public StandInFixture()
        {
            // Port 0 lets the system pick a free port, and App.Urls holds the bound address after
            // Start. The countries file is read again on every geo request, so each test can
            // rewrite it.
            App = GeoServices.Program.Build(new string[] { "--urls", "http://127.0.0.1:0", "--countries", Countries });
            App.Start();
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
            File.Delete(Countries);
        }
    }

    /// <summary>
    /// Every test here points the process-wide HttpClient.DefaultProxy at the stand-in.
    /// </summary>
    public class LookupTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture standIn;

        public LookupTests(StandInFixture standIn)
        {
            this.standIn = standIn;
            // xUnit builds a new instance per test, so this resets the proxy that
            // PointProxyAtClosedPort may have changed.
            HttpClient.DefaultProxy = new WebProxy(standIn.App.Urls.First());
        }

        [Fact]
        public async Task LookupCountry_ReturnsFileCountryUpperCased()
        {
            // All requests go through the proxy over loopback, so the echoed address is 127.0.0.1.
            // It maps to "fr", which is returned as "FR".
            File.WriteAllText(standIn.Countries, "10.0.0.1,de\n127.0.0.1,fr\n");
            Assert.Equal("FR", await GeoMapping.LookupCountry());
        }

        [Fact]
        public async Task LookupCountry_IsEmptyForAddressMissingFromFile()
        {
            File.WriteAllText(standIn.Countries, "10.0.0.1,fr\n");
            Assert.Equal("", await GeoMapping.LookupCountry());
        }

        [Fact]
        public async Task LookupCountry_ThrowsWhenServicesCannotBeReached()
        {
            File.WriteAllText(standIn.Countries, "127.0.0.1,fr\n");
            PointProxyAtClosedPort();
            await Assert.ThrowsAsync<HttpRequestException>(() => GeoMapping.LookupCountry());
        }

        [Fact]
        public async Task LookupCountry_ThrowsWhenGeoServiceAnswersAnError()
        {
            // Without the file, the geo request fails with status 500, whose name appears in the
            // message.
            File.Delete(standIn.Countries);
            Exception error = await Assert.ThrowsAsync<Exception>(() => GeoMapping.LookupCountry());
            Assert.Contains("InternalServerError", error.Message);
        }

        [Fact]
        public void CheckMetricsEmbargo_IsFalseWhenServicesCannotBeReached()
        {
            File.WriteAllText(standIn.Countries, "127.0.0.1,fr\n");
            PointProxyAtClosedPort();
            Assert.False(HttpWrapper.Instance.CheckMetricsEmbargo());
        }

        private static void PointProxyAtClosedPort()
        {
            // The port is bound and then released, so nothing listens there and connections are
            // refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        /// <summary>
        /// "fr" passes both rules, "de" fails only the metric-halt rule, and "ir" fails only the
        /// embargo rule.
        /// </summary>
        [Theory]
        [InlineData("fr", true)]
        [InlineData("de", false)]
        [InlineData("ir", false)]
        public void CheckMetricsEmbargo_FollowsBothCountryRules(string countryCode, bool expected)
        {
            File.WriteAllText(standIn.Countries, "127.0.0.1," + countryCode + "\n");
            Assert.Equal(expected, HttpWrapper.Instance.CheckMetricsEmbargo());
        }
    }
}
