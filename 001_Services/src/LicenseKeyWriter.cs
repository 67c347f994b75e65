/* The program's Windows service can store the licence for the machine, so activating needs no
   elevation while that service answers. */
using System;
using System.ServiceProcess;

namespace Services
{
    public static class LicenseKeyWriter
    {
        public const string ServiceName = "DraleRelUninstaller";

        /// <summary>True while the program's service is installed and running.</summary>
        public static bool ServiceAnswers()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
