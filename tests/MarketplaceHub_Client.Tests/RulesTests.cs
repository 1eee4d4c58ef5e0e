using System;
using System.IO;
using Xunit;

namespace MarketplaceHubClient.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CompareVersionStringsRanksLegacyZeroVersionsAboveSixOne()
        {
            Assert.True((int)TestHub.Call("CompareVersionStrings", "0.1.6a", "6.1.9") > 0);
            Assert.True((int)TestHub.Call("CompareVersionStrings", "0.1.7", "0.1.6a") > 0);
            Assert.True((int)TestHub.Call("CompareVersionStrings", "6.1.0", "6.2.100") < 0);
            Assert.Equal(0, (int)TestHub.Call("CompareVersionStrings", "v1.2.3-beta", "1.2.3"));
        }

        [Fact]
        public void GetInstalledPayloadVersionTakesTheNewestMarker()
        {
            string dir = TestHub.NewDir();
            Assert.Equal("0.1.6a", TestHub.Call("GetInstalledPayloadVersion", dir));
            File.WriteAllText(Path.Combine(dir, ".payload_version"), "0.1.5-abc\n");
            Assert.Equal("0.1.5", TestHub.Call("GetInstalledPayloadVersion", dir));
            File.WriteAllText(Path.Combine(dir, ".ota_applied.json"), "{\"version\": \"0.2.0\"}");
            Assert.Equal("0.2.0", TestHub.Call("GetInstalledPayloadVersion", dir));
        }

        [Fact]
        public void VerifyOtaPayloadRefusesAWrongOrMissingDigest()
        {
            byte[] payload = { 1, 2, 3 };
            Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", TestHub.Call("VerifyOtaPayload", payload, "039058C6F2C0CB492C533B0A4D14EF77CC0F78ABCCCED5287D84A1A2011CFB81"));
            Assert.Throws<InvalidDataException>(() => TestHub.Call("VerifyOtaPayload", payload, new string('0', 64)));
            Assert.Throws<InvalidDataException>(() => TestHub.Call("VerifyOtaPayload", payload, "not-a-digest"));
        }

        [Fact]
        public void ParseArgumentsSplitsLauncherFlagsFromForwardedOnes()
        {
            object[] args = { new[] { "--install-dir", "/tmp/hub", "--browser", "--sync-prices", "two words" }, null, null, null, null, null, null, null, null };
            TestHub.Call("ParseArguments", args);
            Assert.Equal("/tmp/hub", args[1]);
            Assert.Equal(new object[] { false, false, true, false, false, true }, new[] { args[2], args[3], args[4], args[5], args[6], args[7] });
            Assert.Equal("--sync-prices \"two words\"", args[8]);

            args = new object[] { new[] { "--install-dir=/opt/hub", "--client-build-info" }, null, null, null, null, null, null, null, null };
            TestHub.Call("ParseArguments", args);
            Assert.Equal("/opt/hub", args[1]);
            Assert.Equal(true, args[3]);
            Assert.Equal(true, args[7]);
        }

        [Fact]
        public void ReadGatewayEndpointIgnoresABadPortAndTheWildcardHost()
        {
            string dir = TestHub.NewDir();
            File.WriteAllText(Path.Combine(dir, ".env"), "GATEWAY_HOST=0.0.0.0\nGATEWAY_PORT=80\n");
            object[] args = { dir, null, null };
            TestHub.Call("ReadGatewayEndpoint", args);
            Assert.Equal("127.0.0.1", args[1]);
            Assert.Equal(8080, args[2]);

            File.WriteAllText(Path.Combine(dir, ".env"), "# hub\nGATEWAY_HOST=\"127.0.0.2\"\ngateway_port = 18123\n");
            TestHub.Call("ReadGatewayEndpoint", args);
            Assert.Equal("127.0.0.2", args[1]);
            Assert.Equal(18123, args[2]);
        }
    }
}
