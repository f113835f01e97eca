using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Error body returned by the API on failure.
    /// </summary>
    [DataContract]
    public class OktaApiError
    {
        /// <summary>
        /// Gets or sets the error code, for example "E0000011".
        /// </summary>
        [DataMember(Name = "errorCode", EmitDefaultValue = false)]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the id of this occurrence of the error.
        /// </summary>
        [DataMember(Name = "errorId", EmitDefaultValue = false)]
        public string Id { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"Code={this.Code}, Id={this.Id}";
        }
    }
}
