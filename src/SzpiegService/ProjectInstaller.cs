/*
 * Installer that installation tools find through RunInstaller(true); it registers the process as
 * the service ServiceSpy, running under LocalSystem and starting automatically with the system.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SzpiegService
{
    /// <summary>
    ///     Instalator dla usługi programu Szpieg
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Private Fields

        private IContainer components;
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;

        #endregion

        #region Public Constructors

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #endregion

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Private Methods

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            //
            // serviceProcessInstaller1
            // 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            //
            // serviceInstaller1
            //
            serviceInstaller1.Description = "Usługa programu Szpieg";
            serviceInstaller1.DisplayName = "Usługa programu Szpieg";
            serviceInstaller1.ServiceName = "ServiceSpy";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] {serviceProcessInstaller1, serviceInstaller1});
        }

        #endregion
    }
}
