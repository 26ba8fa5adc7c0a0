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

                TestSupport.Connect(equipment, host);

                SecsTransaction waited = host.NewTransaction(1, 1);
                waited.SendAndWait();
                Assert.Equal("EQUIPMENT-7", waited.Secondary.Item[0].ASCII);

                host.NewTransaction(1, 1).Send();
                TestSupport.WaitFor(() => seenInSecondaryIn != null);
                Assert.Equal("EQUIPMENT-7", seenInSecondaryIn);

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
