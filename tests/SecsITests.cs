/*
 * Tests SECS-I block transfer in SecsDriver over TCP and, where a pty pair can be made, RS-232.
 * Most tests join an equipment driver and a host driver through a socat process, then check that a
 * reply longer than one block arrives whole, that timers end a wait, and that a port can close and
 * reopen. BlockPeer instead lets a test speak the line protocol by hand to one equipment driver,
 * sending and taking raw blocks with the ENQ, EOT, length, checksum and ACK steps. Each test
 * builds its own drivers and frees them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Torvonix.SECS.Driver;
using Xunit;

namespace Torvonix.Tests
{
    /// <summary>
    /// SECS-I over TCP and RS-232. socat stands in for the terminal server (two joined TCP
    /// listeners) and for the cable (a pty pair).
    /// </summary>
    public class SecsITests
    {
        /// <summary>
        /// 300 characters is more than the 244 body bytes one block holds, so a reply built from
        /// this string has to be split over several blocks.
        /// </summary>
        private static readonly string LongModel = new string('M', 300);

        /// <summary>
        /// A null serialPort selects SECS-I over TCP and any other name selects RS-232. The short
        /// T1 to T4 values keep retries and timeouts quick. The library comes from Test.xsc, and
        /// the test fails at once if parsing returns any error text.
        /// </summary>
        private static SecsDriver NewSecsIDriver(bool host, int tcpPort, string serialPort = null)
        {
            SecsDriver driver = new SecsDriver();
            driver.Protocol = serialPort == null ? SecsDriver.SecsProtocolType.SECSI_TCP : SecsDriver.SecsProtocolType.SECSI_RS232;
            driver.IsSecsHost = host;
            driver.NetworkAddressRemote = "127.0.0.1";
            driver.NetworkPortRemote = tcpPort;
            driver.SerialPortName = serialPort;
            driver.BaudRate = 9600;
            driver.T1 = 1; driver.T2 = 2; driver.T3 = 5; driver.T4 = 5;
            driver.Library = new SecsLibrary(driver);
            Assert.Equal("", driver.Library.ParseXSCFile(TestSupport.DataPath("Test.xsc")));
            return driver;
        }

        private static Process Socat(string first, string second)
        {
            // socat takes the two addresses as its arguments and copies bytes between them in both
            // directions.
            ProcessStartInfo info = new ProcessStartInfo("socat", first + " " + second);
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        private static void Stop(Process socat)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored. Waiting afterwards makes sure the listeners are gone before the
            // next test picks ports.
            try { socat.Kill(); } catch (InvalidOperationException) { }
            socat.WaitForExit();
        }

        private static string TcpListener(int port)
        {
            // Both ends of the socat pair listen; each driver connects to one, and socat links the
            // two connections. reuseaddr lets socat bind a port that FreePort has just released.
            return "TCP-LISTEN:" + port + ",bind=127.0.0.1,reuseaddr";
        }

        /// <summary>
        /// Opens the equipment, then the host; the host's S1F1 W gets an S1F2 of more than one block.
        /// </summary>
        private static void AskAndGetLongReply(SecsDriver equipment, SecsDriver host)
        {
            // The handler is attached before the ports open, so the first S1F1 cannot arrive
            // unanswered. It fills only the first item of the prepared reply; the second keeps its
            // value from the library and is checked below as "1.0".
            equipment.PrimaryIn += delegate (SecsTransaction trans)
            {
                trans.Secondary.Item[0].ASCII = LongModel;
                trans.Reply();
            };
            bool replySent = false;
            // The final WaitFor depends on this flag.
            equipment.SecondaryOut += delegate { replySent = true; };
            equipment.OpenPort();
            host.OpenPort();
            // Sending waits until both sides report a connection.
            TestSupport.WaitFor(() => equipment.IsConnected && host.IsConnected);

            SecsTransaction asked = host.NewTransaction(1, 1);
            // SendAndWait runs on a pool thread, so a hang fails the test after 10 s instead of
            // blocking it.
            Assert.True(Task.Run(() => asked.SendAndWait()).Wait(10000), "SendAndWait did not return");
            Assert.Equal(LongModel, asked.Secondary.Item[0].ASCII);
            Assert.Equal("1.0", asked.Secondary.Item[1].ASCII);
            // The host acknowledges the last block after SendAndWait returns; closing before that
            // would leave the equipment retrying.
            TestSupport.WaitFor(() => replySent);
        }

        [Fact]
        public void TcpHostGetsLongReplyWhole()
        {
            int equipmentPort = TestSupport.FreePort(), hostPort = TestSupport.FreePort();
            Process socat = Socat(TcpListener(equipmentPort), TcpListener(hostPort));
            SecsDriver equipment = NewSecsIDriver(false, equipmentPort);
            SecsDriver host = NewSecsIDriver(true, hostPort);
            try
            {
                AskAndGetLongReply(equipment, host);
            }
            finally
            {
                TestSupport.Close(host, equipment);
                Stop(socat);
            }
        }

        [Fact]
        public void TcpPortThatNeverConnectedClosesAndReopens()
        {
            int equipmentPort = TestSupport.FreePort(), hostPort = TestSupport.FreePort();
            SecsDriver equipment = NewSecsIDriver(false, equipmentPort);
            SecsDriver host = NewSecsIDriver(true, hostPort);
            Process socat = null;
            try
            {
                // Nothing listens on hostPort yet, so the host opens a port that cannot connect;
                // ClosePort must still return within 5 s.
                host.OpenPort();
                Assert.True(Task.Run(() => host.ClosePort()).Wait(5000), "ClosePort did not return");

                // socat starts only now, so the full exchange that follows shows the same host
                // driver reopening and working after that close.
                socat = Socat(TcpListener(equipmentPort), TcpListener(hostPort));
                AskAndGetLongReply(equipment, host);
            }
            finally
            {
                TestSupport.Close(host, equipment);
                if (socat != null)
                    Stop(socat);
            }
        }

        [Fact]
        public void ReplyTimeoutRaisesErrorAndEndsSendAndWait()
        {
            int equipmentPort = TestSupport.FreePort(), hostPort = TestSupport.FreePort();
            Process socat = Socat(TcpListener(equipmentPort), TcpListener(hostPort));
            SecsDriver equipment = NewSecsIDriver(false, equipmentPort);
            SecsDriver host = NewSecsIDriver(true, hostPort);
            // A T3 of 1 shortens the reply timeout. The equipment has no PrimaryIn handler here,
            // so no S1F2 comes back.
            host.T3 = 1;
            SecsError error = null;
            // The error may be raised on a driver thread, so it is stored here and waited for
            // below.
            host.SecsError += delegate (SecsError e) { error = e; };
            try
            {
                equipment.OpenPort();
                host.OpenPort();
                TestSupport.WaitFor(() => equipment.IsConnected && host.IsConnected);

                SecsTransaction asked = host.NewTransaction(1, 1);
                Assert.True(Task.Run(() => asked.SendAndWait()).Wait(10000), "SendAndWait did not return");
                // SendAndWait returns normally after the timeout; only the transaction state tells
                // it apart from a reply.
                Assert.Equal(SecsTransaction.TransactionState.Time_Out, asked.State);
                TestSupport.WaitFor(() => error != null);
                Assert.Equal((int)SecsDriver.errorCode.secsIT3Timeout, error.ErrorCode);
            }
            finally
            {
                TestSupport.Close(host, equipment);
                Stop(socat);
            }
        }

        /// <summary>
        /// The far end of an equipment's SECS-I TCP link, played by the test one block at a time.
        /// </summary>
        private sealed class BlockPeer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, and the equipment driver is then pointed
            /// at it.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private Socket socket;
            public readonly SecsDriver Equipment;

            public BlockPeer(bool interleave, bool duplicates)
            {
                listener.Start();
                Equipment = NewSecsIDriver(false, ((IPEndPoint)listener.LocalEndpoint).Port);
                Equipment.AllowInterleave = interleave;
                Equipment.AllowtDuplicatedBlocks = duplicates;
                // OpenPort comes before AcceptSocket, because AcceptSocket blocks until the driver
                // connects.
                Equipment.OpenPort();
                socket = listener.AcceptSocket();
                // The receive timeout makes Read and Receive throw after 10 s instead of waiting
                // forever when the driver stays silent.
                socket.ReceiveTimeout = 10000;
            }

            /// <summary>
            /// Builds a 10-byte header followed by the given body, so an empty body gives a 10-byte
            /// block. The argument computed from function % 2 is true for odd functions, which SECS
            /// treats as primaries.
            /// </summary>
            public static byte[] Block(int stream, int function, int number, bool last, byte[] data)
            {
                SecsHeader header = new SecsHeader();
                header.setHeader(0, stream, function, number, 0, function % 2 == 1, last, new byte[] { 0, 0, 0, 9 });
                byte[] block = new byte[10 + data.Length];
                Buffer.BlockCopy(header.ByteValue, 0, block, 0, 10);
                Buffer.BlockCopy(data, 0, block, 10, data.Length);
                return block;
            }

            private byte Read()
            {
                byte[] one = new byte[1];
                // Receive returns 0 once the driver has closed the connection, and that fails this
                // assertion.
                Assert.Equal(1, socket.Receive(one));
                return one[0];
            }

            /// <summary>Sends a block after ENQ and EOT; returns the driver's ACK or NAK.</summary>
            public byte Send(byte[] block)
            {
                // ENQ asks for the line, and the driver must answer EOT before the block goes out.
                socket.Send(new byte[] { 0x05 });
                Assert.Equal(0x04, Read());
                // The checksum is the sum of the header and body bytes, without the length byte.
                // It is sent as its low 16 bits, high byte first, so a sum of 300 goes out as
                // 0x01, 0x2C.
                int sum = 0;
                foreach (byte b in block)
                    sum += b;
                // The length byte counts header and body. A full block is 10 + 244 = 254 bytes,
                // which fits in one byte.
                socket.Send(new byte[] { (byte)block.Length });
                socket.Send(block);
                socket.Send(new byte[] { (byte)(sum >> 8), (byte)sum });
                return Read();
            }

            /// <summary>Takes a block from the driver and acknowledges it; returns it without its checksum.</summary>
            public byte[] Receive()
            {
                Assert.Equal(0x05, Read());
                socket.Send(new byte[] { 0x04 });
                // The length byte excludes the two checksum bytes, so two more are read.
                byte[] block = new byte[Read() + 2];
                // A single Receive may return fewer bytes than asked for, so the loop keeps
                // reading until the block and its checksum are all in.
                for (int got = 0; got < block.Length;)
                    got += socket.Receive(block, got, block.Length - got, SocketFlags.None);
                // ACK is sent without checking the checksum.
                socket.Send(new byte[] { 0x06 });
                // Drops the checksum so callers see only header and body; a full block leaves 254
                // bytes.
                Array.Resize(ref block, block.Length - 2);
                return block;
            }

            public void Dispose()
            {
                TestSupport.Close(Equipment);
                socket.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void ReplyOfExactlyOneFullBlockGoesAsOneLastBlock()
        {
            using (BlockPeer peer = new BlockPeer(true, false))
            {
                // 2 + (2 + 235) + (2 + 3) = 244 bytes of body, the most one block holds.
                peer.Equipment.PrimaryIn += delegate (SecsTransaction trans)
                {
                    trans.Secondary.Item[0].ASCII = new string('M', 235);
                    trans.Reply();
                };
                // An S1F1 with an empty body fits in one last block, numbered 1; the ACK shows
                // that the driver took it.
                Assert.Equal(0x06, peer.Send(BlockPeer.Block(1, 1, 1, true, new byte[0])));
                byte[] reply = peer.Receive();
                // 10 header bytes plus the 244-byte body. One more body byte would need a second
                // block.
                Assert.Equal(254, reply.Length);
                // Block 1, with the last-block bit.
                Assert.Equal(new byte[] { 0x80, 1 }, new byte[] { reply[4], reply[5] });
            }
        }

        private static readonly byte[] LotA = { 0x01, 0x01, 0x41, 0x05, 0x4C, 0x4F, 0x54, 0x2D, 0x41 };

        [Fact]
        public void WithoutInterleaveAResentBlockIsAcknowledgedAndDropped()
        {
            using (BlockPeer peer = new BlockPeer(false, true))
            {
                string lot = null;
                peer.Equipment.PrimaryIn += delegate (SecsTransaction trans) { lot = trans.Primary.Item[0].ASCII; };
                // First of two blocks of one S1F3, without the last-block flag; the item's bytes
                // are split between this block and block 2.
                byte[] first = BlockPeer.Block(1, 3, 1, false, new byte[] { 0x01, 0x01, 0x41, 0x05 });
                Assert.Equal(0x06, peer.Send(first));
                // The ACK was lost, as the peer sees it.
                Assert.Equal(0x06, peer.Send(first));
                // Block 2 ends the message, and the driver joins it with block 1 before raising
                // PrimaryIn.
                Assert.Equal(0x06, peer.Send(BlockPeer.Block(1, 3, 2, true, new byte[] { 0x4C, 0x4F, 0x54, 0x2D, 0x41 })));
                // PrimaryIn runs on a driver thread, hence the wait.
                TestSupport.WaitFor(() => lot != null);
                Assert.Equal("LOT-A", lot);
            }
        }

        /// <summary>
        /// Runs only with stubs/ptymodem.so preloaded (see README). The host reads without
        /// interleaving, so its reply goes through the one-message-at-a-time path.
        /// </summary>
        [Fact]
        [Trait("Link", "pty")]
        public void SerialHostGetsLongReplyWhole()
        {
            // A random temp directory holds the two links that socat creates and is deleted with
            // them afterwards.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string equipmentTty = Path.Combine(dir, "equipment"), hostTty = Path.Combine(dir, "host");
            // socat makes a pty pair and links each end under the given path. raw and echo=0 keep
            // the line from altering or echoing bytes.
            Process socat = Socat("pty,raw,echo=0,link=" + equipmentTty, "pty,raw,echo=0,link=" + hostTty);
            SecsDriver equipment = NewSecsIDriver(false, 0, equipmentTty);
            SecsDriver host = NewSecsIDriver(true, 0, hostTty);
            host.AllowInterleave = false;
            try
            {
                // socat creates the links in its own time, so AskAndGetLongReply opens the drivers
                // only after both links exist.
                TestSupport.WaitFor(() => File.Exists(equipmentTty) && File.Exists(hostTty));
                AskAndGetLongReply(equipment, host);
            }
            finally
            {
                TestSupport.Close(host, equipment);
                Stop(socat);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TcpSenderAsksForTheLineAgainWhenUnanswered()
        {
            // A bare listener plays a peer that never answers ENQ.
            System.Net.Sockets.TcpListener peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            peer.Start();
            SecsDriver host = NewSecsIDriver(true, ((System.Net.IPEndPoint)peer.LocalEndpoint).Port);
            host.T2 = 1;
            try
            {
                host.OpenPort();
                using (System.Net.Sockets.TcpClient client = peer.AcceptTcpClient())
                {
                    // ReadByte throws after 5 s instead of blocking if the host sends nothing.
                    client.ReceiveTimeout = 5000;
                    System.Net.Sockets.NetworkStream stream = client.GetStream();
                    TestSupport.WaitFor(() => host.IsConnected);
                    // Send is used instead of SendAndWait so the test thread can go on to read
                    // what the host writes.
                    host.NewTransaction(1, 1).Send();
                    Assert.Equal(0x05, stream.ReadByte());
                    // No EOT: the host asks again.
                    Assert.Equal(0x05, stream.ReadByte());
                }
            }
            finally
            {
                TestSupport.Close(host);
                peer.Stop();
            }
        }
    }
}
