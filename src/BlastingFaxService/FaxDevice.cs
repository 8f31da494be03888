/*
 * Concrete fax device that takes every modem, schedule and path setting and the thread-safe
 * ExitStep from FaxDeviceEx, adding no state of its own.
 */
namespace BlastingFaxService
{
    using System.Drawing.Imaging;
    using System.Drawing.Printing;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using Aspose.Words;
    using Aspose.Words.Saving;
    using log4net;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Net.Mail;
    using System.Web;
    using System.Management.Instrumentation;
    using System.Security.Policy;
    using System.Management;

    public class FaxDevice : FaxDeviceEx
    {
        /// <summary>
        /// Nothing to set up or release, since both overrides are empty.
        /// </summary>
        public override void InitDevice()
        {
        }

        public override void DisposeObjects()
        {
        }
    }
}
