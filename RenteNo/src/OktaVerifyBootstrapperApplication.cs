/*
 * Runs a WiX Burn managed bootstrapper application with a WPF window. Run copies recognised
 * command-line properties into engine string variables, subscribes to engine events, creates the
 * shared view model and starts detection, then blocks on the dispatcher until something shuts it
 * down. Control then flows through engine events: DetectRelatedBundle picks the launch action,
 * DetectComplete fills the view model, PlanComplete calls Apply, and ApplyComplete records the
 * result. Without a full UI, DetectComplete plans at once and ApplyComplete stops the dispatcher.
 * With a full UI, HandleYayClick plans and closes, and HandleNayClick exits. Run finally quits
 * with the view model's InstallResult as the exit code.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using RenteNo.Properties;

[assembly: BootstrapperApplication(typeof(RenteNo.OktaVerifyBootstrapperApplication))]

namespace RenteNo
{
    /// <summary>
    /// An IBootstrapperApplication implementation that hosts our WPF UI.
    /// 
    /// Inherits from the WiX-provided BootstrapperApplication class which is itself an implementation of IBootstrapperApplication.
    /// More information at http://wixtoolset.org/documentation/manual/v3/bootstrapper/managedbootstrapperapplication.html
    /// </summary>
    public class OktaVerifyBootstrapperApplication : BootstrapperApplication
    {
        /// <summary>
        /// This is deferred because BootstrapperEngine is only assigned inside Run, so reading
        /// WixBundleVersion in a plain field initializer would run before the engine exists.
        /// </summary>
        private readonly Lazy<Version> currentVersion = new Lazy<Version>(() => BootstrapperEngine.VersionVariables["WixBundleVersion"]);
        
        /// <summary>
        /// This holds the related bundle's version, or the current version when resumed from
        /// Add/Remove Programs. It stays null when neither applies and is passed as-is to
        /// UpdateVersion.
        /// </summary>
        private Version detectedVersion;
        /// <summary>
        /// This stays None unless DetectRelatedBundle runs, and DetectComplete uses None to take
        /// the action from the command line instead.
        /// </summary>
        private RelatedOperation relatedOperation;
        private LaunchAction launchAction = LaunchAction.Install;
        /// <summary>
        /// The cache, progress and MSI-message handlers answer Result.Cancel while this is set,
        /// which makes the engine abort the apply.
        /// </summary>
        private bool isUserCancelled = false;
        private string messageTitle = string.Empty;
        private string messageText = string.Empty;

        // The dispatcher for the current UI thread.
        public static Dispatcher BootstrapperDispatcher { get; set; }

        // The engine handle for this bootstrapper execution.
        public static Engine BootstrapperEngine { get; set; }

        // A reference to our MainView.
        public static MainView MainView { get; set; }

        /// <summary>
        /// Created in Run before Detect, because every engine handler writes into it.
        /// </summary>
        private MainViewModel mainViewModel;

        // Called when the UX should get running.
        protected override void Run()
        {
            // First parse command line arguments
            this.ParseCommandLineArguments();

            // Grab a reference to the current UI thread's dispatcher.
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            // Exposed statically so the lazy version reader and other classes can reach the
            // engine.
            BootstrapperEngine = Engine;

            // Subscribe to the engine's events.
            this.DetectRelatedBundle += this.OktaVerifyBootstrapperApplication_DetectRelatedBundle;
            this.DetectComplete += this.OktaVerifyBootstrapperApplication_DetectComplete;
            this.ApplyComplete += this.OktaVerifyBootstrapperApplication_ApplyComplete;
            this.PlanComplete += this.OktaVerifyBootstrapperApplication_PlanComplete;
            this.Error += this.OktaVerifyBootstrapperApplication_Error;
            this.Progress += this.OktaVerifyBootstrapperApplication_Progress;
            this.ExecuteProgress += this.OktaVerifyBootstrapperApplication_ExecuteProgress;
            this.ExecuteComplete += this.OktaVerifyBootstrapperApplication_ExecuteComplete;
            this.ExecuteMsiMessage += this.OktaVerifyBootstrapperApplication_ExecuteMsiMessage;

            this.PlanBegin += this.OktaVerifyBootstrapperApplication_PlanBegin;
            this.PlanPackageComplete += this.OktaVerifyBootstrapperApplication_PlanPackageComplete;
            this.ApplyPhaseCount += this.OktaVerifyBootstrapperApplication_ApplyPhaseCount;
            this.CacheAcquireProgress += this.OktaVerifyBootstrapperApplication_CacheAcquireProgress;
            this.CacheComplete += this.OktaVerifyBootstrapperApplication_CacheComplete;
             
            // First and foremost, start detection.
            Engine.Log(LogLevel.Standard, $"Run: command.Resume={Command.Resume}");
            // A run launched from Add/Remove Programs concerns this bundle itself, so its own
            // version counts as the detected one.
            if (Command.Resume == ResumeType.Arp)
            {
                this.detectedVersion = this.currentVersion.Value;
            }

            // NotExecuted becomes the exit code if nothing sets a result before the dispatcher
            // stops.
            this.mainViewModel = new MainViewModel()
            {
                InstallResult = ActionResult.NotExecuted
            };
            // Detection results come back through DetectRelatedBundle and then DetectComplete.
            Engine.Detect();

            // Show the UI, if required
            if (Command.Display == Display.Full)
            {
                // The window receives this instance so that its buttons can call HandleYayClick
                // and HandleNayClick.
                MainView = new MainView(this, this.mainViewModel);
                MainView.Closed += (object sender, EventArgs e) =>
                {
                    // Closing the window stops the dispatcher, which lets Run continue to
                    // Engine.Quit.
                    BootstrapperDispatcher.InvokeShutdown();
                };
                MainView.Show();
            }

            // Run the dispatcher. This will block until the dispatcher is stopped.
            Dispatcher.Run();

            // The ActionResult enum is cast to int and handed to Engine.Quit as the process
            // result.
            Engine.Log(LogLevel.Standard, $">>> Run: quit with install result {this.mainViewModel.InstallResult}");

            // Quit with the desired result.
            Engine.Quit((int)this.mainViewModel.InstallResult);
        }

        private void OktaVerifyBootstrapperApplication_CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Standard, ">>> CacheComplete");
            // This forces the bar to full, since the last acquire event may report less than 100.
            this.mainViewModel.CacheProgress = 100;
        }

        private void OktaVerifyBootstrapperApplication_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            // OverallPercentage runs from 0 to 100 across all packages being cached.
            this.mainViewModel.CacheProgress = e.OverallPercentage;
            if (this.isUserCancelled)
            {
                e.Result = Result.Cancel;
            }
        }

        private void OktaVerifyBootstrapperApplication_ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            Engine.Log(LogLevel.Standard, $">>> ApplyPhaseCount count={e.PhaseCount}");
            // This records how many apply phases the engine reports for this apply.
            mainViewModel.ProgressPhases = e.PhaseCount;
        }

        private void OktaVerifyBootstrapperApplication_PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Standard, $">>> PlanPackageComplete packageId={e.PackageId} state={e.State} status={e.Status}");
        }

        private void OktaVerifyBootstrapperApplication_PlanBegin(object sender, PlanBeginEventArgs e)
        {
            Engine.Log(LogLevel.Standard, $">>> PlanBegin packageCount={e.PackageCount}");
        }

        private void OktaVerifyBootstrapperApplication_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            // Every MSI message is logged, and a pending cancel is returned as the reply.
            Engine.Log(LogLevel.Standard, $">>> ExecuteMsiMessage: mtype={e.MessageType} message={e.Message}");
            if (this.isUserCancelled)
            {
                e.Result = Result.Cancel;
            }
        }

        private void OktaVerifyBootstrapperApplication_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // An error marks failure and moves to Done, but it does not stop the dispatcher, so
            // the window stays open to show ErrorText.
            Engine.Log(LogLevel.Error, "Error: " + e.ErrorMessage);
            mainViewModel.InstallResult = ActionResult.Failure;
            mainViewModel.ErrorText = e.ErrorMessage;
            mainViewModel.State = MainViewModelState.Done;
        }

        private void OktaVerifyBootstrapperApplication_Progress(object sender, ProgressEventArgs e)
        {
            if (this.isUserCancelled)
            {
                e.Result = Result.Cancel;
            }
        }

        private void OktaVerifyBootstrapperApplication_ExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            // x8 pads the status to eight hex digits, so a negative HRESULT prints in its familiar
            // unsigned form.
            Engine.Log(LogLevel.Standard, $">>> ExecuteComplete, status=0x{e.Status:x8}");
            this.mainViewModel.ExecuteProgress = 100;
        }

        private void OktaVerifyBootstrapperApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            if (this.isUserCancelled)
            {
                e.Result = Result.Cancel;
            }
            this.mainViewModel.ExecuteProgress = e.OverallPercentage;
            // When run embedded inside another bundle, progress is also forwarded to the parent
            // engine.
            if (Command.Display == Display.Embedded)
            {
                Engine.SendEmbeddedProgress(e.ProgressPercentage, e.OverallPercentage);
            }
        }

        // Called when we're done planning.
        private void OktaVerifyBootstrapperApplication_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A status that is zero or positive counts as success, following the HRESULT sign
            // convention.
            Engine.Log(LogLevel.Standard, $">>> PlanComplete: status=0x{e.Status:x8}");
            // If planning was successful, instruct the Engine to apply the installation. Otherwise, tell the user that
            // there was a problem.
            if (e.Status >= 0)
            {
                this.mainViewModel.State = MainViewModelState.InstallInProgress;
                // MainView belongs to the dispatcher thread, so its handle is read there. The
                // engine gets IntPtr.Zero when there is no window.
                BootstrapperDispatcher.Invoke((Action)(() =>
                {
                    IntPtr handle = Command.Display == Display.Full ? new WindowInteropHelper(MainView).Handle : IntPtr.Zero;
                    Engine.Apply(handle);
                }));
            }
            else
            {
                this.mainViewModel.InstallResult = ActionResult.Failure;
                // Win32Exception turns the failing status code into a system message text for the
                // UI.
                this.mainViewModel.ErrorText = new Win32Exception(e.Status).Message;
                this.mainViewModel.State = MainViewModelState.Done;
                // No Apply follows, so without a full window Run is unblocked here.
                if (Command.Display != Display.Full)
                {
                    BootstrapperDispatcher.InvokeShutdown();
                }
            }
        }

        private void OktaVerifyBootstrapperApplication_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Standard, $">>> ApplyComplete: result={e.Result}, status=0x{e.Status:x8}, restart={e.Restart}");
            // Any restart kind other than None makes the view model report that a restart is
            // needed.
            this.mainViewModel.InstallRequiresRestart = e.Restart != ApplyRestart.None;
            this.mainViewModel.InstallResult = e.Status >= 0 ? ActionResult.Success : ActionResult.Failure;
            if (e.Status >= 0)
            {
                this.mainViewModel.InstallResult = ActionResult.Success;
            }
            else
            {
                this.mainViewModel.InstallResult = ActionResult.Failure;
                this.mainViewModel.ErrorText = new Win32Exception(e.Status).Message;
            }
            // A silent or embedded run ends right away so Run can quit. A full UI instead shows
            // Done and waits for the Close click.
            if (Command.Display != Display.Full)
            {
                BootstrapperDispatcher.InvokeShutdown();
            } else
            {
                this.mainViewModel.State = MainViewModelState.Done;
            }
        }

        private void OktaVerifyBootstrapperApplication_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Standard, $">>> DetectComplete: command.Action={Command.Action}, launchAction={launchAction}");
            // With no related bundle, the action comes from the command line, for example an
            // uninstall switch.
            if (this.relatedOperation == RelatedOperation.None)
            {
                this.launchAction = Command.Action;
            }
            // The action is only filled here if DetectRelatedBundle left it None. Launch actions
            // other than Install, Uninstall and UpdateReplace leave it None.
            if (this.mainViewModel.Action == MainViewModelAction.None)
            {
                switch (this.launchAction)
                {
                    case LaunchAction.Install:
                        this.mainViewModel.Action = MainViewModelAction.Install;
                        break;
                    case LaunchAction.Uninstall:
                        this.mainViewModel.Action = MainViewModelAction.Uninstall;
                        break;
                    case LaunchAction.UpdateReplace:
                        this.mainViewModel.Action = MainViewModelAction.Upgrade;
                        break;
                }
            }
            // Both versions are pushed to the view model, and the detected one may be null.
            this.mainViewModel.UpdateVersion(this.currentVersion.Value, this.detectedVersion);
            // A resume after a reboot overrides the state. Otherwise only None becomes Init, so
            // the Done set for a downgrade is kept.
            if (Command.Resume == ResumeType.RebootPending)
            {
                this.mainViewModel.State = MainViewModelState.RebootPending;
            } else if (this.mainViewModel.State == MainViewModelState.None)
            {
                this.mainViewModel.State = MainViewModelState.Init;
            }

            // Without a full window no one can click Install, so planning starts immediately with
            // the chosen launch action.
            if (Command.Display != Display.Full)
            {
                Engine.Log(LogLevel.Standard, $">>> DetectComplete: start action {launchAction} in silent mode");
                Engine.Plan(launchAction);
            }
        }

        private void OktaVerifyBootstrapperApplication_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Both values are kept for DetectComplete, and a later related bundle overwrites an
            // earlier one.
            this.detectedVersion = e.Version;
            this.relatedOperation = e.Operation;
            switch (e.Operation)
            {
                case RelatedOperation.Install:
                    launchAction = LaunchAction.Install;
                    this.mainViewModel.Action = MainViewModelAction.Install; 
                    break;
                // A major upgrade still runs the Install action; only the view model shows it as
                // Upgrade.
                case RelatedOperation.MajorUpgrade:
                    launchAction = LaunchAction.Install;
                    this.mainViewModel.Action = MainViewModelAction.Upgrade;
                    break;
                case RelatedOperation.Remove:
                    launchAction = LaunchAction.Uninstall;
                    this.mainViewModel.Action = MainViewModelAction.Uninstall;
                    break;
                // A downgrade gets no runnable action and goes straight to Done, so a full UI
                // offers only Close.
                case RelatedOperation.Downgrade:
                    launchAction = LaunchAction.Unknown;
                    this.mainViewModel.Action = MainViewModelAction.Downgrade;
                    // The downgrade message names the installed version, so it is passed on first.
                    this.mainViewModel.UpdateVersion(this.currentVersion.Value, this.detectedVersion);
                    this.mainViewModel.State = MainViewModelState.Done;
                    break;
                // Other operations clear both the action and the launch action.
                default:
                    this.mainViewModel.Action = MainViewModelAction.None;
                    launchAction = LaunchAction.Unknown;
                    break;
            }
            Engine.Log(LogLevel.Standard, $">>> Related bundle detected, version={e.Version}, operation={e.Operation}, launchAction={launchAction}");
        }

        public void HandleYayClick()
        {
            // The same button means Install in Init and Close in Done. In any other state the
            // click does nothing.
            switch (this.mainViewModel.State) {
                case MainViewModelState.Init:
                    // The user has clicked the Install button, so plan the installation.
                    Engine.Log(LogLevel.Standard, ">>> Install clicked");
                    Engine.Plan(this.launchAction);
                    break;

                case MainViewModelState.Done:
                    // The user has clicked the Close button, so just quit the dispatcher.
                    Engine.Log(LogLevel.Standard, ">>> Finish clicked");
                    BootstrapperDispatcher.InvokeShutdown();
                    break;
            }
        }


        // Function to handle the Exit button click event.
        public void HandleNayClick()
        {
            // Exit is ignored while the install runs, so the dispatcher is not stopped mid-apply.
            if (this.mainViewModel.State != MainViewModelState.InstallInProgress)
            {
                BootstrapperDispatcher.InvokeShutdown();
            }
        }

        private void ParseCommandLineArguments()
        {
            // These are the recognised property prefixes; each must keep its trailing '=' for the
            // name cut below.
            string[] values = new string[]
            {
    "SKU=",   
    "OrgUrl=",
    "ClientId=",
    "ClientSecret=",
    "AutoUpdateDeferredByDays=",
    "DeviceHealthOptions=",
    "EnableZTAPlugin=",
    "EnrollInBetaProgram=",
    "EnrollmentOptions=",
    "LogLevel=",
    "ProxyPacLocation=",
    "ProxyPassword=",
    "ProxyURL=",
    "ProxyUserName=",
    "ReportDiagnostics=",
    "BluetoothEnrollmentBootstrapping="
            };
            // The executable path comes first in this array and is matched like any other
            // argument.
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                foreach (string value in values)
                {
                    // IndexOf equal to 0 means the argument starts with the prefix, ignoring case.
                    // For example, orgurl=abc matches "OrgUrl=".
                    if (arg.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // The engine variable name is the prefix without '=', in the casing
                        // listed, so orgurl=abc sets OrgUrl to abc.
                        string name = value.Substring(0, value.Length - 1);
                        string stringProp = arg.Substring(value.Length);
                        // A bare "SKU=" stores an empty string, and a repeated argument overwrites
                        // the earlier value.
                        this.Engine.StringVariables[name] = stringProp;
                    }
                }
            }
        }
    }
}
