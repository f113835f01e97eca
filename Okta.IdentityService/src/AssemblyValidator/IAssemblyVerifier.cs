namespace Okta.IdentityService.AssemblyValidator
{
    /// <summary>
    /// Helper interface for validating the callers
    /// </summary>
    internal interface IAssemblyVerifier
    {
        /// <summary>
        /// Validate that the caller's file is signed with the expected code signing certificate.
        /// </summary>
        /// <param name="filePath">The full file path of the client calling the API.</param>
        void VerifyAssemblySignature(string filePath);

        /// <summary>
        /// Validate the caller's file path against the Windows process that is permitted to make the call.
        /// </summary>
        /// <param name="filePath">The full file path of the client calling the API.</param>
        void VerifyAssemblyLocation(string filePath);
    }
}
