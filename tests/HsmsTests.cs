/*
 * Drives pairs of HSMS drivers on a free loopback port, one passive equipment and one active host
 * built by TestSupport, through connect, request and reply, link loss, reconnection and reply
 * timeouts. Every test closes both drivers in finally. Where a call could hang, the test runs it
 * on a Task and fails if it has not finished within five seconds.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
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
                // The equipment fills its reply's first item before answering; the host must see
                // that value both in the waited transaction and in SecondaryIn after a plain Send.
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
                equipment.Monitor += delegate (string data) { lock (traffic) traffic.Add(data); };
                string warning = null;
                host.SecsWarning += delegate (SecsWarning w) { warning = w.ErrorText; };

                // Monitor output is turned on before connecting, so both sent and received message
                // data are captured.
                equipment.MonitorEnabled = true;
                TestSupport.Connect(equipment, host);

                SecsTransaction waited = host.NewTransaction(1, 1);
                waited.SendAndWait();
                Assert.Equal("EQUIPMENT-7", waited.Secondary.Item[0].ASCII);

                host.NewTransaction(1, 1).Send();
                TestSupport.WaitFor(() => seenInSecondaryIn != null);
                Assert.Equal("EQUIPMENT-7", seenInSecondaryIn);

                TestSupport.WaitFor(() => { lock (traffic) return traffic.Exists(t => t.StartsWith("Receive SECS2 message data:")); });
                Assert.Contains(traffic, t => t.StartsWith("Send SECS2 message data:"));
                // The host reports the new TCP connection through SecsWarning, and the last
                // warning it saw must be that text.
                Assert.Equal("TCP Connection established.", warning);

                // Closing the equipment runs on a task so a hang fails the test instead of
                // blocking it; the host must then count exactly one disconnect and reach
                // PortClose.
                Assert.True(Task.Run(() => TestSupport.Close(equipment)).Wait(5000), "ClosePort or Dispose did not return");
                TestSupport.WaitFor(() => disconnects == 1 && host.PortState == SecsPortState.PortClose);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void PassiveListensAgainAfterTheHostStaysAwayPastTheLinkTest()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            // A one-second link test interval and T6 let the equipment's link test time out while
            // the host is gone; the reopened host must still be accepted and answered with MDLN.
            equipment.LinkTestInterval = 1;
            equipment.T6 = 1;
            equipment.PrimaryIn += delegate (SecsTransaction trans) { trans.Reply(); };
            try
            {
                TestSupport.Connect(equipment, host);
                // Long enough for the equipment's link test to fire and its T6 to run out.
                Thread.Sleep(1500);
                host.ClosePort();
                // Four seconds leaves the equipment time to notice the lost link and listen again
                // before the host reconnects.
                Thread.Sleep(4000);

                host.OpenPort();
                TestSupport.WaitFor(() => host.IsConnected && equipment.IsConnected && host.PortState == SecsPortState.PortOpen);
                SecsTransaction asked = host.NewTransaction(1, 1);
                Assert.True(Task.Run(() => asked.SendAndWait()).Wait(5000), "SendAndWait did not return");
                Assert.Equal("MDLN", asked.Secondary.Item[0].ASCII);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void PrimaryWithoutReplyBitRaisesNoReplyTimeout()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            // With T3 at one second, waiting 2.5 seconds would let a reply timeout fire if the
            // S10F1, sent without a reply wanted, had started one.
            host.T3 = 1;
            List<SecsError> errors = new List<SecsError>();
            host.SecsError += delegate (SecsError error) { lock (errors) errors.Add(error); };
            bool received = false;
            equipment.PrimaryIn += delegate { received = true; };
            try
            {
                TestSupport.Connect(equipment, host);
                host.NewTransaction(10, 1).Send();
                TestSupport.WaitFor(() => received);
                Thread.Sleep(2500);
                Assert.Empty(errors);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void SendAndWaitReturnsWhenTheHostIsNotConnected()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                TestSupport.Connect(equipment, host);
                // Once the equipment closes and the host sees the drop, SendAndWait must come back
                // within five seconds without reaching Completed.
                equipment.ClosePort();
                TestSupport.WaitFor(() => !host.IsConnected);
                SecsTransaction asked = host.NewTransaction(1, 1);
                Assert.True(Task.Run(() => asked.SendAndWait()).Wait(5000), "SendAndWait did not return");
                Assert.NotEqual(SecsTransaction.TransactionState.Completed, asked.State);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void ActiveHostWithoutDisconnectSubscriberClosesWhenTheLinkDrops()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            try
            {
                TestSupport.Connect(equipment, host);
                // The host has no Disconnect subscriber, yet its port must still reach PortClose
                // when the equipment goes away.
                equipment.ClosePort();
                TestSupport.WaitFor(() => host.PortState == SecsPortState.PortClose);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }

        [Fact]
        public void TransactionSentAgainAfterItsReplyTimesOut()
        {
            int port = TestSupport.FreePort();
            SecsDriver equipment = TestSupport.NewHsmsDriver(false, port);
            SecsDriver host = TestSupport.NewHsmsDriver(true, port);
            // The equipment answers only the first S1F1, so sending the same transaction again
            // must end in Time_Out after T3 of one second instead of keeping its Completed state.
            host.T3 = 1;
            int asked = 0;
            equipment.PrimaryIn += delegate (SecsTransaction trans)
            {
                if (Interlocked.Increment(ref asked) == 1)
                    trans.Reply();
            };
            try
            {
                TestSupport.Connect(equipment, host);
                SecsTransaction trans = host.NewTransaction(1, 1);
                trans.SendAndWait();
                Assert.Equal(SecsTransaction.TransactionState.Completed, trans.State);
                Assert.True(Task.Run(() => trans.SendAndWait()).Wait(5000), "SendAndWait did not return");
                Assert.Equal(SecsTransaction.TransactionState.Time_Out, trans.State);
            }
            finally
            {
                TestSupport.Close(host, equipment);
            }
        }
    }
}
