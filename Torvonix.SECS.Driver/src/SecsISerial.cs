/*
 * Carries SECS-I bytes over a serial port. The port name is set at construction, the baud rate is
 * read from the driver when the port opens, and reads, writes and the count of waiting bytes go
 * straight to the SerialPort. Connection state lives in its own isConnected field, which
 * IsConnected returns.
 */
using System;
using System.IO.Ports;
using log4net;

namespace Torvonix.SECS.Driver
{
    internal class SecsISerial : SecsICarrier
    {
        private SecsDriver driver;
        private string portName;
        #region constructor

        internal SecsISerial(string portName, SecsDriver driver)
        {
            this.driver = driver;
            serial = new SerialPort();
            serial.PortName = portName;
        }

        internal override bool IsConnected
        {
            get { return isConnected; }
        }
        #endregion

        #region implementation

        internal override bool OpenPort()
        {
            SecsError err;
            try
            {
                // The baud rate is applied just before Open, so a changed driver setting takes
                // effect on the next open. A failed open is recorded as secsIPortOpenFailed and
                // gives false.
                serial.BaudRate = driver.BaudRate;
                serial.Open();
                driver.addConnect();
                isConnected = true;
                return true;
            }
            catch (Exception)
            {
                err = new SecsError("Serial port:" + serial.PortName + " ", (int)SecsDriver.errorCode.secsIPortOpenFailed);
                driver.addSecsError(err);
                isConnected = false;
                return false;
            }
        }

        internal override void ClosePort()
        {
            serial.Close();
            isConnected = false;
        }

        #endregion

        #region util
        /// <summary>
        /// SecsI calls this only after available() is above 0, so SerialPort.Read returns at once
        /// with up to b.Length bytes instead of waiting. Each read also marks the port as
        /// connected.
        /// </summary>
        internal override int Receive(byte[] b)
        {
            isConnected = true;
            return serial.Read(b, 0, b.Length);
        }

        internal override void Send(byte[] b)
        {
            serial.Write(b, 0, b.Length);
        }

        internal override void Send(byte b)
        {
            serial.Write(new byte[] { b }, 0, 1);
        }

        internal override int available()
        {
            return serial.BytesToRead;
        }
        #endregion

        #region Private Fields
        private SerialPort serial = null;
        private bool isConnected = false;
        #endregion
    }
}
