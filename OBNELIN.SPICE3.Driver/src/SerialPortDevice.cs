using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.IO.Ports;

namespace OBNELIN.SPICE3.Driver
{
    public class SerialPortDevice : IDisposable

    {
        public static SerialPortDevice Instance { get; } = new SerialPortDevice();

        private System.IO.Ports.SerialPort _SerialPort = new System.IO.Ports.SerialPort();

        /// <summary>
        /// Gets or sets whether the serial port is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }



        /// <summary>
        /// Any open port is closed first, so a repeated Init reconfigures it. When disabled, the
        /// port stays closed and all transmit and receive calls throw IOException.
        /// </summary>
        public void Init( string portName, SerialPortConfig spc)
        {
            IsEnabled = spc.Enabled;

            if ( _SerialPort.IsOpen )
                _SerialPort.Close();

            if (IsEnabled)
            {
                _SerialPort.PortName    = portName;
                _SerialPort.BaudRate    = spc.BaudRate;
                _SerialPort.Parity      = spc.Parity;
                _SerialPort.DataBits    = spc.DataBits;
                _SerialPort.StopBits    = spc.StopBits;
                _SerialPort.Handshake   = spc.Handshake;
                _SerialPort.WriteTimeout    = spc.WriteTimeout;
                _SerialPort.ReadTimeout     = spc.ReadTimeout;
                _SerialPort.NewLine         = spc.NewLine;
                _SerialPort.Open();
            }
        }


        #region Initialization/shutdown ----------------------

        /// <summary>
        /// Close device.
        /// </summary>
        public void Dispose()
        { 
            // Dispose leaves the shared Instance unusable for the rest of the process.
            _SerialPort.Close();
            _SerialPort.Dispose();
        }

        #endregion


        #region Transmit/Verify/Receive -----------------------

        /// <summary>
        /// Sends a string message.
        /// </summary>
        /// <param name="value"></param>
        public void TransmitString( string value )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.Write( value );
        }


        /// <summary>
        /// Sends a string message.
        /// </summary>
        /// <param name="value"></param>
        public void TransmitLine( string value )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.WriteLine( value );
        }


        /// <summary>
        /// Sends as byte array.
        /// </summary>
        /// <param name="value"></param>
        public void TransmitBytes( byte[] value )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.Write( value, 0, value.Length );
        }




        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="response">the message received from the RS232 port.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        private bool tryVerifyResponseString( out string response, string value, string goodResponse )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.Write( value );

            // Reads exactly as many chars as the expected response has, so extra trailing input
            // stays in the buffer for the next read.
            int count = goodResponse.Length;
            char[] raw = new char[count];
            int readCount = 0;
            // Loops because Read may return fewer chars than asked. ReadTimeout bounds each wait,
            // and a timeout throws instead of returning false.
            while ( readCount < count )
            {
                int readNow = _SerialPort.Read( raw, readCount, count - readCount );
                readCount += readNow;
            }

            response = new string( raw );

            // Ordinal, case-sensitive comparison.
            return response.Equals( goodResponse );
        }


        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        public bool TryVerifyResponseString( string value, string goodResponse )
        {
            string response;
            return tryVerifyResponseString( out response, value, goodResponse );
        }


        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        public void VerifyResponseString( string value, string goodResponse )
        {
            string response;
            if (!tryVerifyResponseString( out response, value, goodResponse ))
            {
                throw new BadResponseException( string.Format( "Expected: '{0}', got: '{1}'", goodResponse, response ) );
            }
        }




        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="response">the message received from the RS232 port.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        private bool tryVerifyResponseLine( out string response, string value, string goodResponse )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.WriteLine( value );
            // ReadLine strips the NewLine configured in Init, so goodResponse must not include it.
            response = _SerialPort.ReadLine();

            return response.Equals( goodResponse );
        }


        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        public bool TryVerifyResponseLine( string value, string goodResponse )
        {
            string response;
            return tryVerifyResponseLine( out response, value, goodResponse );
        }


        /// <summary>
        /// Sends a string message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the string message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        public void VerifyResponseLine( string value, string goodResponse )
        {
            string response;
            if (!tryVerifyResponseLine( out response, value, goodResponse ))
            {
                throw new BadResponseException( string.Format( "Expected: '{0}', got: '{1}'", goodResponse, response ) );
            }
        }



        /// <summary>
        /// Sends a byte array message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the message to send.</param>
        /// <param name="response">the message received from the RS232 port.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        private bool tryVerifyResponseBytes( out byte[] response, byte[] value, byte[] goodResponse )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            _SerialPort.Write( value, 0, value.Length );

            int count = goodResponse.Length;
            response = new byte[count];
            int readCount = 0;
            while ( readCount < count )
            {
                int readNow = _SerialPort.Read( response, readCount, count - readCount );
                readCount += readNow;
            }

            // Compares the arrays element by element, not by reference.
            return StructuralComparisons.StructuralEqualityComparer.Equals( response, goodResponse );
        }


        /// <summary>
        /// Sends a byte array message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        /// <returns><see langword="true"/> if the received message matches the expected message.</returns>
        public bool TryVerifyResponseBytes( byte[] value, byte[] goodResponse )
        {
            byte[] response;
            return tryVerifyResponseBytes( out response, value, goodResponse );
        }


        /// <summary>
        /// Sends a byte array message and compares the response against the expected response.
        /// </summary>
        /// <param name="value">the message to send.</param>
        /// <param name="goodResponse">the expected message to receive from the RS232 port.</param>
        public void VerifyResponseBytes( byte[] value, byte[] goodResponse )
        {
            byte[] response;
            if (!tryVerifyResponseBytes( out response, value, goodResponse ))
            {
                throw new BadResponseException(
                    string.Format( "Expected: '{0}', got: '{1}'", BitConverter.ToString( goodResponse ).Replace( "-", " " ), BitConverter.ToString( response ).Replace( "-", " " ) ) );
            }
        }





        /// <summary>
        /// Reads data from communication interface.
        /// </summary>
        /// <returns>Data read from communication interface.</returns>
        public string ReceiveString( int readCount )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            // A count of 0 returns an empty result without reading. A negative count makes the
            // array allocation throw.
            int count = readCount;
            char[] raw = new char[count];
            int readTotal = 0;
            while ( readTotal < count )
            {
                int readNow = _SerialPort.Read( raw, readTotal, count - readTotal );
                readTotal += readNow;
            }

            return new string( raw );
        }


        /// <summary>
        /// Reads a line from communication interface.
        /// </summary>
        /// <returns>Data read from communication interface.</returns>
        public string ReceiveLine( )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            return _SerialPort.ReadLine();
        }



        /// <summary>
        /// Reads raw data from communication interface.
        /// </summary>
        /// <returns>Raw data read from communication interface.</returns>
        public byte[] ReceiveBytes( int readCount )
        {
            if (!IsEnabled)
                throw new IOException("Serial Port is not enabled!");

            int count = readCount;
            byte[] raw = new byte[count];
            int readTotal = 0;
            while ( readTotal < count )
            {
                int readNow = _SerialPort.Read( raw, readTotal, count - readTotal );
                readTotal += readNow;
            }

            return raw;
        }

        #endregion
    }
}
