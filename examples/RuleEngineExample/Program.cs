/*
 * Runs an equipment driver and a host driver in one process over loopback. The equipment driver is
 * built from the communication parameters in Example.config.xml and registered with the handler
 * collection read from the same file, so its handlers answer what arrives. The host connects
 * actively to the same port and sends one S1F1 built from the shared Example.xsc library. It waits
 * for the reply and prints both messages in SML. The finally block closes both ports and disposes
 * the host and the handler collection whatever happens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.SECS.Driver;

namespace RuleEngineExample
{
    /// <summary>
    /// An equipment driver answered by the handlers of Example.config.xml, and a host on
    /// 127.0.0.1 that sends S1F1 and prints the reply the handler computed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Binding a listener to port 0 lets the operating system choose a free port; it is
            // stopped at once so the equipment driver can take that number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(folder, "Example.config.xml"));
            CommunicationParametersCollection commParams = new CommunicationParametersCollection(config.DocumentElement["CommunicationParams"]);
            commParams.ReadFromXml();
            // The configured local port is replaced by the probed one so the host below, which
            // connects to the same number, finds the equipment.
            commParams[0].NetworkPortLocal = port;
            SecsDriver equipment = commParams[0].Driver;
            equipment.Library = new SecsLibrary(equipment);
            equipment.Library.ParseXSCFile(Path.Combine(folder, "Example.xsc"));

            AutoMessageHandlerCollection handlers = new AutoMessageHandlerCollection(config.DocumentElement["HandlerList"]);
            handlers.Drivers.Add(commParams[0].Name, equipment);
            handlers.Running = true;
            handlers.ReadFromXml();

            SecsDriver host = new SecsDriver();
            host.Protocol = SecsDriver.SecsProtocolType.HSMS;
            host.IsSecsHost = true;
            host.ConnectionMode = SecsDriver.HSMSConnectionMode.ACTIVE;
            host.NetworkAddressRemote = "127.0.0.1";
            host.NetworkPortRemote = port;
            host.T3 = 10; host.T5 = 1; host.T6 = 5; host.T7 = 10; host.T8 = 5; host.LinkTestInterval = 60;
            host.Library = new SecsLibrary(host);
            host.Library.ParseXSCFile(Path.Combine(folder, "Example.xsc"));

            try
            {
                equipment.OpenPort();
                host.OpenPort();
                // Polls every 50 ms until the host reports both a connection and an open port;
                // there is no time limit, so the example keeps waiting if the link never comes up.
                while (!(host.IsConnected && host.PortState == SecsPortState.PortOpen))
                {
                    Thread.Sleep(50);
                }

                SecsTransaction trans = host.NewTransaction(1, 1);
                Console.WriteLine("host sends S1F1:");
                Console.WriteLine(trans.Primary.Item.ToSml());
                trans.SendAndWait();
                Console.WriteLine("the handler's reply S{0}F{1}:", trans.Secondary.Stream, trans.Secondary.Function);
                Console.WriteLine(trans.Secondary.Item.ToSml());
            }
            finally
            {
                host.ClosePort();
                equipment.ClosePort();
                host.Dispose();
                handlers.Dispose();
            }
        }
    }
}
