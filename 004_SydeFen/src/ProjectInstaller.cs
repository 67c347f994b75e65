/*
 * Found by installation tools through RunInstaller(true). It registers the service to run under
 * LocalSystem and starts it as soon as installation completes.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SydeFen
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the service under the name set on serviceInstaller2.
        /// </summary>
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(serviceInstaller2.ServiceName))
            {
                sc.Start();
            }
        }
    }
}
