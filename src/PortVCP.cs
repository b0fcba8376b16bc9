/*
 * A serial-port transport for VelviVelProtocol: Connect opens a named COM port (8 data bits, one
 * stop bit, no parity, RTS on by default), Send writes raw bytes, and Disconnect detaches and
 * releases the port. Each of these returns 0 on success and 1 on failure instead of throwing.
 * Incoming bytes arrive through SerialPort's DataReceived event, go to the delegate set with
 * SetDelegate, and are then written to the debug log. Connect must succeed before Send does
 * anything, and Disconnect swaps in a fresh unopened port so a later Connect starts clean.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace AlnoVia
{
    class PortVCP : VelviVelProtocol
    {
        /// <summary>
        /// Guards only the lazy creation of serialPort in Connect; the other members use the port
        /// without taking it.
        /// </summary>
        object Vcp_LockObject = new object();
        
        public string Vcp_Port = "COM1";
        public int Vcp_Baud = 115200;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;

        System.IO.Ports.SerialPort serialPort;
        public VelviVelDelegate.WhenReceivedData whenReceivedData;

        /// <summary>
        /// Only stores the settings; no port is touched until Connect.
        /// </summary>
        public PortVCP(string com,int baudRate)
        {
            Vcp_Port = com;
            Vcp_Baud = baudRate;
        }

        public void SetDelegate(VelviVelDelegate.WhenReceivedData receivedData)
        {
            whenReceivedData = receivedData;
        }

        public override UInt32 Connect()
        {
            lock (Vcp_LockObject)
            {
                if (serialPort == null)
                {
                    serialPort = new SerialPort();
                }
            }

            // An open port keeps its name, so Connect on it fails.
            if (serialPort.IsOpen)
            {
                return 1;
            }
            serialPort.PortName = Vcp_Port;
            serialPort.BaudRate = Vcp_Baud;
            serialPort.DataBits = DataBits;
            serialPort.StopBits = StopBits;
            serialPort.RtsEnable = true;
            // ReadTimeout affects Read calls, but the receive handler asks only for BytesToRead,
            // so it does not wait on it.
            serialPort.ReadTimeout = 1000;

            serialPort.Parity = Parity.None;
            // VCPドライバが知っているかどうかのチェック   
            
            if (Vcp_Searching() == true)
            {
                serialPort.PortName = Vcp_Port;
                serialPort.BaudRate = Vcp_Baud;
                // VCPポートオープン
                try
                {
                    // Both buffers are emptied right after opening so bytes left over from before
                    // the open are neither delivered nor sent.
                    serialPort.Open();
                    
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine("Error: VcpPortOpen() - " + e.ToString());
                    return 1;
                } // end catch
            }

            // When the port name is not in the system list, Open is never tried and this check
            // returns 1.
            if (serialPort.IsOpen == false)
            {
                return 1;
            }

            // The handler is attached only after a successful open; Disconnect detaches it.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(Serialport_DataReceived);

            return 0;
        }

        /// <summary>
        /// Exact, case-sensitive match against SerialPort.GetPortNames, so "com3" does not match
        /// "COM3".
        /// </summary>
        public bool Vcp_Searching()
        {
            var portnames = SerialPort.GetPortNames();
            foreach (var c in portnames)
            {
                if (Vcp_Port == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A port that is not open is left alone and 0 is returned; before any Connect serialPort
        /// is null, and the resulting exception makes it return 1.
        /// </summary>
        public override UInt32 Disconnect()
        {
            try
            {
                if (serialPort.IsOpen == true)
                {
                    // Unsubscribing with a new delegate instance works because delegates compare
                    // equal by target and method.
                    serialPort.DataReceived -= new SerialDataReceivedEventHandler(Serialport_DataReceived);
                    // Release runs on a pool thread so Disconnect returns at once; the port may
                    // still be open when it does. It is released through its own reference, and
                    // a Connect that follows gets a port object of its own.
                    var port = serialPort;
                    serialPort = new SerialPort();
                    Task.Run(() =>
                    {
                        port.Dispose();
                        port.Close();
                    });
                    
                }
                
                
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("DisConnect failed." + ex.Message);
                return 1;
            }
            return 0;
        }


        /// <summary>
        /// Writes synchronously on the calling thread, then logs the bytes as space-separated hex;
        /// a port that is not open returns 1 without writing.
        /// </summary>
        public override UInt32 Send(byte[] data)
        {
            try
            {
                if (serialPort.IsOpen == true)
                {
                    string str = BitConverter.ToString(data).Replace("-", " ");

                    serialPort.Write(data, 0, data.Length);
                    Log.Debug("S: " + str);
                    return 0;
                }
                System.Console.WriteLine("Serial port open failed.");
                return 1;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Send:" + ex.Message);
                return 1;
            }
        }


        /// <summary>
        /// Runs on a SerialPort worker thread and reads only the bytes available at that moment, so
        /// one message may arrive over several calls; the callback gets each piece before it is
        /// logged.
        /// </summary>
        private void Serialport_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int cnt = serialPort.BytesToRead;
                if (cnt > 0)
                {
                    byte[] regData = new byte[cnt];
                    serialPort.Read(regData, 0, cnt);

                    string str = BitConverter.ToString(regData).Replace("-", " ");

                    if (whenReceivedData != null)
                    {
                        whenReceivedData(regData);
                    }

                    Log.Debug("R: " + str);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Serialport_DataReceived error." + ex.Message);
            }
            
        }

    }


}
