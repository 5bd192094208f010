// Stand-in for the Kactus application server KSlAdmcbWCF, which can't be had here:
// it hosts AppServerService over net.tcp so that AppServerClient's code can run.
using System;
using System.ServiceModel;
using System.Threading;
using AppServerBridge.ServiceReference;

namespace AppServer
{
    public class Host : ServiceHost
    {
        public readonly TimeSpan Inactividad;

        public Host(TimeSpan inactividad) : base(typeof(AppServerService))
        {
            Inactividad = inactividad;
        }
    }

    public static class Program
    {
        public static Host Open(string address, int inactivitySeconds)
        {
            var host = new Host(TimeSpan.FromSeconds(inactivitySeconds));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(), address);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            Open(args[0], args.Length > 1 ? int.Parse(args[1]) : 1200);
            Console.WriteLine("Escuchando en " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
