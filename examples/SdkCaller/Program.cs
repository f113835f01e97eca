using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Serialization;

namespace SdkCaller
{
    /// <summary>
    /// Does the part of the SDK's caller, a desktop authenticator application: starts the SDK, enrolls
    /// this device with the org for a user, lists the enrollments, asks the org's policy, gets a
    /// bootstrapping payload, answers a device challenge through the loopback binding and one through
    /// the custom URI scheme binding, and removes the enrollment, printing what each call returns.
    /// The org's own pages (the user's enrollment token, the sign-in page's device challenge) are
    /// OrgServer's endpoints of its own.
    /// Usage: mono SdkCaller.exe http://127.0.0.1:port [login]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The application's OAuth client id at the org (OrgServer's sdk_client_id).
        /// </summary>
        private const string ClientId = "0oadesktopverify";

        private static readonly HttpClient Http = new HttpClient();

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out _))
            {
                Console.Error.WriteLine("Usage: mono SdkCaller.exe http://127.0.0.1:<port> [login]");
                return 2;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SdkCaller");
            OktaAuthenticator.Initialize(new SdkCallerProvider(folder, ClientId, new ApplicationEventHandler()));
            try
            {
                Run(args[0].TrimEnd('/'), args.Length > 1 ? args[1] : "alice").GetAwaiter().GetResult();
                return 0;
            }
            finally
            {
                OktaAuthenticator.Close();
            }
        }

        private static async Task Run(string orgUrl, string login)
        {
            using (var accounts = new AuthenticatorAccountManager())
            using (var bindings = new AuthenticatorBindingManager())
            {
                var otdt = (await PostOrg<EnrollmentToken>($"{orgUrl}/enroll/otdt?login={Uri.EscapeDataString(login)}")).Otdt;
                var enrollment = await accounts.EnrollAuthenticator(new OktaOTDT(otdt), orgUrl, new DeviceSignals());
                Console.WriteLine($"EnrollAuthenticator: enrollment {enrollment.AuthenticatorEnrollmentId}, user {enrollment.UserId}, device {enrollment.DeviceId}, org {enrollment.OrganizationId}");

                var enrollments = await accounts.GetEnrollments();
                Console.WriteLine($"GetEnrollments: {enrollments.Count} ({string.Join(", ", enrollments.Select(e => e.AuthenticatorEnrollmentId))})");
                Console.WriteLine($"IsEnrolled({enrollment.OrganizationId}): {await accounts.IsEnrolled(enrollment.OrganizationId)}");
                Console.WriteLine($"GetUvRequirement: {await accounts.GetUvRequirement(enrollment.AuthenticatorEnrollmentId)}");
                Console.WriteLine($"IsFastPassEnabledForOrg: {await accounts.IsFastPassEnabledForOrg(enrollment.AuthenticatorEnrollmentId)}");

                var bootstrapping = await accounts.GetEnrollmentBootstrappingPayload(enrollment.AuthenticatorEnrollmentId);
                Console.WriteLine($"GetEnrollmentBootstrappingPayload: authenticator {bootstrapping.AuthenticatorID}, transaction handle {bootstrapping.TransactionHandle}");

                var loopback = new LoopbackAuthenticatorBinding(OktaAuthenticator.GetService<IPlatformOSProfileAbstraction>());
                Console.WriteLine($"AddBinding(loopback): {bindings.AddBinding(loopback)}, listening on {loopback.ListenerPrefix}");
                var challenge = await PostOrg<DeviceChallengePostBody>($"{orgUrl}/device-challenge/mint?login={Uri.EscapeDataString(login)}");
                using (var request = new HttpRequestMessage(HttpMethod.Post, loopback.ListenerPrefix + "challenge"))
                {
                    // A browser on the org's sign-in page posts the challenge with the page's origin.
                    request.Headers.Add("Origin", orgUrl);
                    request.Content = new StringContent(challenge.SerializeToString(), Encoding.UTF8, "application/json");
                    using (var response = await Http.SendAsync(request))
                    {
                        Console.WriteLine($"Loopback /challenge: {(int)response.StatusCode} {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                    }
                }

                var customUri = new UniversalCustomUriSchemeBinding(new Uri("sdkcaller:"));
                Console.WriteLine($"AddBinding(custom URI scheme {customUri.Scheme}): {bindings.AddBinding(customUri)}");
                challenge = await PostOrg<DeviceChallengePostBody>($"{orgUrl}/device-challenge/mint?login={Uri.EscapeDataString(login)}");
                await customUri.ProcessRequest(new Uri($"sdkcaller:/deviceChallenge?challengeRequest={Uri.EscapeDataString(challenge.ChallengeRequest)}"));
                Console.WriteLine("UniversalCustomUriSchemeBinding.ProcessRequest: done");

                Console.WriteLine($"RemoveAuthenticator: {await accounts.RemoveAuthenticator(enrollment.AuthenticatorEnrollmentId)}");
                Console.WriteLine($"GetEnrollments: {(await accounts.GetEnrollments()).Count}");
            }
        }

        /// <summary>
        /// Posts to one of the org's own pages and reads its JSON answer.
        /// </summary>
        private static async Task<T> PostOrg<T>(string url)
        {
            using (var response = await Http.PostAsync(url, new StringContent(string.Empty)))
            {
                var body = await response.Content.ReadAsByteArrayAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"{url}: {(int)response.StatusCode} {Encoding.UTF8.GetString(body)}");
                }

                return OktaJsonObject.Deserialize<T>(body);
            }
        }

        [DataContract]
        private class EnrollmentToken
        {
            [DataMember(Name = "otdt")]
            public string Otdt { get; set; }
        }
    }
}
