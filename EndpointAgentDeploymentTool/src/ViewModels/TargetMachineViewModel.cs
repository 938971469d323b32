/*
 * Wraps one target machine for the deployment UI. It holds the flags RemoteTaskViewModel drives
 * during a job (queued, installing, uninstalling, complete, canceled, failed) and the status and
 * detail messages written to it. Several setters keep these flags consistent: completing clears
 * the running and queued flags, and a completed target refuses to be canceled. Change events from
 * the underlying machine are forwarded under Machine-prefixed names. The detail text can be
 * written to a log file on demand, and Clone produces the copy RemoteTaskViewModel uses to
 * snapshot state before a cancel.
 */
using DrameRex.Business;
using DrameRex.Domain;
using DrameRex.Domain.Enums;
using System;
using Common.Logging;
using System.IO;
using System.Security.Permissions;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class TargetMachineViewModel : NotifyPropertyChangedBase, ICloneable
    {
        #region Private Instance Variables

        private static ILog Logger = LogManager.GetLogger("TargetMachineViewModel");
        private bool isSelected = false;
        private bool isQueued = false;
        private bool isInstalling = false;
        private bool isComplete = false;
        private bool isUninstalling = false;
        private bool isFailure = false;
        private string deploymentMessage = null;
        private string extendedMessage = null;
        private ITargetMachine machine = null;
        private bool isCancelled = false;
        private ActionCommand viewLog;
        private DeploymentStatusConverter statusConverter;
        private readonly IMessageBox messageBox;
        private RemoteJobType remoteJobType;

        #endregion Private Instance Variables

        #region Ctr

        public TargetMachineViewModel(IMessageBox messageBox)
        {
            // The view-log command is built here, so every instance can open its own log.
            this.ViewLog = new ActionCommand() { Action = OpenLog };
            this.statusConverter = new DeploymentStatusConverter();
            this.messageBox = messageBox;
        }

        #endregion Ctr

        #region View Model Meta Info

        public string CurrentAction
        {
            get
            {
                // Announced only through the RemoteJobType setter.
                return this.RemoteJobType.ToString();
            }
        }

        public RemoteJobType RemoteJobType
        {
            get { return remoteJobType; }
            set
            {
                // Only a real change notifies, and the name raised is CurrentAction. RemoteJobType
                // itself is never announced.
                if (value != this.remoteJobType)
                {
                    this.remoteJobType = value;
                    FirePropertyChanged("CurrentAction");
                }
            }
        }

        public string DeployingAs
        {
            get
            {
                // Shows the account used for the remote work. It is N/A without a machine. With no
                // credentials or a blank user name it is the current process's domain and user,
                // otherwise the stored credentials. A blank domain drops the prefix, so CORP and
                // admin give CORP\admin, while an empty domain gives just admin.
                string domain = null;
                string username = null;

                if (machine == null)
                {
                    username = "N/A";

                }
                else if (machine.RemoteAdminCredentials == null || string.IsNullOrWhiteSpace(machine.RemoteAdminCredentials.UserName))
                {
                    domain = Environment.UserDomainName;
                    username = Environment.UserName;
                }
                else
                {
                    domain = machine.RemoteAdminCredentials.Domain;
                    username = machine.RemoteAdminCredentials.UserName;
                }
                return (String.IsNullOrWhiteSpace(domain) ? String.Empty : domain + "\\") + username;
            }
        }

        private void OpenLog()
        {
            try
            {
                // Writes ExtendedMessage to a file named after the host name, or after the IP when
                // the host name is null, in the shared log directory. It then opens the file with
                // the shell's default handler. File.Create overwrites any earlier file with the
                // same name.
                if (!string.IsNullOrWhiteSpace(this.ExtendedMessage))
                {
                    string machineName = this.machine.HostName ?? this.machine.IPAddress;
                    // Characters that file names cannot contain become underscores, e.g. srv:01
                    // gives srv_01.log on Windows.
                    foreach (var inValidChar in Path.GetInvalidFileNameChars()) 
                    { 
                        machineName = machineName.Replace(inValidChar, '_'); 
                    }
                    string logName = machineName + ".log";
                    string fullFilePath = Path.Combine(DrameRex.Business.Common.LogDirectory, logName);
                    using (StreamWriter streamWriter = new StreamWriter(File.Create(fullFilePath)))
                    {
                        streamWriter.Write(ExtendedMessage);
                    }
                    System.Diagnostics.Process.Start(fullFilePath);
                }
                else
                {
                    messageBox.Alert("Empty log", "Warning");
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing or opening the file is shown to the user and logged
                // instead of leaving the command.
                messageBox.Alert("Could not open log", "Warning");
                Logger.Error(ex);
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                FirePropertyChanged("IsSelected");
            }
        }

        public bool IsQueued
        {
            get { return isQueued; }
            // Notifies only on a real change, unlike IsSelected, IsInstalling and IsUninstalling,
            // which notify on every set.
            set { if (this.IsQueued != value) { isQueued = value; FirePropertyChanged("IsQueued"); } }
        }

        public bool IsUninstalling
        {
            get { return isUninstalling; }
            set
            {
                isUninstalling = value;
                FirePropertyChanged("IsUninstalling");
            }
        }

        public bool IsInstalling
        {
            get { return isInstalling; }
            set
            {
                isInstalling = value;
                FirePropertyChanged("IsInstalling");
            }
        }

        public bool IsComplete
        {
            get { return isComplete; }
            set
            {
                isComplete = value;
                // Setting true clears the running flags through their setters, which notify. The
                // queued flag is cleared on the field, so no IsQueued notification is raised.
                // IsComplete is announced last, after those flags are already false.
                if (isComplete) // automatically turn off 
                {
                    IsInstalling = false;
                    IsUninstalling = false;
                    this.isQueued = false;
                }
                FirePropertyChanged("IsComplete");
            }
        }

        public bool IsCanceled
        {
            get { return isCancelled; }
            set
            {
                if (value && IsComplete) // do not overwrite completed targets
                    return; // "escape hatch"

                // False is always accepted, even for a completed target.
                isCancelled = value;
                FirePropertyChanged("IsCanceled");
            }
        }

        public ITargetMachine Machine
        {
            get { return machine; }
            set
            {
                // need to proxy the Machines notify propety,
                // so build up changed subscriptions in the val
                // set logic, (and also dump the previous versions event listener)
                if (machine != null)
                    machine.PropertyChanged -= MachineChanged;
                // The new machine is subscribed with no null check, so a non-null value is
                // required. This setter raises no change of its own.
                machine = value;
                machine.PropertyChanged += MachineChanged;
            } // no knowledge of the ViewModel extra bits;
        }

        /// <summary>
        /// Basiccally holds a hard coded run state for the view model, such as "Ran Successfuly", "Error:Could Not Install" etc.
        /// </summary>
        public string DeploymentMessage
        {
            get { return deploymentMessage; }
            set { deploymentMessage = value; FirePropertyChanged("DeploymentMessage"); }
        }

        /// <summary>
        /// Holds whatever extended messages might exist, this is any STDOUT from the command line, or a wrapped EXCEPTION when failure occcours, displayed via a popup for detail observation
        /// </summary>
        public string ExtendedMessage
        {
            get { return extendedMessage; }
            set { extendedMessage = value; FirePropertyChanged("ExtendedMessage"); }
        }

        public bool IsFailure
        {
            get { return isFailure; }
            set
            {
                if (isFailure != value)
                {
                    isFailure = value;
                    FirePropertyChanged("IsFailure");
                }
            }
        }

        public ActionCommand ViewLog
        {
            get { return viewLog; }
            set
            {
                viewLog = value;
                FirePropertyChanged("ViewLog");
            }
        }

        public string DeploymentStatus
        {
            get
            {
                // The status text is whatever DeploymentStatusConverter returns when given this
                // view model as its only input value.
                return statusConverter.Convert(new object[1] { this }, typeof(string), null, null) as string;
            }
        }

        #endregion View Model Meta Info

        #region External Methods

        public void CancelDeployment()
        {
            // Started or unqueued targets only log a warning and keep their flags.
            if (this.IsInstalling || this.IsUninstalling || !this.IsQueued)
            {
                Logger.Warn("Deployment can not be canceled after once it has begun.");
                return;
            }
            // Only a queued target that has not started gets here. Its messages become Canceled
            // and it leaves the queue, but IsCanceled is still ignored if the target is already
            // complete.
            Logger.Info("Canceling deployment " + machine.HostName + ":" + machine.IPAddress);
            this.DeploymentMessage = "Canceled";
            this.ExtendedMessage = "Canceled";
            IsInstalling = false;
            IsUninstalling = false;
            IsQueued = false;
            IsCanceled = true;
        }

        #endregion External Methods

        #region Internal Methods

        protected void MachineChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each machine change is raised twice: once as Machine and once as Machine. followed
            // by the machine's property name, e.g. Machine.HostName.
            FirePropertyChanged("Machine");
            FirePropertyChanged("Machine." + e.PropertyName);
        }

        /// <summary>
        /// Makes a shallow copy that shares the machine reference. Field assignment bypasses the
        /// Machine setter, so the copy does not subscribe to machine events. RemoteJobType and the
        /// view-log command are not copied; the copy gets a fresh command and converter from its
        /// constructor. IsCanceled goes through its setter after isComplete has been copied, so a
        /// true value is dropped when the source is complete.
        /// </summary>
        public object Clone()
        {
            return new TargetMachineViewModel(messageBox){
            deploymentMessage = this.deploymentMessage,
            isComplete = this.isComplete,
            isInstalling = this.isInstalling,
            isUninstalling = this.isUninstalling,
            machine = this.machine,
            isQueued = this.isQueued,
            isSelected = this.isSelected,
            IsCanceled = this.IsCanceled,
            isFailure = this.isFailure,
            extendedMessage = this.extendedMessage
            };
        }
        #endregion Internal Methods
    }
}
