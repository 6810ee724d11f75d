/*
 * Hosts EprdEditService either as a Windows service or in the foreground. Main opens the host
 * directly when running interactively or under Mono and keeps it open until Ctrl+C. Otherwise it
 * hands a Program named after the ServiceName setting to the service controller, whose OnStart and
 * OnStop open and close the host.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using elrevio;

namespace ZenreBex
{
    /// <summary>
    /// Start des EprdEditService: als Windows-Dienst unter dem Namen aus der Einstellung
    /// ServiceName, von einer Konsole aus im Vordergrund bis Strg+C.
    /// </summary>
    public class Program : ServiceBase
    {
        private ServiceHost _host;

        /// <summary>Öffnet den Service-Host nach system.serviceModel der Konfiguration.</summary>
        public static ServiceHost StartHost()
        {
            ServiceHost host = new ServiceHost(typeof(EprdEditService));
            host.Open();
            return host;
        }

        protected override void OnStart(string[] args)
        {
            _host = StartHost();
        }

        protected override void OnStop()
        {
            _host?.Close();
        }

        public static void Main(string[] args)
        {
            if (Environment.UserInteractive || Type.GetType("Mono.Runtime") != null)
            {
                ServiceHost host = StartHost();
                Console.WriteLine("EprdEditService läuft unter " + host.BaseAddresses[0] + " (Beenden mit Strg+C)");
                ManualResetEvent stop = new ManualResetEvent(false);
                // Cancelling the key event keeps the process alive, so the host is closed in order
                // after WaitOne returns.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
                host.Close();
            }
            else
            {
                ServiceBase.Run(new Program() { ServiceName = AppFunctions.GetAppSetting("ServiceName") });
            }
        }
    }
}
