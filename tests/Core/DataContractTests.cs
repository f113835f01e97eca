/*
 * Checks that a response written by a serializer declared for BaseDataContract comes back as the
 * same derived response, with its fields intact, rather than as a bare base object.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.IdentityService.DataContracts;
using Xunit;

namespace Security.Tests.Core
{
    public class DataContractTests
    {
        [Fact]
        public void ResponseSerializedAsBaseDataContractKeepsItsType()
        {
            var serializer = new DataContractJsonSerializer(typeof(BaseDataContract));
            var response = new ReportLogonIssueResponse { SessionId = "s1", Reported = true, ResultCode = ResultCode.Success };

            BaseDataContract read;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, response);
                // Rewinding to the start lets ReadObject see what WriteObject just wrote, since
                // writing leaves the position at the end.
                stream.Position = 0;
                read = (BaseDataContract)serializer.ReadObject(stream);
            }

            // IsType passes only for the exact type, not a subclass, and returns the cast object
            // for the field checks.
            var readResponse = Assert.IsType<ReportLogonIssueResponse>(read);
            Assert.Equal("s1", readResponse.SessionId);
            Assert.True(readResponse.Reported);
            Assert.Equal(ResultCode.Success, readResponse.ResultCode);
        }
    }
}
