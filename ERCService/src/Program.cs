/*
 * Creates the ERCService, keeps it in Service, and runs it under the service manager.
 */
namespace ERCService
{
    using System.ServiceProcess;

    public static class Program
    {
        public static ERCService Service { get; set; }

        public static void Main()
        {
            Service = new ERCService();
            ServiceBase.Run(Service);
        }
    }
}
