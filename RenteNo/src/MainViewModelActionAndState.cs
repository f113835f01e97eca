using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using RenteNo.Properties;
using System.Runtime.CompilerServices;
namespace RenteNo
{
    /// <summary>
    /// The operation shown to the user; Downgrade and Upgrade come from a detected related bundle.
    /// </summary>
    public enum MainViewModelAction
    {
        None,
        Install,
        Uninstall,
        Upgrade,
        Downgrade
    }
    /// <summary>
    /// Init waits for the user; Done shows the result; RebootPending marks a run resumed after a
    /// restart.
    /// </summary>
    public enum MainViewModelState
    {
        None,
        Init,
        InstallInProgress,
        Done,
        RebootPending,
    }
}
