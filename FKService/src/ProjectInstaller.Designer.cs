using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FKService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private Container components = null;

        #region Windows Designer generated code
        /// <summary>
        /// Installer Constructor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
            this.serviceInstaller1.DisplayName = EvviRix.Branding.ShortProductName + " Backup Service";
        }

        /// <summary>
        /// Dispose 覆写。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
            }
            catch { }

            try
            {
                base.Dispose(disposing);
            }
            catch { }
        }

        /// <summary>
        /// InitializeComponent Method
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = EvviRix.Branding.ShortProductName + " Backup Service";
            this.serviceInstaller1.ServiceName = "FKService";
            this.serviceInstaller1.ServicesDependedOn = new string[] { "fkdriver" };
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        #endregion
    }
}
