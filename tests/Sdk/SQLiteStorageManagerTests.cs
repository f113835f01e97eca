/*
 * Checks that SQLiteStorageManager round-trips a DeviceEnrollment and an OrganizationInformation
 * stored under their ids, that a second put under the same key replaces the first, and that a
 * missing key reads as false and null instead of throwing. Each test gets its own database in a
 * fresh temporary folder, removed in Dispose. The static OktaAuthenticator.Logger is replaced by a
 * logger that drops every message before the store is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Serialization;
using Xunit;

namespace Security.Tests.Sdk
{
    public class SQLiteStorageManagerTests : IDisposable
    {
        /// <summary>
        /// GetRandomFileName gives a new name per test instance, so each test opens an empty
        /// database.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SQLiteStorageManager store;

        public SQLiteStorageManagerTests()
        {
            Directory.CreateDirectory(this.directory);
            // Set before the store is constructed; the property is static, so this replaces
            // whatever logger another test left there.
            OktaAuthenticator.Logger = new NullLogger();
            this.store = new SQLiteStorageManager(this.directory, "store");
        }

        [Fact]
        public async Task EnrollmentAndOrganizationComeBackEqual()
        {
            var enrollment = new DeviceEnrollment("aen1", "aut1", "00u1", "00o1", "https://org.example.com/", "guo1",
                "https://org.example.com/a", "https://org.example.com/d", "https://org.example.com/e", new[] { "opf1", "opf2", "opf3" });
            var organization = new OrganizationInformation
            {
                Id = "00o1",
                Name = "Example",
                InternalUrl = "https://org.example.com",
                OrgKeys = new List<RsaKey>
                {
                    new RsaKey { KeyId = "k1", Algorithm = "RS256", KeyUsage = "sig", Modulus = "n1", Exponent = "AQAB" },
                    new RsaKey { KeyId = "k2", Algorithm = "RS256", KeyUsage = "sig", Modulus = "n2", Exponent = "AQAB" },
                },
            };

            await this.store.PutDataAsync(enrollment.AuthenticatorEnrollmentId, enrollment);
            await this.store.PutDataAsync(organization.Id, organization);
            // Changing the list and putting again under the same key, followed by GetAllAsync
            // returning a single record with opf1 and opf3, shows the second put replaced the
            // record rather than adding one.
            enrollment.MethodEnrollmentIds.Remove("opf2");
            await this.store.PutDataAsync(enrollment.AuthenticatorEnrollmentId, enrollment);

            var readEnrollment = (await this.store.GetAllAsync<DeviceEnrollment>()).Single();
            // Assert.Equal on sequences compares element by element, so the order opf1, opf3 is
            // checked too.
            Assert.Equal(new[] { "opf1", "opf3" }, readEnrollment.MethodEnrollmentIds);
            Assert.Equal("00o1", readEnrollment.OrganizationId);
            Assert.Equal("https://org.example.com/e", readEnrollment.EnrollmentLink);

            var readOrganization = await this.store.GetDataAsync<OrganizationInformation>("00o1");
            Assert.Equal("https://org.example.com", readOrganization.InternalUrl);
            Assert.Equal(new[] { "k1", "k2" }, readOrganization.OrgKeys.Select(k => k.KeyId));
            Assert.Equal(new[] { "n1", "n2" }, readOrganization.OrgKeys.Select(k => k.Modulus));
            // Type is not set when building the keys yet reads back as RSA.
            Assert.All(readOrganization.OrgKeys, k => Assert.Equal("RSA", k.Type));
            // DeviceKey is never set, and it reads back as null.
            Assert.Null(readOrganization.DeviceKey);
        }

        [Fact]
        public async Task MissingKeyReadsAsAbsent()
        {
            // Stores aen1 so the lookups below run against a non-empty store and hit only an
            // absent key.
            await this.store.PutDataAsync("aen1", new DeviceEnrollment("aen1", "aut1", "00u1", "00o1", null, null, null, null, null, "opf1"));

            Assert.False(await this.store.HasDataAsync<DeviceEnrollment>("aen2"));
            Assert.Null(await this.store.TryGetDataAsync<DeviceEnrollment>("aen2"));
        }

        public void Dispose()
        {
            // The store is disposed before the directory is deleted, since its database file lies
            // inside.
            this.store.Dispose();
            Directory.Delete(this.directory, true);
        }

        /// <summary>
        /// Discards every message, so the store's logging has no output and no effect on the
        /// assertions.
        /// </summary>
        private sealed class NullLogger : ILogger
        {
            public void WriteInfo(string component, string message)
            {
            }

            public void WriteWarning(string component, string message)
            {
            }

            public void WriteError(string component, string message)
            {
            }

            public void WriteDebug(string component, string message)
            {
            }
        }
    }
}
