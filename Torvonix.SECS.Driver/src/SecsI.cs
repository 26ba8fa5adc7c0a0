/*
 * Runs the SECS-I block transfer protocol over a serial or TCP carrier on one background thread.
 * OpenPort opens the carrier and starts btpIdle, which polls the line every 100 ms. When the peer
 * sends ENQ, btpIdle answers EOT and btpReceive reads one block, checks its checksum and passes it
 * to messageReceiveAlgorithm, whose result decides between ACK and NAK. When the line is quiet and
 * the transaction manager holds a request, btpLineControl does the ENQ/EOT handshake and sends one
 * block. Received blocks are put together either through transaction-manager lookups (interleave)
 * or by tracking a single message in lastBlockHeader and lastTransaction, and every byte in or out
 * is reported to the driver's data monitor.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;
using log4net;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// SecsII creates this class for both SECS-I protocol types; the only difference between them
    /// is the carrier chosen in the constructor.
    /// </summary>
    internal class SecsI : SecsProtocol
    {
        #region Fields
        /// <summary>
        /// Set by the constructor from driver.Protocol; it stays null for any other protocol type,
        /// and then every port and connection call here throws.
        /// </summary>
        private SecsICarrier carrier = null;
        private SecsDriver driver = null;

        /// <summary>
        /// Line handshake bytes: a side asks for the line with ENQ, the other side grants it with
        /// EOT, and each received block is answered with ACK or NAK.
        /// </summary>
        private static byte ENQ = 0x05;
        private static byte EOT = 0x04;
        private static byte ACK = 0x06;
        private static byte NAK = 0x15;

        /// <summary>
        /// Non-null while the idle loop runs; OpenPort treats null as not open, and ClosePort and
        /// Dispose join the thread and set this back to null.
        /// </summary>
        private Thread processingThread = null;

        /// <summary>
        /// Receive state for the one message in transfer when interleaving is off: the header of
        /// the block last accepted and the transaction it goes into. Both are null between
        /// messages, and the duplicate check in messageReceiveAlgorithm also reads lastBlockHeader.
        /// </summary>
        private SecsHeader lastBlockHeader = null;
        private SecsTransaction lastTransaction = null;

        #endregion
        internal delegate void ReceiveSendDataMonitorHandler(bool bReceSend, int dType, byte[] data);
        internal event ReceiveSendDataMonitorHandler ReceiveSendData;
        /// <summary>
        /// Builds the carrier from the driver settings but opens nothing; OpenPort must be called
        /// before any line traffic.
        /// </summary>
        internal SecsI(SecsDriver driver)
        {
            this.driver = driver;
            if (driver.Protocol == SecsDriver.SecsProtocolType.SECSI_RS232)
            {
                carrier = new SecsISerial(driver.SerialPortName, driver);
            }
            else if (driver.Protocol == SecsDriver.SecsProtocolType.SECSI_TCP)
            {
                carrier = new SecsITcp(driver.NetworkAddressRemote, driver.NetworkPortRemote, this.driver);
            }
            ReceiveSendData += new ReceiveSendDataMonitorHandler(this.driver.OnDataReceiveSend);
        }
        /// <summary>
        /// Gives the carrier's state, not whether the processing thread is running.
        /// </summary>
        internal override bool IsConnected
        {
            get { return carrier.IsConnected; }
        }

        /// <summary>
        /// Written by ClosePort and Dispose on the caller's thread; btpIdle checks it only between
        /// passes, so an exchange already under way runs to its end first.
        /// </summary>
        private bool stopProcessingThread = false;
        ILog logger = LogManager.GetLogger("Torvonix.SECS.Driver");
        
        /// <summary>
        /// The loop body runs at most once: a successful carrier open sets processingThread and
        /// ends the loop. If the thread already exists, the method returns true without touching
        /// the carrier.
        /// </summary>
        internal override bool OpenPort()
        {
            while (processingThread == null)
            {
                if (!carrier.OpenPort())
                {
                    return false;
                }
                // Cleared before the start so that a port closed earlier can be opened again.
                stopProcessingThread = false;
                this.processingThread = new Thread(new ThreadStart(this.btpIdle));
                // A background thread does not keep the process alive if the port is never closed.
                this.processingThread.IsBackground = true;
                this.processingThread.Start();
            }
            return true;
        }

        /// <summary>
        /// Closes the carrier, then sets the stop flag, and Join waits until btpIdle sees the flag
        /// and returns. Without an earlier OpenPort, processingThread is null, Join throws, and the
        /// exception is logged and false returned.
        /// </summary>
        internal override bool ClosePort()
        {
            bool success = false;
            carrier.ClosePort();
            try
            {
                stopProcessingThread = true;
                processingThread.Join();
                processingThread = null;
                success = true;
            }
            catch (Exception e)
            {
                logger.Error(e);
                success = false;
            }
            logger.Debug("Exit Closeport");
            return success;
        }

        /// <summary>
        /// Reads exactly length bytes into stream, taking whatever the carrier has on each pass.
        /// timeout is in seconds and resolution in milliseconds. Only time spent sleeping on an
        /// empty buffer counts: with timeout 1 and resolution 100, ten empty polls end the wait
        /// however long the reads take. On success the stream is rewound to position 0.
        /// </summary>
        private bool readByteWithTimeOut(MemoryStream stream, int length, int timeout, int resolution)
        {
            int received = 0;
            int elapsed = 0;
            SecsError err;

            while (elapsed < timeout * 1000)
            {
                try
                {
                    // Sized to the bytes still missing, so a read never goes past length: for
                    // length 20 with 12 already received, at most 8 are asked for.
                    byte[] readByte = new byte[length - received];
                    if (carrier.available() > 0)
                    {
                        int count = carrier.Receive(readByte);
                        received += count;
                        stream.Write(readByte, 0, count);

                        if (received == length)
                        {
                            stream.Position = 0;
                            return true;
                        }
                    }
                    else
                    {
                        Thread.Sleep(resolution);
                        elapsed += resolution;

                    }
                }
                catch (Exception)
                {
                    // Any exception from the carrier ends the read as secsIReadError rather than
                    // as a timeout.
                    err = new SecsError("SecsI protocol timeout", (int)SecsDriver.errorCode.secsIReadError);
                    driver.addSecsError(err);
                    return false;
                }
            }
            err = new SecsError("SecsI protocol timeout", (int)SecsDriver.errorCode.secsIReadTimeout);
            driver.addSecsError(err);
            logger.Debug("SecsI protocol timeout");
            return false;
        }

        /// <summary>
        /// Reads one byte into b[0], polling in fixed 100 ms steps; timeout is in seconds. With
        /// timeout 0 the start value -1 still lets the loop run once: an empty poll raises elapsed
        /// to 99, which is not below 0, so the call is a single poll of at most 100 ms. btpIdle
        /// uses it this way, with errorOnTimeout false so the quiet poll logs no error.
        /// </summary>
        private bool readByteWithTimeOut(byte[] b, int timeout, int resolution, bool errorOnTimeout = true)
        {
            int elapsed = timeout > 0 ? 0 : -1;
            while (elapsed < timeout * 1000)
            {
                try
                {
                    byte[] readByte = new byte[1];
                    if (carrier.available() > 0)
                    {
                        int count = carrier.Receive(readByte);
                        // A zero-byte read stores nothing and does not count toward the timeout;
                        // the loop just polls again.
                        if (count > 0)
                        {
                            b[0] = readByte[0];
                            return true;
                        }
                    }
                    else
                    {
                        elapsed += 100;
                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                    SecsError err = new SecsError("SecsI protocol timeout", (int)SecsDriver.errorCode.secsIReadError);
                    driver.addSecsError(err);
                    return false;
                }
            }
            if (errorOnTimeout)
            {
                SecsError err = new SecsError("SecsI protocol timeout", (int)SecsDriver.errorCode.secsIReadTimeout);
                driver.addSecsError(err);
            }
            return false;
        }

        /// <summary>
        /// Drains the line: every byte that arrives is shown in the monitor and then dropped, until
        /// T1 passes with nothing received. Callers run it before sending NAK, so the rest of a bad
        /// block is consumed and is not read as a new ENQ or length byte. Only a timeout or a
        /// failure ends the loop, so with the default errorOnTimeout each call also records a
        /// secsIReadTimeout error.
        /// </summary>
        private void btpCompletion()
        {
            logger.Debug("BTP_COMPLETION Start");
            try
            {
                byte[] readByte = new byte[1];
                while (this.readByteWithTimeOut(readByte, driver.T1, 100))
                {
                    driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, readByte);
                    logger.Debug("BTP_COMPLETION clearing byte:" + readByte[0]);
                }
                logger.Debug("BTP_COMPLETION Exit");
            }
            catch (Exception e)
            {
                SecsError err = new SecsError("btpCompletion failed", (int)SecsDriver.errorCode.secsIReadError);
                driver.addSecsError(err);
                logger.Debug("SbtpCompletion");
                logger.Debug(e);
            }
        }

        /// <summary>
        /// Receives one block after this side has sent EOT: a length byte within T2, then length
        /// plus 2 bytes within T1. Exactly one ACK or NAK is sent back, and ACK only when the
        /// checksum matches and messageReceiveAlgorithm accepts the block.
        /// </summary>
        private void btpReceive()
        {
            byte[] readByte = new byte[1];
            if ((!readByteWithTimeOut(readByte, driver.T2, 100)))
            {
                carrier.Send(NAK);
                driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeNAK, new byte[] { NAK });

                SecsError err = new SecsError("BTP_RECEIVE: T2 timeout", (int)SecsDriver.errorCode.secsIT2Timeout);
                driver.addSecsError(err);
            }
            else
            {
                driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeLength, readByte);
                // The length byte counts header plus data, and two checksum bytes follow, hence
                // the +2. Length bytes 9 to 254 are accepted: 9 gives len 11, 8 gives 10 and is
                // rejected, 254 gives 256 and passes, 255 gives 257 and is rejected.
                int len = readByte[0];
                len = len & 0xff;
                len = len + 2;
                if ((len <= 10 || len > 256))
                {
                    // The line is drained before the NAK, so the unread bytes of the rejected
                    // block are not taken as line control.
                    this.btpCompletion();
                    this.carrier.Send(NAK);
                    driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeNAK, new byte[] { NAK });

                    SecsError err = new SecsError("btpReceive got length invalid", (int)SecsDriver.errorCode.SecsILengthInvalid);
                    driver.addSecsError(err);

                }
                else
                {
                    MemoryStream stream = new MemoryStream();
                    if (!readByteWithTimeOut(stream, len, driver.T1, 100))
                    {
                        carrier.Send(NAK);
                        driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeNAK, new byte[] { NAK });

                        SecsError err = new SecsError("btpReceive T1 Timeout", (int)SecsDriver.errorCode.secsIT1Timeout);
                        driver.addSecsError(err);
                    }
                    else
                    {
                        byte[] readBytes = stream.ToArray();
                        driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeMsg, readBytes);

                        // A 16-bit sum of every byte except the two trailing checksum bytes,
                        // wrapping at 0xffff: for header and data bytes summing to 0x1234, the
                        // block must end with 0x12, 0x34.
                        int checksum = 0;
                        for (int i = 0; i < readBytes.Length - 2; i++)
                        {
                            checksum = (checksum + (readBytes[i])) & 0xffff;
                        }
                        // On a little-endian machine checksumbyte[0] is the low byte and is
                        // compared with the last byte received, so the checksum arrives high byte
                        // first.
                        byte[] checksumbyte = BitConverter.GetBytes(checksum);
                        if ((checksumbyte[0] == readBytes[readBytes.Length - 1]) && (checksumbyte[1] == readBytes[readBytes.Length - 2]))
                        {
                            // The monitor entry is typed DataTypeACK whichever of ACK or NAK is
                            // sent.
                            byte[] reply = new byte[] { this.messageReceiveAlgorithm(readBytes) ? ACK : NAK };
                            this.carrier.Send(reply);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeACK, reply);
                        }
                        else
                        {
                            this.btpCompletion();
                            this.carrier.Send(NAK);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeNAK, new byte[] { NAK });

                            SecsError err = new SecsError("btpReceive Checksum error", (int)SecsDriver.errorCode.secsIChecksumErr);
                            driver.addSecsError(err);
                        }
                    }
                }
            }
        }

        // return true if it consumes data block, otherwise false
        private bool messageReceiveAlgorithm(byte[] block)
        {
            // A false result makes btpReceive answer NAK and a true result ACK. The checks run in
            // a fixed order: device ID, then duplicate, then assembly, either interleaved or as a
            // single message.
            logger.Debug("MRA: Enter:");
            // ByteValue copies only the first 10 bytes of the block, so data and checksum do not
            // affect the header.
            SecsHeader header = new SecsHeader();
            header.ByteValue = block;
            logger.Debug("MRA: SecsHeader Value:" + header);
            // DeviceID leaves out the top bit of header byte 0, the Direction bit, so the
            // comparison uses the 15-bit ID alone.
            if (header.DeviceID != driver.DeviceID)
            {
                logger.Debug("MRA:wrong Device ID: current:" + driver.DeviceID + " receive:" + header.DeviceID + ", Exit");
                SecsError err = new SecsError("MRA receive wrong deviceID", (int)SecsDriver.errorCode.secsIDeviceIDWrong);
                driver.addSecsError(err);
                return false;
            }
            // A duplicate has all 10 header bytes equal to those of the last accepted block,
            // system bytes and block number included. Only the non-interleave branch sets
            // lastBlockHeader, and it clears it after a last block, so this matches only while a
            // multi-block message is in transfer in that mode. It runs before
            // isSecsIExpectedBlock, which would reject a resent block 2 because it expects block
            // 3.
            if (lastBlockHeader != null && lastBlockHeader.CompareTo(header) == true)
            {
                if (driver.AllowtDuplicatedBlocks)
                {
                    logger.Debug("MRA: driver setup allow duplicated block, receive ducplicated block");
                    // The first copy was already taken, so the resent one is acknowledged and dropped.
                    return true;
                }
                else
                {
                    logger.Debug("MRA: driver setup does not allow duplicated block, receive ducplicated block, Exit");
                    SecsError err = new SecsError("MRA receive ducplicated block(not allow)", (int)SecsDriver.errorCode.secsIDuplicatedBlockNotAllow);
                    driver.addSecsError(err);
                    return false;
                }
            }

            // With interleave, several messages may be in transfer at once, so each block after
            // the first is matched to its transaction through the transaction manager rather than
            // through lastTransaction.
            if (driver.AllowInterleave == true)
            {//allow Interleaving
                logger.Debug("MRA:Interleave Driver allowInterLeave, start processing");
                // Block 1 starts a message. An odd function (primary) gets a new transaction from
                // the library. An even one must be matched by getOpenSecondaryTransactionForBlock
                // to an open transaction; without a match a warning is raised and the block is
                // NAKed.
                if (header.BlockNumber == 1)
                {
                    logger.Debug("MRA:Interleave Header Block num = 1");

                    SecsTransaction trans = null;

                    if (header.IsPrimary)
                    {
                        trans = createNewTransaction(header);
                        logger.Debug("MRA:Interleave set transaction active to PrimaryIn");
                        trans.Active = SecsTransaction.ActiveType.PrimaryIn;
                    }
                    else
                    {
                        trans = driver.TransactionManager.getOpenSecondaryTransactionForBlock(header);
                        logger.Debug("MRA:Interleave set transaction active to SecondaryIn");
                        if (trans != null)
                            trans.Active = SecsTransaction.ActiveType.SecondaryIn;
                        else
                        {
                            SecsWarning warning = new SecsWarning("messageReceiveAlgorithm", (int)SecsDriver.warningCode.SecsIRecvInvalidTrans);
                            driver.addSecsWarning(warning);
                            return false;
                        }
                    }
                    trans.addBlock(block);

                    if (header.IsLastBlock == true)
                    {
                        logger.Debug("MRA:Interleave Transaction is first block and also last block!, add all block to message");
                        trans.ReceiveLastBlock();
                        if (header.IsPrimary)
                        {
                            // A primary whose message needs a reply is added to the transaction
                            // manager before delivery; one that needs none is only delivered.
                            if (trans.ActiveMessage.NeedReply)
                            {
                                driver.TransactionManager.Add(trans);
                            }
                            driver.addPrimaryIn(trans);
                        }
                        else
                        {
                            
                            driver.addSecondaryIn(trans);
                            trans.State = SecsTransaction.TransactionState.Completed;
                        }
                    }
                    else
                    {
                        logger.Debug("MRA:Interleave Trasnaction is first block and not last block, add message to transcationList, set state to Receiving");
                        // Adding the partly received transaction to the manager is what lets the
                        // getOpen...ForBlock lookups below find it for later blocks.
                        trans.State = SecsTransaction.TransactionState.Receiving;
                        driver.TransactionManager.Add(trans);
                    }
                }
                else
                {
                    logger.Debug("MRA:Interleave receive byte is not fist block, search in opentransactionlist");
                    SecsTransaction trans = null;
                    // Function parity again tells primary from secondary: function 13 is looked up
                    // among open primaries, function 14 among open secondaries.
                    if (header.Function % 2 != 0)
                    {
                        trans = driver.TransactionManager.getOpenPrimaryTransactionForBlock(header);
                    }
                    else
                    {
                        trans = driver.TransactionManager.getOpenSecondaryTransactionForBlock(header);
                    }

                    if (trans != null)
                    {
                        logger.Debug("MRA:Interleave Trasnaction found ! add block to transaction");
                        trans.addBlock(block);

                        if (header.IsLastBlock == true)
                        {
                            logger.Debug("MRA:Interleave Transaction is last block, receive block to message");
                            trans.ReceiveLastBlock();
                            if (header.IsPrimary)
                            {
                                logger.Debug("MRA:Interleave set transaction active to PrimaryIn");
                                trans.Active = SecsTransaction.ActiveType.PrimaryIn;
                                if (trans.NeedReply)
                                {
                                    driver.TransactionManager.Add(trans);
                                }
                                driver.addPrimaryIn(trans);
                            }
                            else
                            {
                                logger.Debug("MRA:Interleave set transaction active to SecondaryIn");
                                trans.Active = SecsTransaction.ActiveType.SecondaryIn;
                                driver.addSecondaryIn(trans);
                                trans.State = SecsTransaction.TransactionState.Completed;
                            }
                            logger.Debug("MRA:Interleave set transaction state to completed");
                        }
                        else
                        {
                            logger.Debug("MRA:Interleave Transaction is not last block ... continue");
                        }
                    }

                }
            }
            else
            {
                logger.Debug("MRA:NonInterleave Driver setting does not allow Interleave, only one block at a time");
                // Without interleave and with no message in transfer, only a block 1 is accepted,
                // and it becomes the message tracked by lastBlockHeader and lastTransaction.
                if (lastBlockHeader == null)
                {
                    logger.Debug("MRA:NonInterleave no previous block, expecting first block");
                    if (header.BlockNumber != 0x01)
                    {
                        logger.Debug("MRA:NonInterleave no previous block, expecting first block but receieve block:" + header.BlockNumber + ", Exiting");

                        SecsError err = new SecsError("MRA receive wrong block(expecting first block)", (int)SecsDriver.errorCode.secsIWrongBlock);
                        driver.addSecsError(err);
                        return false;
                    }
                    SecsTransaction trans = header.IsPrimary ? createNewTransaction(header) : driver.TransactionManager.getOpenSecondaryTransactionForBlock(header);
                    logger.Debug("MRA:NonInterleave set lastblockheader and lasttransaction to:" + header);
                    lastBlockHeader = header;
                    lastTransaction = trans;

                    if (header.IsPrimary)
                    {
                        logger.Debug("MRA:NonInterleave set Active message to Primary");
                        trans.Active = SecsTransaction.ActiveType.PrimaryIn;
                    }
                    else
                    {
                        logger.Debug("MRA:NonInterleave set Active message to Secondary");
                        trans.Active = SecsTransaction.ActiveType.SecondaryIn;
                    }

                    logger.Debug("MRA:NonInterleave add Block to transaction");
                    trans.addBlock(block);

                    // A single-block message is delivered at once and both tracking fields are
                    // cleared, so the next block must again be a block 1.
                    if (header.IsLastBlock == true)
                    {
                        logger.Debug("MRA:NonInterleave is last block, call block to message");
                        trans.ReceiveLastBlock();


                        if (header.IsPrimary)
                        {
                            driver.addPrimaryIn(trans);
                        }
                        else
                        {
                            driver.addSecondaryIn(trans);
                        }
                        logger.Debug("MRA:NonInterleave set lastblockheader and lasttransaction to null");
                        lastBlockHeader = null;
                        lastTransaction = null;
                    }
                    else
                    {
                        logger.Debug("MRA:NonInterleave Not last block ! add transaction to transactionList");
                        // Not the last block: the transaction is registered with the manager, and
                        // later blocks still reach it through lastTransaction.
                        driver.TransactionManager.Add(trans);
                    }

                }
                else
                {
                    logger.Debug("MRA:NonInterleave receive blocknum:" + header.BlockNumber);
                    // A following block must match the previous one in stream, function, system
                    // bytes and device ID and carry the next block number. lastBlockHeader then
                    // moves forward, so block 3 is checked against block 2.
                    if (isSecsIExpectedBlock(header))
                    {
                        logger.Debug("MRA:NonInterleave receive expected block !");
                        lastTransaction.addBlock(block);
                        lastBlockHeader = header;
                        if (header.IsLastBlock)
                        {
                            logger.Debug("MRA:NonInterleave is last block, call block to message and lastblock/lastransaction to null");
                            lastTransaction.ReceiveLastBlock();
                            if (header.IsPrimary)
                            {
                                driver.addPrimaryIn(lastTransaction);
                            }
                            else
                            {
                                driver.addSecondaryIn(lastTransaction);
                            }
                            lastTransaction = null;
                            lastBlockHeader = null;
                            logger.Debug("MRA:NonInterleave Exit");
                            return true;
                        }
                        else
                        {
                            logger.Debug("MRA:NonInterleave is not last block, blocknum:" + header.BlockNumber);
                        }
                    }
                    else
                    {
                        logger.Debug("MRA:NonInterleave Receive incorrect SecsIBlock, lastHeader:" + lastBlockHeader + ", receive header:" + header);
                        SecsError err = new SecsError("MRA receive incorrect SecsIBlock, lastHeader:" + lastBlockHeader + ", receive header:" + header, (int)SecsDriver.errorCode.secsIInvalidBlock);
                        // Clearing both fields drops the partly received message: the next block
                        // accepted must be a block 1 again.
                        lastBlockHeader = null;
                        lastTransaction = null;

                        driver.addSecsError(err);
                        logger.Debug("MRA:NonInterleave Exit");
                        return false;
                    }

                }
            }
            logger.Debug("MRA:Exit");
            return true;
        }


        /// <summary>
        /// Gets an empty transaction for the message type named by the header (for stream 1,
        /// function 13 the key is S1F13) and sets it up from the header. Stream leaves out the
        /// reply bit, so the key is the same whether that bit is set or clear.
        /// </summary>
        private SecsTransaction createNewTransaction(SecsHeader header)
        {
            logger.Debug(driver.Library.Name);
            SecsTransaction trans = driver.Library.GetTransaction("S" + header.Stream + "F" + header.Function);
            trans.Init(header);
            return trans;
        }

        private void btpFailSend()
        {
        }

        /// <summary>
        /// Sends one block of the manager's current request, with up to RetryLimit attempts. Each
        /// attempt sends ENQ and waits T2 for EOT. If the peer answers with its own ENQ, the host
        /// gives way: it sends EOT, receives the peer's block and returns, and its request waits
        /// for a later pass. The equipment side instead waits another T2 for EOT. After EOT, the
        /// length byte and block are sent and ACK is awaited within T2. With RetryLimit 3 and no
        /// ACK, three ENQs go out before request.sendFail(); with RetryLimit 0 it fails at once.
        /// </summary>
        private void btpLineControl()
        {
            try
            {
                int tryTime = 0;
                bool success = false;
                byte[] receiveByte = new byte[1];
                int retry = driver.RetryLimit;
                SecsTransaction request = driver.TransactionManager.getRequest();

                while (tryTime < retry)
                {
                    tryTime++;
                    // Each try, also after a T2 timeout or a block without ACK, asks for the line.
                    carrier.Send(ENQ);
                    driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeENQ, new byte[] { ENQ });
                    success = readByteWithTimeOut(receiveByte, driver.T2, 100);
                    if ((success) && (receiveByte[0] == ENQ))
                    {
                        try
                        {
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeENQ, new byte[] { ENQ });
                            if (driver.IsSecsHost)
                            {
                                carrier.Send(EOT);
                                driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeEOT, new byte[] { EOT });

                                btpReceive();
                                return;
                            }
                            success = readByteWithTimeOut(receiveByte, driver.T2, 100);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                    }
                    if ((success) && (receiveByte[0] == EOT))
                    {
                        driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeEOT, new byte[] { EOT });
                        try
                        {
                            // A block counter of 0 makes setupSecsIBlock build the blocks before
                            // the current one is taken; a failed attempt that steps the counter
                            // back from 1 brings it to 0 again.
                            if (request.currentBlockNum == 0)
                            {
                                request.setupSecsIBlock();
                            }
                            byte[] send = request.getCurrentBlockWithCheckSum();
                            SecsHeader header = new SecsHeader();
                            header.ByteValue = send;
                            // The length byte is the block size without the two checksum bytes: a
                            // 10-byte header with 20 data bytes gives a 32-byte array and a length
                            // byte of 30.
                            carrier.Send((byte)(send.Length - 2));
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeLength, new byte[] { (byte)(send.Length - 2) });
                            carrier.Send(send);

                            // The monitor gets the sent block in three parts: the 10 header bytes,
                            // the data between header and checksum, and the 2 checksum bytes.
                            byte[] sendData = new byte[10];
                            Buffer.BlockCopy(send, 0, sendData, 0, 10);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeHeader, sendData);
                            sendData = new byte[send.Length - 10 - 2];
                            Buffer.BlockCopy(send, 10, sendData, 0, send.Length - 12);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeMsg, sendData);
                            sendData = new byte[2];
                            Buffer.BlockCopy(send, send.Length - 2, sendData, 0, 2);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeChecksum, sendData);

                            receiveByte[0] = 0;
                            success = readByteWithTimeOut(receiveByte, driver.T2, 100);
                            if ((success) && (receiveByte[0] == ACK))
                            {
                                driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeACK, new byte[] { ACK });
                                // After the final block the request is either completed or, when
                                // the header's reply bit is set, left waiting for the reply with
                                // its block counter reset to 0. An outgoing primary also starts
                                // the T3 reply timer.
                                if ((request.currentBlockNum == request.totalSendBlockNum))
                                {
                                    if (!header.Reply)
                                    {
                                        request.State = SecsTransaction.TransactionState.Completed;
                                    }
                                    else
                                    {
                                        request.State = SecsTransaction.TransactionState.Wait_For_Reply;
                                        request.currentBlockNum = 0;
                                    }
                                    if (request.Active == SecsTransaction.ActiveType.PrimaryOut)
                                    {
                                        driver.addPrimaryOut(request);
                                        request.startReplyTimer(driver.T3, 1000);
                                    }
                                    else
                                    {
                                        driver.addSecondaryOut(request);
                                    }
                                }
                                else
                                {
                                    // Not the final block: the counter moves on and control goes
                                    // back to btpIdle, so the next block goes out on a later pass
                                    // with a new ENQ.
                                    request.State = SecsTransaction.TransactionState.Sending;
                                    request.currentBlockNum++;
                                }
                                return;
                            }
                            else
                            {
                                // With no ACK or a different byte, the counter is stepped back
                                // before the next attempt.
                                request.currentBlockNum--;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                        }
                    }
                }
                // Reached only when every attempt ended without an ACK and without the host giving
                // way.
                request.sendFail();

            }
            catch (Exception e)
            {

                logger.Error(e);
            }
        }

        /// <summary>
        /// Body of the processing thread. Each pass is one poll of at most 100 ms. An ENQ from the
        /// peer is granted with EOT and one block is received; any other byte is reported as
        /// invalid with a warning; only a quiet poll lets a queued request be sent, so the peer's
        /// traffic always goes first. Exceptions are recorded as secsIError, and the loop goes on
        /// until stopProcessingThread is set.
        /// </summary>
        private void btpIdle()
        {
            while (!stopProcessingThread)
            {
                try
                {
                    byte[] receiveByte = new byte[1];
                    bool readable = readByteWithTimeOut(receiveByte, 0, 100, false);

                    if (readable)
                    {
                        if (receiveByte[0] == ENQ)
                        {
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeENQ, receiveByte);
                            carrier.Send(EOT);
                            driver.addDataMonitorIn(false, (int)SecsDriver.dataType.DataTypeEOT, new byte[] { EOT });
                            btpReceive();
                        }
                        else
                        {
                            driver.addDataMonitorIn(true, (int)SecsDriver.dataType.DataTypeInvalid, receiveByte);
                            driver.addSecsWarning(new SecsWarning("Btp_idle no expected ENQ receive", (int)SecsDriver.warningCode.secsIDataNotExpect));

                        }
                    }
                    else
                    {
                        if (driver.TransactionManager.hasRequest())
                        {
                            btpLineControl();
                        }
                    }
                }
                catch (Exception e)
                {
                    driver.addSecsError(new SecsError("BTP_IDLE Error", (int)SecsDriver.errorCode.secsIError));
                    logger.Debug(e);
                }

            }

        }

        /// <summary>
        /// Returns the byte's value from 0 to 255 as an int: for 0x85 the top bit is 1, 0x85 &amp;
        /// 0x7f is 5, and 128 + 5 = 133 equals 0x85.
        /// </summary>
        private int unsignByte(byte b)
        {
            int a = (byte)(b >> 7);
            if (a == 0)
            {
                return b;
            }
            else
            {
                a = (byte)(b & 0x7f);
                return 128 + a;
            }
        }

        /// <summary>
        /// Names the four line control bytes, the same values as the ENQ, EOT, ACK and NAK fields;
        /// any other byte shows as Unrecognize: with its decimal value.
        /// </summary>
        private string mapkey(byte b)
        {
            switch (b)
            {
                case 0x05: return "ENQ";
                case 0x04: return "EOT";
                case 0x06: return "ACK";
                case 0x15: return "NAK";
                default: return "Unrecognize:" + b;
            }
        }

        /// <summary>
        /// Needs lastBlockHeader to be set, which holds whenever the non-interleave branch calls
        /// it. BlockNumber leaves out the last-block bit, so a final block numbered 3 after block 2
        /// passes.
        /// </summary>
        private bool isSecsIExpectedBlock(SecsHeader header)
        {
            if ((lastBlockHeader.Stream != header.Stream) || (lastBlockHeader.Function != header.Function))
            {
                return false;
            }
            for (int i = 0; i < 4; i++)
            {
                if (lastBlockHeader.SystemByte[i] != header.SystemByte[i])
                {
                    return false;
                }
            }
            if (header.DeviceID != driver.DeviceID)
            {
                return false;
            }
            if (header.BlockNumber != (lastBlockHeader.BlockNumber + 1))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only queues the transaction. The block transfer happens later on the processing thread,
        /// when btpIdle finds the request, so the call returns before anything is sent.
        /// </summary>
        internal override void Send(SecsTransaction trans)
        {
            driver.TransactionManager.Add(trans);
        }
        #region Implement IDisposable old style
        private bool isDisposed = false;

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops and joins the processing thread and drops the receive state. If the port was never
        /// opened, Join fails on the null thread and the error is logged. The logger is set to null
        /// only after that catch has used it.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        stopProcessingThread = true;
                        processingThread.Join();
                        processingThread = null;
                        lastBlockHeader = null;
                        lastTransaction = null;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                }
            }

            logger = null;
            driver = null;
            isDisposed = true;
        }
        #endregion

    }
}
