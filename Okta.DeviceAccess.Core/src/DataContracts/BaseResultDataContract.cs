using System.Runtime.Serialization;

namespace Okta.DeviceAccess.Core.DataContracts
{
    /// <summary>
    /// Base of every response: the result of the request and, when it failed, why.
    /// </summary>
    [DataContract]
    public class BaseResultDataContract : BaseDataContract
    {
        [DataMember]
        public ResultCode ResultCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
