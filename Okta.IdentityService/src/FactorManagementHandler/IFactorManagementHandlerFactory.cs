using Okta.DeviceAccess.Core.Types;
using System.Threading.Tasks;

namespace Okta.IdentityService.FactorManagementHandler
{
    /// <summary>
    /// Two ways to get a handler: by factor name, which is asynchronous, or by the already known
    /// OfflineFactorType, which is synchronous.
    /// </summary>
    internal interface IFactorManagementHandlerFactory
    {
        /// <summary>
        /// Factory Method to create a factor management handler.
        /// </summary>
        /// <param name="username">The username the handler will need to reference to/update when creating a factor.</param>
        /// <param name="factorName">The factory name to create the handler for.</param>
        /// <returns>Inheritors of <see cref="IFactorManagementHandler"></see></returns>
        Task<IFactorManagementHandler> CreateFactorManagementHandler(string username, string factorName);

        /// <summary>
        /// Factory Method to create a factor management handler.
        /// </summary>
        /// <param name="username">The username the handler will need to reference to/update when creating a factor.</param>
        /// <param name="factorType">The factory name to create the handler for.</param>
        /// <returns>Inheritors of <see cref="IFactorManagementHandler"></see></returns>
        IFactorManagementHandler CreateFactorManagementHandler(string username, OfflineFactorType factorType);
    }
}
