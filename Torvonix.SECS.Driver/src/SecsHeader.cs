using System;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Structures of the 10 Byte secs-i Header
    /// </summary>
    public class SecsHeader
    {
        #region Fields
        /// <summary>
        /// Stream number
        /// </summary>
        private int stream;
        /// <summary>
        /// Function number
        /// </summary>
        private int function;
        /// <summary>
        /// Data in the upper of DeviceID
        /// </summary>
        private int uDeviceID;
        /// <summary>
        /// Data in the Lower of DeviceID
        /// </summary>
        private int lDeviceID;
        /// <summary>
        /// Data in the DeviceID
        /// </summary>
        private int deviceID;
        /// <summary>
        /// Data in the LowerBlockNumber
        /// </summary>
        private int lBlockNumber;
        /// <summary>
        /// Data in the UpperBlockNumber
        /// </summary>
        private int uBlockNumber;
        /// <summary>
        /// Data in the BlockNumber
        /// </summary>
        private int blockNumber;
        /// <summary>
        /// Data in the SecsHeader as byte array
        /// </summary>
        private byte[] headerByte;
        #endregion

        #region Constructor

        /// <summary>
        /// constructor
        /// </summary>
        public SecsHeader()
        {
            // The header is always exactly 10 bytes; every accessor indexes 0 to 9 without
            // checking the length.
            headerByte = new byte[10];
        }
        #endregion

        #region Accessors

        /// <summary>
        /// set/get the headerByte as byte array
        /// </summary>
        public byte[] ByteValue
        {
            get
            {
                // Returns a copy, so changing the returned array never changes this header.
                byte[] b = new byte[10];
                for (int j = 0; j < 10; j++)
                {
                    b[j] = headerByte[j];
                }
                return b;
            }
            set
            {
                // Only the first 10 bytes are taken, so a whole received block (header, data,
                // checksum) can be assigned here. A shorter array throws IndexOutOfRangeException.
                for (int j = 0; j < 10; j++)
                {
                    headerByte[j] = (byte)(value[j] & 0xff);
                }
            }
        }
        /// <summary>
        /// Get Device ID from the highest 2 Byte 
        /// </summary>
        /// <returns>Int value of the DeviceID</returns>
        public int DeviceID
        {
            get
            {
                // Byte 0 is the high byte and byte 1 the low byte, with the top bit of byte 0
                // masked off because it is the direction bit. For example, bytes 0x80 0x01 give
                // device ID 1.
                return getByteXY(1, 0);
            }
            set
            {
                // Only 15 bits are stored, and the direction bit in byte 0 is cleared, so set
                // DeviceID before Direction.
                setByteXY(value, 0, 1);
            }
        }

        /// <summary>
        /// Get the Upper of DeviceID
        /// </summary>
        /// <returns>int value of UpperDeviceID</returns>
        public int UpperDeviceID
        {
            get
            {
                // This is the raw byte and still includes the direction bit, so it can differ from
                // the high part of DeviceID.
                return headerByte[0];
            }
        }

        /// <summary>
        /// Get the Lower of DeviceID
        /// </summary>
        /// <value>int value from 0-255</value>
        public int LowerDeviceID
        {
            get
            {
                return headerByte[1];
            }
        }

        /// <summary>
        /// int value of BlockNumber from secs-i header
        /// </summary>
        public int BlockNumber
        {
            // Bytes 4 and 5 hold the block number, with the top bit of byte 4 excluded because it
            // is the last-block flag. For example, 0x80 0x02 gives block 2.
            get { return getByteXY(5, 4); }
            // This also clears the last-block bit in byte 4, so set it before IsLastBlock.
            set { setByteXY(value, 4, 5); }
        }

        /// <summary>
        /// Upper Byte of BlockNumber
        /// </summary>
        /// <returns>Integer</returns>
        public int UpperBlockNumber
        {
            // This is the raw byte, including the last-block bit.
            get { return (headerByte[4]); }
        }

        /// <summary>
        /// Lower byte of BlockNumber
        /// </summary>
        /// <returns>Integer</returns>
        public int LowerBlockNumber
        {
            get { return (headerByte[5]); }
        }

        /// <summary>
        /// int value of Stream
        /// </summary>
        public int Stream
        {
            // The top bit of byte 2 is the reply flag and is excluded here.
            get { return (headerByte[2] & 0x7f); }
            // The whole byte is overwritten, which clears the reply bit, so set Stream before
            // Reply.
            set { headerByte[2] = (byte)value; }
        }

        /// <summary>
        /// int value of Function
        /// </summary>
        public int Function
        {
            get { return (headerByte[3]); }
            set
            {
                headerByte[3] = (byte)value;
            }
        }

        /// <summary>
        /// Get SystemByte as a byte array
        /// </summary>
        public byte[] SystemByte
        {
            get
            {
                byte[] systemByte = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    systemByte[i] = headerByte[6 + i];
                }
                return systemByte;
            }
            set
            {
                int len;
                // Longer arrays are cut to 4 bytes. Shorter arrays leave the remaining system
                // bytes unchanged.
                if (value.Length > 4)
                    len = 4;
                else
                    len = value.Length;

                for (int i = 0; i < len; i++)
                {
                    headerByte[6 + i] = value[i];
                }
            }
        }

        /// <summary>
        /// Return SystemByte as hex string.
        /// </summary>
        public string SystemByteString
        {
            get
            {
                return BitConverter.ToString(SystemByte);
            }
        }
        /// <summary>
        /// Get currentt Direction
        /// </summary>
        /// <returns>int value of Direction</returns>
        public int Direction
        {
            // Returns 0 or 1. Because byte is unsigned there is no sign extension.
            get { return headerByte[0] >> 7; }
            set
            {
                // Values other than 0 or 1 are ignored and leave the bit as it was.
                if (value == 1)
                {
                    headerByte[0] = (byte)(headerByte[0] | 0x80);
                }
                else if (value == 0)

                {
                    headerByte[0] = (byte)(headerByte[0] & 0x7f);
                }
            }
        }

        /// <summary>
        /// Get Reply flag
        /// </summary>
        /// <returns>whether reply</returns>
        public bool Reply
        {
            get
            {

                // The reply flag is the top bit of the stream byte.
                if (headerByte[2] >> 7 == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            set
            {

                if (value == true)
                {
                    headerByte[2] = (byte)(headerByte[2] | 0x80);
                }
                else
                {
                    headerByte[2] = (byte)(headerByte[2] & 0x7f);
                }

            }
        }

        /// <summary>
        /// Check whether the block is the last block.
        /// </summary>
        /// <returns>true for last block</returns>
        public bool IsLastBlock
        {
            get
            {
                // The last-block flag is the top bit of the upper block-number byte.
                if ((headerByte[4] >> 7) == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (value == true)
                {
                    headerByte[4] = (byte)(headerByte[4] | 0x80);
                }
                else
                {
                    headerByte[4] = (byte)(headerByte[4] & 0x7f);
                }
            }
        }
        #endregion
        #region Methodss

        /// <summary>
        /// Set SecsHeader from multiple object
        /// </summary>
        public void setHeader(int deviceID, int stream, int function, int blockNumber, int direction, bool reply, bool lastBlock, byte[] systemByte)
        {
            // Clearing first means no flag or system byte is left over from earlier use.
            CleanUp();
            // The order matters: DeviceID, Stream and BlockNumber each overwrite the byte that
            // holds a flag bit, so the flags must be set after them.
            DeviceID = deviceID;

            Stream = stream;
            Function = function;
            BlockNumber = blockNumber;
            Direction = direction;
            Reply = reply;
            IsLastBlock = lastBlock;
            SystemByte = systemByte;
        }

        private int getByteXY(int lowIndex, int highIndex)
        {
            byte[] b = new byte[2];
            // Little-endian layout: b[0] is the low byte and b[1] the high byte. The 0x7f mask
            // keeps the result in 0 to 32767.
            b[0] = (byte)(headerByte[lowIndex] & 0xff);
            b[1] = (byte)(headerByte[highIndex] & 0x7f);
            return BitConverter.ToInt16(b, 0);
        }

        private void setByteXY(int value, int highIndex, int lowIndex)
        {
            // GetBytes is little-endian here, so b[0] is the low byte. Bits above bit 14 are
            // discarded; for example, 0x8001 is stored as 1.
            byte[] b = BitConverter.GetBytes(value);
            headerByte[lowIndex] = b[0];
            headerByte[highIndex] = (byte)(b[1] & 0x7f);
        }

        /// <summary>
        /// CleanUp all header Attribute
        /// </summary>
        public void CleanUp()
        {
            // Replaces the array instead of clearing it, so arrays returned earlier from ByteValue
            // are unaffected.
            headerByte = new byte[10];
        }

        /// <summary>
        /// string of secsheader
        /// </summary>
        public override string ToString()
        {
            string s = "";
            s = "DeviceID:" + DeviceID + " (U:" + UpperDeviceID + " L:" + LowerDeviceID + ") ";
            s += "Stream:" + Stream + " function:" + Function + " ";
            s += "BlockNumber:" + BlockNumber + " (U:" + UpperBlockNumber + " L:" + LowerBlockNumber + ") ";
            s += "Direction:" + Direction + " NeedReply:" + Reply.ToString() + " IsLastBlock:" + IsLastBlock.ToString() + " isPrimary:" + IsPrimary.ToString();
            s += "SystemByte:" + BitConverter.ToString(SystemByte);
            return s;
        }

        /// <summary>
        /// Compare the given SecsHeader with this one
        /// </summary>
        /// <param name="header">SecsHeader</param>
        /// <returns>Whether the given SecsHeader is equal to this one</returns>
        public bool CompareTo(SecsHeader header)
        {
            // Compares all 10 bytes, including the flags and system bytes. A null header or a
            // short array counts as not equal.
            try
            {
                byte[] otherBytes = header.ByteValue;
                for (int i = 0; i < 10; i++)
                {
                    if (otherBytes[i] != headerByte[i])
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary> 
        /// Determine whether the message is a primary message.
        /// An odd function number marks a primary message, an even one a secondary message.
        /// </summary>
        /// <returns>true for primary, false for secondary</returns>
        public bool IsPrimary
        {
            get
            {
                // Bit 0 of the function byte tells them apart; for example, F1 is primary and F2
                // is secondary.
                if ((headerByte[3] & 0x01) == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion
    }
}
