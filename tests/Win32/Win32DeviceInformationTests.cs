using Okta.Devices.SDK;
using Okta.Devices.SDK.Win32;
using Xunit;

namespace Security.Tests.Win32
{
    public class Win32DeviceInformationTests
    {
        public Win32DeviceInformationTests()
        {
            OktaAuthenticator.Logger = new InMemoryLogger(100);
        }

        /// <summary>
        /// The facts the signal provider and the User-Agent read. OsVersion (ntdll), and
        /// FullDiskEncryption and DiskEncryptionType (the system directory, empty on Mono, and
        /// BitLocker) are Windows-only and left out.
        /// </summary>
        [Fact]
        public void DeviceFactsAnswerFromThisMachine()
        {
            var information = new Win32DeviceInformation();

            // Each read must answer (null where this machine cannot tell) rather than throw.
            var facts = new object[]
            {
                information.DeviceName, information.Manufacturer, information.Model, information.Domain,
                information.SerialNumber, information.Sid, information.HardwareKeyHash, information.ScreenLockType,
                information.RootPrivileges, information.SecureHardwarePresent,
            };

            // The product UUID (or a disk serial) is what enrollment sends as the device's UDID.
            Assert.False(string.IsNullOrEmpty(information.Udid));
            Assert.NotEqual("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", information.Udid);
        }
    }
}
