/*
 * Drives an installer window's main view from two inputs, an Action (what operation runs) and a
 * State (where the run has got to). Changing State logs the change, then UpdateMainView rewrites
 * the message title and text for that state and action. UpdateState then raises change
 * notifications for every derived property, so bound controls refresh together. Button text and
 * enablement, panel visibility and the combined progress value are computed on each read rather
 * than stored. InstallResult, InstallRequiresRestart and ErrorText are read only when State moves
 * to Done or RebootPending, so they must be set before that transition.
 */
using System;
using System.Globalization;
using Microsoft.Deployment.WindowsInstaller;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;

namespace RenteNo
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only gates the Yay button for Install and Upgrade; other actions proceed without it.
        /// </summary>
        bool isLicenseAccepted = false;

        /// <summary>
        /// Per-phase progress values; Progress combines them using ProgressPhases.
        /// </summary>
        int cacheProgress = 0;
        int executeProgress = 0;


        /// <summary>
        /// Written without notification by UpdateMainView and SetPartingMessage; the following
        /// UpdateState call raises the change events.
        /// </summary>
        string messageTitle = null;
        string messageText = null;

        MainViewModelState mainViewModelState;
        MainViewModelAction mainViewModelAction;

        /// <summary>
        /// Start as empty strings rather than null because both setters call Equals on the current
        /// field value.
        /// </summary>
        string currentVersion = String.Empty;
        string detectedVersion = String.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public MainViewModelState State
        {
            get { return this.mainViewModelState; }
            set
            {
                // Re-assigning the same state neither logs nor rebuilds the messages.
                if (this.mainViewModelState != value)
                {
                    OktaVerifyBootstrapperApplication.BootstrapperEngine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard,
                        String.Format(CultureInfo.CurrentCulture, ">>> MainViewModel State set to {0}", value));
                    this.mainViewModelState = value;

                    // The field is assigned first because UpdateMainView reads it to pick the
                    // message for the new state.
                    this.UpdateMainView();
                }
            }
        }

        public MainViewModelAction Action
        {
            get { return this.mainViewModelAction; }
            set
            {
                if (this.mainViewModelAction != value)
                {
                    OktaVerifyBootstrapperApplication.BootstrapperEngine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard,
                        String.Format(CultureInfo.CurrentCulture, ">>> MainViewModel Action set to {0}", value));
                    this.mainViewModelAction = value;

                    // Only re-raises notifications; the message fields keep whatever the last
                    // State change wrote until State changes again.
                    this.UpdateState();
                }
            }
        }

        /// <summary>
        /// Divisor for Progress; it must be nonzero before Progress is read, or the getter throws
        /// DivideByZeroException.
        /// </summary>
        public int ProgressPhases { get; set; }

        public int CacheProgress
        {
            get { return this.cacheProgress; }
            set
            {
                if (this.cacheProgress != value)
                {
                    this.cacheProgress = value;
                    // Raises "Progress" rather than its own name, because the view follows the
                    // combined value.
                    this.NotifyPropertyChanged("Progress");
                }
            }
        }

        public int ExecuteProgress
        {
            get { return this.executeProgress; }
            set
            {
                if (this.executeProgress != value)
                {
                    this.executeProgress = value;
                    this.NotifyPropertyChanged("Progress");
                }
            }
        }

        public int Progress
        {
            // Integer average of the phases; for example, cache 100, execute 51 and two phases
            // gives 151 / 2 = 75, truncated.
            get { return (this.cacheProgress + this.executeProgress) / this.ProgressPhases; }
            // The setter discards the value, so Progress is always computed from the two phase
            // fields.
            private set { }
        }

        public Visibility LicensePanelVisibility
        {
            get
            {
                // Shown only in Init for actions other than Uninstall; MessagePanelVisibility
                // below uses the exact opposite test, so one panel is visible at a time.
                if (this.State != MainViewModelState.Init || this.Action == MainViewModelAction.Uninstall)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public Visibility MessagePanelVisibility
        {
            get
            {
                if (this.State == MainViewModelState.Init && this.Action != MainViewModelAction.Uninstall)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public string MessageTitle { get { return this.messageTitle; } }

        public string MessageText { get { return this.messageText; } }

        public ActionResult InstallResult { get; set; }

        public bool InstallRequiresRestart { get; set; }

        public string ErrorText { get; set; }

        public bool IsLicenseAccepted
        {
            get { return this.isLicenseAccepted; }
            set
            {
                if (this.isLicenseAccepted != value)
                {
                    this.isLicenseAccepted = value;
                    // YayEnabled reads this flag, so its binding must refresh when the flag
                    // changes.
                    this.NotifyPropertyChanged("YayEnabled");
                }
            }
        }

        public bool YayEnabled
        {
            get
            {
                // Disabled during a run regardless of action or license state.
                if (this.mainViewModelState == MainViewModelState.InstallInProgress)
                {
                    return false;
                }

                // Install and Upgrade need the license accepted; any other action, such as
                // Uninstall or Downgrade, enables the button without it.
                return this.isLicenseAccepted ||
                    (this.Action != MainViewModelAction.Install &&
                     this.Action != MainViewModelAction.Upgrade);
            }
        }

        public bool NayEnabled
        {
            get
            {
                // Enabled in every state except Done, including RebootPending.
                return this.mainViewModelState != MainViewModelState.Done;
            }
        }

        public string YayText
        {
            get
            {
                // "Finish" is the fallback, used when Done or when the action has no case below,
                // such as Downgrade.
                string yayText = Properties.Resources.YayButtonTextFinish;

                if (this.mainViewModelState != MainViewModelState.Done)
                {
                    switch (this.mainViewModelAction)
                    {
                        case MainViewModelAction.Install:
                            yayText = Properties.Resources.YayButtonTextInstall;
                            break;
                        case MainViewModelAction.Uninstall:
                            yayText = Properties.Resources.YayButtonTextUninstall;
                            break;
                        case MainViewModelAction.Upgrade:
                            yayText = Properties.Resources.YayButtonTextUpgrade;
                            break;
                    }
                }

                return yayText;
            }
        }

        public string NayText
        {
            get
            {
                string nayText = Properties.Resources.NayButtonTextClose;

                // Reads "Cancel" only while a run is in progress; otherwise it reads "Close".
                if (this.mainViewModelState == MainViewModelState.InstallInProgress)
                {
                    nayText = Properties.Resources.NayButtonTextCancel;
                }

                return nayText;
            }
        }

        /// <summary>
        /// Notifies immediately, but a later State change can overwrite both fields through
        /// UpdateMainView.
        /// </summary>
        public void SetMessage(string title, string text)
        {
            this.messageTitle = title;
            this.messageText = text;
            this.NotifyPropertyChanged("MessageTitle");
            this.NotifyPropertyChanged("MessageText");

        }

        public string CurrentVersion
        {
            get
            {
                return currentVersion;
            }
            set
            {
                // The comparison ignores case, so a value differing only in case is not stored and
                // raises no notification.
                if (!currentVersion.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    currentVersion = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string DetectedVersion
        {
            get
            {
                // Returns the formatted label, not the raw version; SetPartingMessage uses the raw
                // field for the downgrade text.
                return string.IsNullOrEmpty(detectedVersion) ? string.Empty :
                    String.Format(CultureInfo.CurrentCulture, Properties.Resources.DetectedVersionLabel, detectedVersion);
            }
            set
            {
                if (!detectedVersion.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    detectedVersion = value;
                    NotifyPropertyChanged();
                    // The visibility is derived from the same field, so its binding must refresh
                    // as well.
                    NotifyPropertyChanged("DetectedVersionVisibility");
                }
            }
        }

        public Visibility DetectedVersionVisibility
        {
            get
            {
                // Hidden rather than Collapsed keeps the label's layout space when no version was
                // detected.
                return string.IsNullOrEmpty(detectedVersion) ?
                    System.Windows.Visibility.Hidden :
                    System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// Builds the final message: a generic restart notice for RebootPending, a downgrade notice
        /// naming the raw detected version, or an operation title joined with a complete or failed
        /// suffix.
        /// </summary>
        private void SetPartingMessage(ActionResult result)
        {
            if (this.mainViewModelState == MainViewModelState.RebootPending)
            {
                this.messageTitle = Properties.Resources.MessageTitleRestartPending;
                this.messageText = Properties.Resources.MessageTextRestartPending;
            }
            else if (this.mainViewModelState == MainViewModelState.Done)
            {
                if (this.mainViewModelAction == MainViewModelAction.Downgrade)
                {
                    this.messageTitle = Properties.Resources.MessageTitleDowngrade;
                    this.messageText = String.Format(CultureInfo.CurrentCulture, Properties.Resources.MessageTextDowngrade, this.detectedVersion);
                }
                else
                {
                    string resultSuffix = (result == ActionResult.Success) ?
                        Properties.Resources.ActionResultSuffixComplete :
                        Properties.Resources.ActionResultSuffixFailed;

                    // Stays empty for actions without a case, such as Default; the text then falls
                    // back to ErrorText and the title keeps its previous value.
                    string operationSuffix = String.Empty;

                    switch (this.mainViewModelAction)
                    {
                        case MainViewModelAction.Install:
                            this.messageTitle = Properties.Resources.OperationInstall + " " + resultSuffix;
                            operationSuffix = Properties.Resources.OperationSuffixInstalled;
                            break;
                        case MainViewModelAction.Uninstall:
                            this.messageTitle = Properties.Resources.OperationUninstall + " " + resultSuffix;
                            operationSuffix = Properties.Resources.OperationSuffixUninstalled;
                            break;
                        case MainViewModelAction.Upgrade:
                            this.messageTitle = Properties.Resources.OperationUpgrade + " " + resultSuffix;
                            operationSuffix = Properties.Resources.OperationSuffixUpgraded;
                            break;
                    }

                    // For example, a successful Install gives the success sentence plus the
                    // "installed" suffix, while any failure shows ErrorText instead.
                    if (result == ActionResult.Success && !String.IsNullOrEmpty(operationSuffix))
                    {
                        this.messageText = Properties.Resources.MessageTextOperationSuccess + " " + operationSuffix;
                    }
                    else
                    {
                        this.messageText = this.ErrorText;
                    }

                    if (this.InstallRequiresRestart)
                    {
                        // Appended with no separator, so the resource string supplies its own
                        // spacing.
                        this.messageText = this.messageText + Properties.Resources.MessageTextSuffixRestartRequired;
                    }

                }
            }
        }

        private void UpdateState()
        {
            // Raised for every derived property, because any of them may depend on State or
            // Action.
            this.NotifyPropertyChanged("LicensePanelVisibility");
            this.NotifyPropertyChanged("MessagePanelVisibility");
            this.NotifyPropertyChanged("YayEnabled");
            this.NotifyPropertyChanged("NayEnabled");
            this.NotifyPropertyChanged("YayText");
            this.NotifyPropertyChanged("NayText");
            this.NotifyPropertyChanged("MessageTitle");
            this.NotifyPropertyChanged("MessageText");
        }
        private void UpdateMainView()
        {
            // Init sets messages only for Uninstall; other actions leave the previous message
            // fields untouched.
            switch (this.mainViewModelState)
            {
                case MainViewModelState.Init:
                    if (this.Action == MainViewModelAction.Uninstall)
                    {
                        this.messageTitle = Properties.Resources.MessageTitleUninstall;
                        this.messageText = Properties.Resources.MessageTextUninstallPrompt;
                    }
                    break;
                case MainViewModelState.InstallInProgress:
                    switch (this.mainViewModelAction)
                    {
                        case MainViewModelAction.Install:
                            this.messageTitle = String.Empty;
                            this.messageText = Properties.Resources.MessageTextInstalling;
                            break;
                        case MainViewModelAction.Uninstall:
                            this.messageTitle = String.Empty;
                            this.messageText = Properties.Resources.MessageTextUninstalling;
                            break;
                        case MainViewModelAction.Upgrade:
                            this.messageTitle = String.Empty;
                            this.messageText = Properties.Resources.MessageTextUpgrading;
                            break;
                    }
                    break;
                case MainViewModelState.Done:
                case MainViewModelState.RebootPending:
                    // InstallResult is read at the moment of the transition, so it must already
                    // hold the run's outcome.
                    this.SetPartingMessage(this.InstallResult);
                    break;
            }

            this.UpdateState();
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers the event is null, so nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Pushes both versions through their setters so change notifications fire; a null detected
        /// version becomes empty, which hides the detected-version label.
        /// </summary>
        public void UpdateVersion(Version currentVersion, Version detectedVersion)
        {
            CurrentVersion = currentVersion.ToString();
            DetectedVersion = detectedVersion == null ? String.Empty : detectedVersion.ToString();
        }
    }
}
