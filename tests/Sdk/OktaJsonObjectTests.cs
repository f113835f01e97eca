/*
 * Reads an authenticator payload from fixed JSON, writes it back and reads it again, and checks
 * that both reads map the same fields. It also checks that truncated JSON fails with a
 * SerializationException.
 */
using System.Runtime.Serialization;
using System.Text;
using Okta.Devices.SDK.Serialization;
using Xunit;

namespace Security.Tests.Sdk
{
    public class OktaJsonObjectTests
    {
        private const string AuthenticatorJson =
            "{\"id\":\"aut1\",\"key\":\"okta_verify\",\"type\":\"APP\",\"status\":\"ACTIVE\"," +
            "\"settings\":{\"userVerification\":\"REQUIRED\"}," +
            "\"_embedded\":{\"methods\":[{\"id\":\"opf1\",\"type\":\"signed_nonce\",\"settings\":{\"algorithms\":[\"RS256\",\"ES256\"]}}]}," +
            "\"_links\":{\"self\":{\"href\":\"https://org.example.com/api/v1/authenticators/aut1\"}}}";

        [Fact]
        public void AuthenticatorPayloadRoundTrips()
        {
            // Wire strings map to enum members here: "APP" becomes App and "REQUIRED" under
            // settings becomes UvRequired; the embedded methods list becomes AuthenticatorMethods.
            var payload = OktaJsonObject.Deserialize<OktaAuthenticatorPayload>(Encoding.UTF8.GetBytes(AuthenticatorJson));
            var again = OktaJsonObject.Deserialize<OktaAuthenticatorPayload>(payload.Serialize());

            // Running the same asserts on both objects shows that Serialize writes what
            // Deserialize reads.
            foreach (var read in new[] { payload, again })
            {
                Assert.Equal("aut1", read.Id);
                Assert.Equal(AuthenticatorType.App, read.Type);
                Assert.Equal(UvRequirementType.UvRequired, read.AuthenticatorSettings.UvRequirement);
                Assert.Equal(new[] { "RS256", "ES256" }, read.AuthenticatorMethods[0].Settings.Algorithms);
                Assert.True(read.Links.TryGetValue("self", out var self));
                Assert.Equal("https://org.example.com/api/v1/authenticators/aut1", self.Link);
            }
        }

        [Fact]
        public void BadJsonThrowsSerializationException()
        {
            // Throws matches the exact type only, so a derived exception would fail the test; the
            // input ends right after the _links key.
            Assert.Throws<SerializationException>(
                () => OktaJsonObject.Deserialize<OktaAuthenticatorPayload>(Encoding.UTF8.GetBytes("{\"id\":\"aut1\",\"_links\":")));
        }
    }
}
