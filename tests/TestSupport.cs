/*
 * Helpers shared by the test classes: paths under the output's Data folder, free loopback ports,
 * HSMS drivers set up for loopback, and polling waits. Close frees each driver even when its
 * ClosePort fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torvonix.SECS.Driver;

namespace Torvonix.Tests
{
    /// <summary>
    /// Shared helpers: data paths, free ports, HSMS drivers on 127.0.0.1 and waiting.
    /// </summary>
    internal static class TestSupport
    {
        public static string DataPath(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, which
            // leaves the port for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static SecsDriver NewHsmsDriver(bool host, int port, string xsc = "Test.xsc")
        {
            SecsDriver driver = new SecsDriver();
            driver.Protocol = SecsDriver.SecsProtocolType.HSMS;
            driver.IsSecsHost = host;
            // The host is active and connects, and the equipment is passive and listens. Local and
            // remote both use the one port, so two drivers built with the same port meet on it.
            driver.ConnectionMode = host ? SecsDriver.HSMSConnectionMode.ACTIVE : SecsDriver.HSMSConnectionMode.PASSIVE;
            driver.NetworkAddressRemote = "127.0.0.1";
            driver.NetworkPortRemote = port;
            driver.NetworkAddressLocal = "127.0.0.1";
            driver.NetworkPortLocal = port;
            driver.T3 = 5; driver.T5 = 1; driver.T6 = 5; driver.T7 = 10; driver.T8 = 5;
            driver.LinkTestInterval = 60;
            driver.Library = new SecsLibrary(driver);
            // Parse errors come back as text, and any text fails at once with that message.
            string error = driver.Library.ParseXSCFile(DataPath(xsc));
            if (error != "")
                throw new InvalidOperationException(error);
            return driver;
        }

        /// <summary>
        /// Opens the passive equipment, then the active host, and waits until the host is selected.
        /// </summary>
        public static void Connect(SecsDriver equipment, SecsDriver host)
        {
            equipment.OpenPort();
            // The passive side must be open and listening before the active host tries to connect.
            WaitFor(() => equipment.PortState == SecsPortState.PortOpen);
            host.OpenPort();
            WaitFor(() => host.PortState == SecsPortState.PortOpen && host.IsConnected && equipment.IsConnected);
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // Polls every 20 ms until the condition holds and throws TimeoutException after the
            // deadline. The condition is checked first, so one that already holds returns without
            // sleeping.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met in " + milliseconds + " ms");
                Thread.Sleep(20);
            }
        }

        public static void Close(params SecsDriver[] drivers)
        {
            foreach (SecsDriver driver in drivers)
            {
                // A throwing ClosePort is ignored, so Dispose still runs and later drivers are
                // still closed.
                try { driver.ClosePort(); } catch { }
                driver.Dispose();
            }
        }
    }
}
