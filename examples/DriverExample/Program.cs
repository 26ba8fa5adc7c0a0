using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torvonix.SECS.Driver;

namespace DriverExample
{
    /// <summary>
    /// Runs an equipment and a host SecsDriver over HSMS on 127.0.0.1: the host asks S1F1 W, the
    /// equipment answers S1F2 with its model name. Prints both messages as SML and exits.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped so the equipment's
            // passive side can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            SecsDriver equipment = NewDriver(false, port);
            SecsDriver host = NewDriver(true, port);
            try
            {
                // Fills the first item of the prepared S1F2 and replies. Example.xsc must give
                // that reply a body with an item at index 0.
                equipment.PrimaryIn += delegate (SecsTransaction trans)
                {
                    trans.Secondary.Item[0].ASCII = "EXAMPLE-EQ";
                    trans.Reply();
                };
                equipment.OpenPort();
                host.OpenPort();
                // Waits up to 100 × 100 ms = 10 s for both sides to connect and the host port to
                // open.
                for (int i = 0; i < 100 && !(host.IsConnected && equipment.IsConnected && host.PortState == SecsPortState.PortOpen); i++)
                    Thread.Sleep(100);
                if (!host.IsConnected)
                {
                    Console.WriteLine("host did not connect");
                    return 1;
                }

                SecsTransaction asked = host.NewTransaction(1, 1);
                Print("host -> equipment", asked.Primary);
                // Blocks until the reply arrives or T3 runs out.
                asked.SendAndWait();
                if (asked.State == SecsTransaction.TransactionState.Time_Out)
                {
                    Console.WriteLine("no reply within T3");
                    return 1;
                }
                Print("equipment -> host", asked.Secondary);
                return 0;
            }
            finally
            {
                host.ClosePort();
                equipment.ClosePort();
                host.Dispose();
                equipment.Dispose();
            }
        }

        private static SecsDriver NewDriver(bool host, int port)
        {
            SecsDriver driver = new SecsDriver();
            driver.Protocol = SecsDriver.SecsProtocolType.HSMS;
            driver.IsSecsHost = host;
            driver.ConnectionMode = host ? SecsDriver.HSMSConnectionMode.ACTIVE : SecsDriver.HSMSConnectionMode.PASSIVE;
            driver.NetworkAddressRemote = "127.0.0.1";
            driver.NetworkPortRemote = port;
            driver.NetworkAddressLocal = "127.0.0.1";
            driver.NetworkPortLocal = port;
            driver.T3 = 5; driver.T5 = 1; driver.T6 = 5; driver.T7 = 10; driver.T8 = 5;
            driver.LinkTestInterval = 60;
            driver.Library = new SecsLibrary(driver);
            string error = driver.Library.ParseXSCFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.xsc"));
            // ParseXSCFile returns "" on success; any collected error stops the example.
            if (error != "")
                throw new InvalidOperationException(error);
            return driver;
        }

        private static void Print(string direction, SecsMessage message)
        {
            Console.WriteLine(direction + ": S" + message.Stream + "F" + message.Function + (message.NeedReply ? " W" : ""));
            // A Variant body means no body, so only the header line is printed.
            if (message.Item.Type != SecsItem.ItemType.Variant)
                Console.WriteLine(message.Item.ToSml());
            Console.WriteLine(".");
        }
    }
}
