using System.ServiceProcess;

namespace SMSWindowService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>        
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new SMSNewComp() 
			};
            // Blocks until the service control manager has stopped every service in the array.
            ServiceBase.Run(ServicesToRun);
        }       
        
    }
}
