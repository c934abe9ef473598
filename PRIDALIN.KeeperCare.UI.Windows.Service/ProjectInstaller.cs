/*
 * Registers the service with Windows at install time. The process installer sets the account the
 * service runs under, and the service installer sets its name, automatic start, database
 * dependency and recovery settings. The constructor builds both installers first, then adds three
 * restart actions and the start-on-install flag to the service installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Verifide.ServiceUtils;

namespace PRIDALIN.KeeperCare.UI.Windows.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        /// <summary>
        /// Its ServiceName matches the ServiceName that MachineService sets in its own
        /// InitializeComponent.
        /// </summary>
        private ServiceInstallerEx serviceInstaller;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public ProjectInstaller()
        {
            // Must run before the lines below, because it creates serviceInstaller; without it
            // they would throw a NullReferenceException.
            InitializeComponent();
            // The following options will restart the service on first, second and subsequent failures, 
            // after waiting 60 seconds.
            this.serviceInstaller.FailureActions.Add(new Verifide.ServiceUtils.FailureAction(RecoverAction.Restart, 1000 * 60));
            this.serviceInstaller.FailureActions.Add(new Verifide.ServiceUtils.FailureAction(RecoverAction.Restart, 1000 * 60));
            this.serviceInstaller.FailureActions.Add(new Verifide.ServiceUtils.FailureAction(RecoverAction.Restart, 1000 * 60));
            this.serviceInstaller.FailCountResetTime = 60 * 60 * 24;    // One day.
            // Start when installed.
            this.serviceInstaller.StartOnInstall = true;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base disposal runs whether or not disposing is true.
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new Verifide.ServiceUtils.ServiceInstallerEx();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "PRIDALIN Keeper Care System Service";
            this.serviceInstaller.DisplayName = "PRIDALIN Keeper Care System Service";
            this.serviceInstaller.ServiceName = "PRIDALIN Keeper Care System Service";
            this.serviceInstaller.ServicesDependedOn =
                new string[]
                {
                    "MSSQLSERVER"
                };
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                    this.serviceProcessInstaller,
                    this.serviceInstaller});
        }

        #endregion
    }
}
