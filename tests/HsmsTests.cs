using System.Threading;
using Torvonix.SECS.Driver;
using Xunit;

namespace Torvonix.Tests
{
    public class HsmsTests
    {
        [Fact]
        public void HostAsksEquipmentAnswersThenEquipmentCloses()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                equipment.PrimaryIn += delegate (SecsTransaction trans)
                {
                    trans.Secondary.Item[0].ASCII = "EQUIPMENT-7";
                    trans.Reply();
                };
                string seenInSecondaryIn = null;
                host.SecondaryIn += delegate (SecsTransaction trans) { seenInSecondaryIn = trans.Secondary.Item[0].ASCII; };
                int disconnects = 0;
                host.Disconnect += delegate { Interlocked.Increment(ref disconnects); };
                System.Collections.Generic.List<string> traffic = new System.Collections.Generic.List<string>();
                host.Monitor += delegate (string data) { lock (traffic) traffic.Add(data); };
                string warning = null;
                host.SecsWarning += delegate (SecsWarning w) { warning = w.ErrorText; };

                TestSupport.Connect(equipment, host);
                // Switched on once the port is open, so the monitor thread is the one that
                // ClosePort stops.
                host.MonitorEnabled = true;

                SecsTransaction waited = host.NewTransaction(1, 1);
                waited.SendAndWait();
                Assert.Equal("EQUIPMENT-7", waited.Secondary.Item[0].ASCII);

                host.NewTransaction(1, 1).Send();
                TestSupport.WaitFor(() => seenInSecondaryIn != null);
                Assert.Equal("EQUIPMENT-7", seenInSecondaryIn);

                TestSupport.WaitFor(() => { lock (traffic) return traffic.Exists(t => t.StartsWith("Receive SECS2 message data:")); });
                Assert.Contains(traffic, t => t.StartsWith("Send SECS2 message data:"));
                Assert.Equal("TCP Connection established.", warning);

                equipment.ClosePort();
                TestSupport.WaitFor(() => disconnects == 1 && host.PortState == SecsPortState.PortClose);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }
    }
}
