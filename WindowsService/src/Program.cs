using System.ServiceProcess;

namespace WindowsService {
static class Program {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main() {
        // This call blocks until the service control manager stops the service.
        ServiceBase.Run(new ServiceBase[] {
            new Service()
        });
    }
}
}
