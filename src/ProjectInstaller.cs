/*
 * Registers the service at install time: RunInstaller(true) lets the installation tools find this
 * class, and InitializeComponent sets the service to start automatically under LocalSystem, with
 * null credentials because that account needs none.
 */
namespace FileInspector
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        // Do not modify the contents of this method with the code editor.
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "GarmeLix Sync - Processes and parses customer information to the GarmeLix Platform";
            this.serviceInstaller1.ServiceName = "GarmeLix Sync Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[]
            {
            this.serviceInstaller1,
            this.serviceProcessInstaller1
            });
        }
    }
}
