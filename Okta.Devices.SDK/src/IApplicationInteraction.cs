using System;
using System.Threading;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Lets SDK code marshal work onto the host's UI thread, which is needed for anything that
    /// shows a prompt.
    /// </summary>
    public interface IApplicationInteraction
    {
        /// <summary>
        /// Executes internal code on the UI thread.
        /// </summary>
        /// <param name="operation">Operation to invoke on the UI thread.</param>
        /// <param name="cancellationToken">Cancellation token for operation.</param>
        void InvokeOnUIThread(Action operation, CancellationToken cancellationToken);

        /// <summary>
        /// Executes internal code on the UI thread.
        /// </summary>
        /// <param name="operation">Operation to invoke on the UI thread.</param>
        /// <param name="cancellationToken">Cancellation token for operation.</param>
        /// <returns>Task that summarizes the current live invocation.</returns>
        Task InvokeOnUIThread(Func<Task> operation, CancellationToken cancellationToken);
    }
}
