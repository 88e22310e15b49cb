namespace FigaroService
{
    [global::System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ServiceUtils.ServiceInstallerEx serviceInstallerEx1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose( );
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerEx1 = new ServiceUtils.ServiceInstallerEx();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstallerEx1
            // 
            this.serviceInstallerEx1.Description = "Processes transaction requests from the point-of-sale system and interacts with F" +
    "reeway and PINPads";
            this.serviceInstallerEx1.DisplayName = "Freeway FCC Service (Figaro)";
            this.serviceInstallerEx1.FailCountResetTime = -1;
            this.serviceInstallerEx1.FailRebootMsg = "";
            this.serviceInstallerEx1.FailRunCommand = "";
            this.serviceInstallerEx1.ServiceName = "FccServerSvc";
            this.serviceInstallerEx1.StartOnInstall = true;
            this.serviceInstallerEx1.StartTimeout = 15000;
            this.serviceInstallerEx1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstallerEx1.FailureActions = new ServiceUtils.FailureAction[]
            {
                new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1),
                new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1),
                new ServiceUtils.FailureAction(ServiceUtils.RecoverAction.Restart, 1)
            };
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstallerEx1,
            this.serviceProcessInstaller1});

        }
    }
}
