/*
 * Controls a reader device over a serial port or a Bluetooth link through one shared instance.
 * Each query, setting and action method builds a frame and hands it to the current port handler's
 * Send. A frame is 0x7E, a group byte (0x72 in the Get methods, 0x77 in most Set methods, 0x61 in
 * the action methods), a one-byte code, optional ASCII parameter text, then CR LF. Replies arrive
 * later: the handler calls ReceiveData, which keeps bytes across calls and cuts out whole frames.
 * ReturnData parses each frame on a pool task and reports it through the VelviVelDelegate
 * callbacks, so the device's answer never appears in a method's return value. Connect must run
 * before any command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace AlnoVia
{
    /// <summary>
    /// Singleton wrapper: the private constructor leaves SharedVelviVel as the only way to get an
    /// instance, so the handler, the delegates and the receive buffer are shared by every caller.
    /// </summary>
    public class VelviVel
    {
        /// <summary>
        /// Port handler that the latest Connect created. Every command method calls its Send, so it
        /// is null until Connect has run.
        /// </summary>
        private VelviVelProtocol _handler;
        private bool isConnected;
        /// <summary>
        /// Lazily created single instance that SharedVelviVel returns.
        /// </summary>
        private static VelviVel _sharedVelviVel;
        /// <summary>
        /// Starts as an empty instance, so the ?.Invoke calls in ReceiveData and ReturnData have an
        /// object to read even before SetDelegates replaces it.
        /// </summary>
        private VelviVelDelegate velviVelDelegate = new VelviVelDelegate();

        /// <summary>
        /// Holds the frame built by the most recent command method; each call overwrites it before
        /// sending.
        /// </summary>
        private byte[] command = new byte[] { };
        /// <summary>
        /// Received bytes that do not yet form a complete frame; ReceiveData appends to it and
        /// removes each frame it has dispatched.
        /// </summary>
        private List<byte> ListBuffer = new List<byte>();

        private VelviVel()
        {

        }

        /// <summary>
        /// The first call creates the instance; every later call returns that same object.
        /// </summary>
        public static VelviVel SharedVelviVel()
        {
            if (_sharedVelviVel == null)
            {
                _sharedVelviVel = new VelviVel();
            }

            return _sharedVelviVel;
        }

        /// <summary>
        /// Connect the USB
        /// </summary>
        /// <param name="comPort">COM Port Number</param>
        public uint Connect(string comPort,int baudrate)
        {
            // Each call replaces the current handler, so all later commands go to this port.
            _handler = new PortVCP(comPort, baudrate);
            // A result of 0 counts as success; any other value is returned to the caller
            // unchanged.
            var result = _handler.Connect();
            this.isConnected = result == 0;

            // The receive callback is attached only after a successful open, so a port that failed
            // to open never feeds ReceiveData.
            if (result == 0)
            {
                ((PortVCP)_handler).SetDelegate(ReceiveData);
            }

            return result;
        }

        /// <summary>
        /// Bluetooth connection
        /// </summary>
        /// <param name="bluetoothDevice">BluetoothDevice</param>
        public uint Connect(BluetoothDevice bluetoothDevice)
        {
            // Always returns 0. The Bluetooth link's state is reported later through
            // whenDeviceIsConnected, whose delegate is handed over before the connect starts.
            _handler = new AsBluetoothProtocol(bluetoothDevice);
            ((AsBluetoothProtocol)_handler).SetDelegate(ReceiveData, DeviceIsConnected);
            _handler.Connect();

            return 0;
        }

        /// <summary>
        /// Set Delegates
        /// </summary>
        /// <param name="delegates">delegates</param>
        public void SetDelegates(VelviVelDelegate delegates)
        {
            velviVelDelegate = delegates;
        }

        /// <summary>
        /// Disconnect Port
        /// </summary>
        /// <returns></returns>
        public uint Disconnect()
        {
            // Forwards to whichever handler the latest Connect created and returns its result.
            var result = _handler.Disconnect();
            this.isConnected = result != 0;

            return result;
        }

        /// <summary>
        /// Get IdleTime
        /// </summary>
        public uint GetIdleTime()
        {
            // Every Get method sends a fixed five-byte frame of this form. The reply comes back
            // with the same code byte in position 2 and is routed by ReturnData's 'R' switch; for
            // example, code 0x30 ends up in whenReceivedIdleTime.
            command = new byte[] { 0x7E, 0x72, 0x30, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Link Profile
        /// </summary>
        public uint GetLinkProfile()
        {
            command = new byte[] { 0x7E, 0x72, 0x34, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Baud Rate
        /// </summary>
        /// <returns></returns>
        public uint GetBaudRate()
        {
            command = new byte[] { 0x7E, 0x72, 0x6D, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Rssi On Off
        /// </summary>
        /// <returns></returns>
        public uint GetRssiOnOff()
        {
            command = new byte[] { 0x7E, 0x72, 0x38, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Hard Version
        /// </summary>
        /// <returns></returns>
        public uint GetHardVersion()
        {
            command = new byte[] { 0x7E, 0x72, 0x48, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Q Minimum Value
        /// </summary>
        /// <returns></returns>
        public uint GetQMinValue()
        {
            command = new byte[] { 0x7E, 0x72, 0x4E, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Q Value
        /// </summary>
        /// <returns></returns>
        public uint GetQValue()
        {
            command = new byte[] { 0x7E, 0x72, 0x51, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Serial Number
        /// </summary>
        /// <returns></returns>
        public uint GetSerialNumber()
        {
            command = new byte[] { 0x7E, 0x72, 0x53, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get RFID Module Version
        /// </summary>
        /// <returns></returns>
        public uint GetRFIDModuleVersion()
        {
            command = new byte[] { 0x7E, 0x72, 0x56, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Q Maximum Value
        /// </summary>
        /// <returns></returns>
        public uint GetQMaxValue()
        {
            command = new byte[] { 0x7E, 0x72, 0x58, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Power Range
        /// </summary>
        /// <returns></returns>
        public uint GetPowerRange()
        {
            // The reply is handled under 0x61 in ReturnData, which raises any minimum below 10 to
            // 10 before reporting the range.
            command = new byte[] { 0x7E, 0x72, 0x61, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Buzzer
        /// </summary>
        /// <returns></returns>
        public uint GetBuzzer()
        {
            command = new byte[] { 0x7E, 0x72, 0x62, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Battery
        /// </summary>
        /// <returns></returns>
        public uint GetBattery()
        {
            command = new byte[] { 0x7E, 0x72, 0x65, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Session
        /// </summary>
        /// <returns></returns>
        public uint GetSession()
        {
            command = new byte[] { 0x7E, 0x72, 0x73, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Session Flag
        /// </summary>
        /// <returns></returns>
        public uint GetSessionFlag()
        {
            command = new byte[] { 0x7E, 0x72, 0x66, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Region Country
        /// </summary>
        /// <returns></returns>
        public uint GetRegionCountry()
        {
            // The reply's number is parsed as a byte and used as the key into
            // Const.KeyValue_RegionCountry, and the value found there is reported.
            command = new byte[] { 0x7E, 0x72, 0x67, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Operation Time
        /// </summary>
        /// <returns></returns>
        public uint GetOperationTime()
        {
            command = new byte[] { 0x7E, 0x72, 0x69, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get InventoryMode
        /// </summary>
        /// <returns></returns>
        public uint GetInventoryMode()
        {
            command = new byte[] { 0x7E, 0x72, 0x63, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Power
        /// </summary>
        /// <returns></returns>
        public uint GetPower()
        {
            command = new byte[] { 0x7E, 0x72, 0x70, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Auto-Off Time
        /// </summary>
        /// <returns></returns>
        public uint GetAutoOffTime()
        {
            command = new byte[] { 0x7E, 0x72, 0x74, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Firmware Version
        /// </summary>
        /// <returns></returns>
        public uint GetFirmwareVersion()
        {
            command = new byte[] { 0x7E, 0x72, 0x76, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Auto-Off Sleep
        /// </summary>
        /// <returns></returns>
        public uint GetAutoOffSleep()
        {
            command = new byte[] { 0x7E, 0x72, 0x79, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Baud Rate List
        /// </summary>
        /// <returns></returns>
        public uint GetBaudRateList()
        {
            // The reply is decoded under 0x49 in ReturnData, where each entry becomes an integer
            // followed by "bps".
            command = new byte[] { 0x7E, 0x72, 0x49, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Barcode Timeout
        /// </summary>
        /// <returns></returns>
        public uint GetBarcodeTimeout()
        {
            command = new byte[] { 0x7E, 0x72, 0x40, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Frequency List
        /// </summary>
        /// <returns></returns>
        public uint GetFrequencyList()
        {
            // The reply is split on commas under 0x39; the first piece is dropped and "MHz" is
            // appended to each remaining one.
            command = new byte[] { 0x7E, 0x72, 0x39, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Get Frequency
        /// </summary>
        /// <returns></returns>
        public uint GetFrequency()
        {
            // The reply is decoded under 0x4C, where each digit is shifted back down by one to
            // give the same zero-based indices that SetFrequencyAssigned takes.
            command = new byte[] { 0x7E, 0x72, 0x4C, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Restore Factory Settings
        /// </summary>
        /// <returns></returns>
        public uint RestoreFactorySettings()
        {
            // Action frames use group byte 0x61 with a code from Types.CommandType; the
            // acknowledgement arrives in ReturnData's 'A' switch, here as
            // whenReceivedRestoreFactorySettings.
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.DefaultParam, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Buzzer
        /// </summary>
        /// <param name="buzzerStatus">on or off</param>
        public uint SetBuzzer(Types.BuzzerStatus buzzerStatus)
        {
            // The enum value is written as decimal text, and the first byte of that text becomes
            // the parameter byte.
            var status = ((int)buzzerStatus).ToString();
            command = new byte[] { 0x7E, 0x77, 0x62, Encoding.Default.GetBytes(status)[0], 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Idle Time
        /// </summary>
        /// <param name="idleTime">idle time</param>
        public uint SetIdleTime(string idleTime)
        {
            // The parameter is sent as its raw encoded text between the code byte and CR LF, so
            // the frame is 5 bytes plus the text. Example: "30" gives the 7 bytes 7E 77 30 33 30
            // 0D 0A. An empty string gives just the 5 header and terminator bytes.
            var bt = Encoding.Default.GetBytes(idleTime);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x30;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Auto-Off Sleep
        /// </summary>
        /// <param name="autoOffSleepTime">auto-off sleep time</param>
        public uint SetAutoOffSleep(string autoOffSleepTime)
        {
            // Same layout as SetIdleTime, with code 0x79; whenReceivedSetAutoOffSleepResult
            // reports the acknowledgement.
            var bt = Encoding.Default.GetBytes(autoOffSleepTime);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x79;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Auto-Off Time
        /// </summary>
        /// <param name="autoOffTime">auto-off time</param>
        public uint SetAutoOffTime(string autoOffTime)
        {
            // Same layout as SetIdleTime, with code 0x74; whenReceivedSetAutoOffTimeResult reports
            // the acknowledgement.
            var bt = Encoding.Default.GetBytes(autoOffTime);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x74;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Q Value
        /// </summary>
        /// <param name="value">Q value</param>
        public uint SetQValue(string value)
        {
            // Same layout as SetIdleTime, with code 0x51; whenReceivedSetQValueResult reports the
            // acknowledgement.
            var bt = Encoding.Default.GetBytes(value);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x51;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Barcode Timeout
        /// </summary>
        /// <param name="barcodeTimeout">barcode timeout</param>
        public uint SetBarcodeTimeout(string barcodeTimeout)
        {
            // Same layout as SetIdleTime, with code 0x40; whenReceivedSetBarcodeTimeoutResult
            // reports the acknowledgement.
            var bt = Encoding.Default.GetBytes(barcodeTimeout);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x40;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Link Profile
        /// </summary>
        /// <param name="linkProfile">link profile</param>
        public uint SetLinkProfile(string linkProfile)
        {
            // Same layout as SetIdleTime, with code 0x34; whenReceivedSetLinkProfileResult reports
            // the acknowledgement.
            var bt = Encoding.Default.GetBytes(linkProfile);
            var len = 5 + bt.Length;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x34;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Frequency Automatic
        /// </summary>
        public uint SetFrequencyAutomatic()
        {
            // Sends the single parameter byte 0x30. A later GetFrequency reply whose first byte is
            // 0x30 is reported by ReturnData as an empty index array.
            command = new byte[] { 0x7E, 0x77, 0x4C, 0x30, 0x0D, 0x0A};
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Session Value
        /// </summary>
        /// <param name="session">0~4</param>
        public uint SetSession(int session)
        {
            // The session number becomes the first byte of its decimal text. Example: session 2
            // puts 0x32 at position 3.
            command = new byte[] { 0x7E, 0x77, 0x73, Encoding.Default.GetBytes(session.ToString())[0], 0x0D, 0x0A };
            return _handler.Send(command);
        }


        /// <summary>
        /// Set Inventory Mode
        /// </summary>
        /// <param name="inventoryMode">inventory mode</param>
        public uint SetInventoryMode(Types.InventoryMode inventoryMode)
        {
            command = new byte[] { 0x7E, 0x77, 0x63, 0x00, 0x0D, 0x0A };
            // Position 3 is filled with the first byte of the mode's decimal value as text; the
            // 0x00 is only a placeholder.
            command[3] = Encoding.Default.GetBytes(((int)inventoryMode).ToString())[0];
            return _handler.Send(command);
        }


        /// <summary>
        /// Set SessionFlag
        /// </summary>
        /// <param name="sessionFlag">session flag</param>
        public uint SetSessionFlag(int sessionFlag)
        {
            // Like SetSession: the flag's first decimal digit is the single parameter byte,
            // acknowledged through whenReceivedSetSessionFlagResult.
            command = new byte[] { 0x7E, 0x77, 0x66, Encoding.Default.GetBytes(sessionFlag.ToString())[0], 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Power Gain
        /// </summary>
        /// <param name="power">power</param>
        public uint SetPowerGain(int power)
        {
            // Unlike the single-digit setters, the whole decimal text is sent. Example: power 27
            // gives "27", so the frame is 7 bytes long.
            var bt = Encoding.Default.GetBytes(power.ToString());
            command = new byte[5 + bt.Length];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x70;
            for (int i = 0; i < bt.Length; i++)
            {
                command[i + 3] = bt[i];
            }
            command[command.Length - 2] = 0x0D;
            command[command.Length - 1] = 0x0A;
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Rssi OnOff
        /// </summary>
        /// <param name="onOff">on or off</param>
        public uint SetRssiOnOff(Types.RssiOnOff onOff)
        {
            // Same single-digit layout as SetInventoryMode, with code 0x38.
            command = new byte[] { 0x7E, 0x77, 0x38, 0x00, 0x0D, 0x0A };
            command[3] = Encoding.Default.GetBytes(((int)onOff).ToString())[0];
            return _handler.Send(command);
        }

        /// <summary>
        /// Set Frequency
        /// </summary>
        /// <param name="frequencyIndices">array of frequency index</param>
        /// <returns></returns>
        public uint SetFrequencyAssigned(int[] frequencyIndices)
        {
            // A null or empty array sends nothing and returns 0.
            if (frequencyIndices != null && frequencyIndices.Length > 0)
            {
                byte[] buffer = new byte[5 + frequencyIndices.Length];
                buffer[0] = 0x7E;
                buffer[1] = 0x77;
                buffer[2] = 0x4C;
                for (int i = 3; i < frequencyIndices.Length + 3; i++)
                {
                    // Each zero-based index is raised by one, and only the first byte of its
                    // decimal text is used, one byte per index. Example: {0, 2} gives the
                    // parameter bytes "13". ReturnData's 0x4C case undoes the +1.
                    buffer[i] = Encoding.Default.GetBytes((frequencyIndices[i - 3] + 1).ToString())[0];
                }
                buffer[buffer.Length - 2] = 0x0D;
                buffer[buffer.Length - 1] = 0x0A;

                return _handler.Send(buffer);
            }

            return 0;
        }

        /// <summary>
        /// Set BaudRate
        /// </summary>
        /// <param name="baudRateIndex">index of baud rate</param>
        /// <returns></returns>
        public uint SetBaudRate(int baudRateIndex)
        {
            // The index is sent as its full decimal text. An int always produces at least one
            // character, so the branch below is always taken.
            var encodeValueBuf = Encoding.Default.GetBytes(baudRateIndex.ToString());
            if (encodeValueBuf != null && encodeValueBuf.Length > 0)
            {
                byte[] buffer = new byte[5 + encodeValueBuf.Length];
                buffer[0] = 0x7E;
                buffer[1] = 0x77;
                buffer[2] = 0x6D;
                for (int i = 3; i < encodeValueBuf.Length + 3; i++)
                {
                    buffer[i] = encodeValueBuf[i - 3];
                }
                buffer[buffer.Length - 2] = 0x0D;
                buffer[buffer.Length - 1] = 0x0A;

                return _handler.Send(buffer);
            }

            return 0;
        }

        /// <summary>
        /// Set OperationTime
        /// </summary>
        /// <param name="operationTime">operation time</param>
        /// <returns></returns>
        public uint SetOperationTime(string operationTime)
        {
            var encodeValueBuf = Encoding.Default.GetBytes(operationTime);
            // An empty operationTime sends nothing and returns 0.
            if (encodeValueBuf != null && encodeValueBuf.Length > 0)
            {
                byte[] buffer = new byte[5 + encodeValueBuf.Length];
                buffer[0] = 0x7E;
                buffer[1] = 0x77;
                buffer[2] = 0x69;
                for (int i = 3; i < encodeValueBuf.Length + 3; i++)
                {
                    buffer[i] = encodeValueBuf[i - 3];
                }
                buffer[buffer.Length - 2] = 0x0D;
                buffer[buffer.Length - 1] = 0x0A;

                return _handler.Send(buffer);
            }

            return 0;
        }

        /// <summary>
        /// Scanned barcodes arrive afterwards as BarcodeData frames in ReturnData's 'e' branch.
        /// </summary>
        public uint StartBarcodeScan()
        {
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.DecodeStart, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Acknowledged through the Stop case of the 'A' switch.
        /// </summary>
        public uint Stop()
        {
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.Stop, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Each tag read afterwards arrives as a TagData frame and is reported through
        /// whenReceivedTagData.
        /// </summary>
        public uint StartInventory()
        {
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.Inventory, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Same action code as StartInventory, with extra parameter bytes placed before CR LF.
        /// </summary>
        public uint StartInventoryMoisture()
        {
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.Inventory, 0x30, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Same action code as StartInventory, with a longer parameter block placed before CR LF.
        /// </summary>
        public uint StartInventoryTemperature()
        {
            command = new byte[] { 0x7E, 0x61, (byte)Types.CommandType.Inventory, 0x31, 0x2C, 0x30, 0x0D, 0x0A, };
            return _handler.Send(command);
        }

        /// <summary>
        /// If the reply's payload is a single hex digit above zero, ReturnData requests mask 0
        /// through GetEPCMaskDataByMaskId. Longer replies are decoded into offset, mask and length.
        /// </summary>
        public uint GetEPCMaskData()
        {
            command = new byte[] { 0x7E, 0x72, 0x44, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// The mask id is appended as ASCII decimal text after the code byte. Example: id 0 gives
        /// 7E 72 44 30 0D 0A.
        /// </summary>
        public uint GetEPCMaskDataByMaskId(int maskId)
        {
            var bytes = new List<byte>();
            bytes.AddRange(new byte[] { 0x7E, 0x72, 0x44 });
            foreach (var b in Encoding.ASCII.GetBytes(maskId.ToString())) bytes.Add(b);
            bytes.AddRange(new byte[] { 0x0d, 0x0a });
            return _handler.Send(bytes.ToArray());
        }

        public uint SetEPCMaskData(int offset, string mask, int length)
        {
            try
            {
                // The offset sent is 16 less than the caller's offset, and ReturnData's 0x44 case
                // adds 16 back. Example: offset 32, length 16, mask "3000" sends "16,16,3000".
                string writeData = $"{offset - 16},{length},{mask}";
                var bt = Encoding.ASCII.GetBytes(writeData);
                int len = bt.Length + 5;
                command = new byte[len];
                command[0] = 0x7E;
                command[1] = 0x77;
                command[2] = 0x44;
                for (int i = 0; i < bt.Length; i++)
                {
                    command[3 + (i)] = bt[i];
                }
                command[len - 2] = 0x0D;
                command[len - 1] = 0x0A;

                return _handler.Send(command);
            }
            catch (Exception e)
            {
                // Any exception while building or sending is written to the console and reported
                // as 1, the same value as other failures in this class.
                Console.WriteLine("SetEPCMaskData:" + e.Message);
                return 1;
            }

        }

        public uint ClearEPCMaskData()
        {
            command = new byte[] { 0x7E, 0x77, 0x64, 0x30, 0x0D, 0x0A };
            return _handler.Send(command);
        }

        /// <summary>
        /// Sends the access password as a settings frame with code 0x77. Read, Write and CommonLock
        /// call this first and ignore its result; its acknowledgement comes through
        /// whenReceivedSetPasswordResult.
        /// </summary>
        private uint SetPassword(string password)
        {
            var bt = Encoding.Default.GetBytes(password);
            command = new byte[5 + bt.Length];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x77;
            for (int i = 0; i < bt.Length; i++)
            {
                command[3 + i] = bt[i];
            }
            command[command.Length - 2] = 0x0D;
            command[command.Length - 1] = 0x0A;
            return _handler.Send(command);

        }

        public uint Read(Types.DataArea dataArea, int offset, int length, string password)
        {
            try
            {
                // A zero length returns 1 without sending anything, not even the password frame.
                if (length == 0)
                {
                    return 1;
                }

                SetPassword(password);
                // Waits 100 ms between the password frame and the memory frame on the calling
                // thread.
                Thread.Sleep(100);
                // Offsets and lengths above 9 are written as lowercase hex. Below 10, decimal and
                // hex are the same text, so both fields are always hex. Example: offset 12, length
                // 4 gives "<area>,c,4", with <area> being the enum's integer value.
                string readData = ((int)dataArea).ToString() + "," + (offset > 9 ? offset.ToString("x") : offset.ToString()) + "," + (length > 9 ? length.ToString("x") : length.ToString());
                var bt = Encoding.Default.GetBytes(readData);
                command = new byte[5 + bt.Length];
                command[0] = 0x7E;
                command[1] = 0x61;
                command[2] = (byte)Types.CommandType.ReadMemory;
                for (int i = 0; i < bt.Length; i++)
                {
                    command[3 + (i)] = bt[i];
                }
                command[command.Length - 2] = 0x0D;
                command[command.Length - 1] = 0x0A;

                return _handler.Send(command);
            }
            catch (Exception e)
            {
                Console.WriteLine("Read:" + e.Message);
                return 1;
            }
        }
        public uint Write(Types.DataArea dataArea, int offset, string writeData, string password)
        {
            try
            {
                SetPassword(password);
                Thread.Sleep(100);
                // The hex text is split into 4-character words, and the last word is padded with
                // '0'. Example: "12345" gives 2 words, is padded to "12345000" and becomes
                // "1234,5000".
                double writeLength = Math.Ceiling((double)(writeData.Length) / 4);
                writeData = writeData.PadRight(4 * (int)writeLength, '0');
                StringBuilder words = new StringBuilder();
                for (int i = 0; i < (int)writeLength; i++)
                {
                    words.Append(writeData.Substring(i * 4, 4));
                    if (i < (int)(writeLength - 1))
                    {
                        words.Append(",");
                    }
                }
                // The word count is written in decimal, while the offset is hex above 9. Example:
                // area value 1, offset 2 and the data above give "1,2,2,1234,5000".
                var writeStr = string.Format("{0},{1},{2},{3}",
                    (int)dataArea,
                    offset > 9 ? offset.ToString("x") : offset.ToString(),
                    (int)(writeLength), words.ToString());
                var bt = Encoding.Default.GetBytes(writeStr);

                command = new byte[5 + bt.Length];
                command[0] = 0x7E;
                command[1] = 0x61;
                command[2] = (byte)Types.CommandType.WriteMemory;
                for (int i = 0; i < bt.Length; i++)
                {
                    command[3 + (i)] = bt[i];
                }
                command[command.Length - 2] = 0x0D;
                command[command.Length - 1] = 0x0A;

                return _handler.Send(command);
            }
            catch (Exception e)
            {
                Console.WriteLine("Write:" + e.Message);
                return 1;
            }
        }

        public uint Lock(bool isLockKillPwd, bool isLockAccessPwd, bool isLockEPC, bool isLockTID, bool isLockUser, string password)
        {
            // Each area has its own bit: kill password 16, access password 8, EPC 4, TID 2, user
            // 1. Locking uses the same value as both the action and the mask. Example: EPC and
            // user give 5, so the frame carries "05,05".
            var mask = ((isLockKillPwd ? 16 : 0) + (isLockAccessPwd ? 8 : 0) + (isLockEPC ? 4 : 0) + (isLockTID ? 2 : 0) + (isLockUser ? 1 : 0));
            return CommonLock(mask, mask, password);
        }

        public uint UnLock(bool isLockKillPwd, bool isLockAccessPwd, bool isLockEPC, bool isLockTID, bool isLockUser, string password)
        {
            var mask = ((isLockKillPwd ? 16 : 0) + (isLockAccessPwd ? 8 : 0) + (isLockEPC ? 4 : 0) + (isLockTID ? 2 : 0) + (isLockUser ? 1 : 0));
            // Unlocking sends an action of 0 with the same mask. Example: EPC alone gives "00,04".
            // Its acknowledgement is reported like a lock, through whenReceivedLockResult.
            return CommonLock(0, mask, password);
        }

        private uint CommonLock(int action, int mask, string password, byte cmd = (byte)Types.CommandType.Lock)
        {
            try
            {

                SetPassword(password);
                Thread.Sleep(100);
                // Both values are written as two uppercase hex digits. Example: mask 24 (kill and
                // access passwords) becomes "18".
                string lockData = action.ToString("X2") + "," + mask.ToString("X2");
                var bt = Encoding.Default.GetBytes(lockData);
                command = new byte[5 + bt.Length];
                command[0] = 0x7E;
                command[1] = 0x61;
                command[2] = cmd;
                for (int i = 0; i < bt.Length; i++)
                {
                    command[i + 3] = bt[i];
                }
                command[command.Length - 2] = 0x0D;
                command[command.Length - 1] = 0x0A;
                return _handler.Send(command);
            }
            catch (Exception e)
            {
                Console.WriteLine("CommonLock:" + e.Message);
                return 1;
            }
        }

        public uint PermaLock(bool isLockKillPwd, bool isLockAccessPwd, bool isLockEPC, bool isLockTID, bool isLockUser, string password)
        {
            var mask = ((isLockKillPwd ? 16 : 0) + (isLockAccessPwd ? 8 : 0) + (isLockEPC ? 4 : 0) + (isLockTID ? 2 : 0) + (isLockUser ? 1 : 0));
            // Permanent lock reuses the lock frame layout with code PermaLock in place of Lock.
            return CommonLock(mask, mask, password, (byte)Types.CommandType.PermaLock);
        }

        public uint SetAccessPassword(string accessPassword, string password)
        {
            // Writes the new password into the Reserved area at offset 2, using the current
            // password for access; the padding and word splitting of Write apply.
            return Write(Types.DataArea.Reserved, 2, accessPassword, password);
        }

        public uint SetKillPassword(string killPassword, string password)
        {
            // Same as SetAccessPassword, but at offset 0 of the Reserved area.
            return Write(Types.DataArea.Reserved, 0, killPassword, password);
        }

        public uint Kill(string killPwd)
        {
            try
            {
                // The kill password goes straight into the action frame as text; no separate
                // SetPassword frame is sent first.
                var bt = Encoding.Default.GetBytes(killPwd);
                command = new byte[5 + bt.Length];
                command[0] = 0x7E;
                command[1] = 0x61;
                command[2] = (byte)Types.CommandType.Kill;
                for (int i = 0; i < bt.Length; i++)
                {
                    command[3 + i] = bt[i];
                }
                command[command.Length - 2] = 0x0D;
                command[command.Length - 1] = 0x0A;
                return _handler.Send(command);
            }
            catch (Exception e)
            {
                Console.WriteLine("Kill:" + e.Message);
                return 1;
            }

        }

        public uint GetTemperature()
        {
            // The reply is parsed under 0x54. Only four-part replies produce a callback, reporting
            // the fourth value divided by 100.
            command = new byte[5];
            command[0] = 0x7E;
            command[1] = 0x72;
            command[2] = 0x54;
            command[3] = 0x0D;
            command[4] = 0x0A;
            return _handler.Send(command);
        }

        public uint SetTemperature(int onOff,double threshold,int action)
        {
            // The threshold is formatted with two decimals, whatever the culture, and the '.' is
            // removed. Example: 25.5 becomes "25.50", then "2550", so the command is
            // "onOff,2550,action".
            string writeData = $"{onOff},{(threshold.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace(".",""))},{action}";
            var bt = Encoding.Default.GetBytes(writeData);
            int len = bt.Length + 5;
            command = new byte[len];
            command[0] = 0x7E;
            command[1] = 0x77;
            command[2] = 0x54;
            for (int i = 0; i < bt.Length; i++)
            {
                command[3 + (i)] = bt[i];
            }
            command[len - 2] = 0x0D;
            command[len - 1] = 0x0A;

            return _handler.Send(command);
        }

        /// <summary>
        /// Passes the buffer to the handler as given; no 0x7E header or CR LF is added.
        /// </summary>
        public uint Send(byte[] buffer)
        {
            return _handler.Send(buffer);
        }

        /// <summary>
        /// Given to the Bluetooth handler in Connect and relays its link-state changes to
        /// whenDeviceIsConnected.
        /// </summary>
        private void DeviceIsConnected(bool isConnected)
        {
            velviVelDelegate.whenDeviceIsConnected?.Invoke(isConnected);
        }

        /// <summary>
        /// Called by the port handler with each received chunk, whose size need not match frame
        /// boundaries. Every complete frame is passed raw to whenReceivedData and then to
        /// ReturnData, in arrival order. Exceptions are written to the console and never reach the
        /// handler.
        /// </summary>
        private void ReceiveData(byte[] rcvBuffer)
        {
            try
            {

                // Appended to bytes left over from earlier calls, so a frame split across chunks
                // is joined here.
                ListBuffer.AddRange(rcvBuffer);
                int index = 0;
                for (int i = 0; i < ListBuffer.Count; i++)
                {
                    if (i > 0 && ListBuffer[i - 1] == 0x0D && ListBuffer[i] == 0x0A)
                    {
                        // A CR LF ends a frame only at the end of the buffer or right before the
                        // next 0x7E, so a CR LF inside a payload does not split it. Example: with
                        // one full frame followed by the start of another, the frame ends at the
                        // 0A before that 0x7E, and the partial frame stays buffered.
                        if (i == ListBuffer.Count - 1 || ((i < ListBuffer.Count - 1) && ListBuffer[i + 1] == 0x7E))
                        {
                            // Takes the bytes from the current frame's start up to and including
                            // the 0x0A.
                            var buffer = ListBuffer.GetRange(index, i - index + 1).ToArray();
                            velviVelDelegate.whenReceivedData?.Invoke(buffer);

                            ReturnData(buffer);
                            // Moves past the 0x0A so that index points at the next frame's 0x7E,
                            // or at Count when the buffer ended there.
                            i++;
                            index = i;
                        }
                    }
                }

                // Drops every dispatched frame, leaving any unfinished tail for the next call.
                // When the last frame ended at the buffer's end, index equals Count and the list
                // is emptied.
                if (index > 0)
                {
                    ListBuffer.RemoveRange(0, index);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReceiveData:" + ex.Message);
            }
        }

        private void ReturnData(byte[] buffer)
        {
            try
            {
                // Each frame is parsed on its own pool task, so callbacks run off the receiving
                // thread and those of consecutive frames may overlap or run in a different order.
                Task.Run(() =>
                {
                    char[] delimiter = new char[] { ',' };
                    string[] recvStrArr = new string[] { };
                    // Payload for the 'R' replies: everything after the first 7 bytes, minus the
                    // trailing CR LF. Example: a 12-byte frame yields the 3 bytes at positions 7
                    // to 9.
                    var dataStr = buffer.Skip(7).Take(buffer.Length - 9).ToArray();
                    List<int> frequencyArr;
                    // Byte 1 selects the reply family: 'R' carries query values, 'W' acknowledges
                    // settings, 'A' acknowledges actions, and 'e' carries tag, barcode, status and
                    // memory results. Byte 2 holds the code of the request being answered.
                    if (buffer[1] == 'R')
                    {
                        switch (buffer[2])
                        {
                            case 0x30:
                                velviVelDelegate.whenReceivedIdleTime?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x34:
                                velviVelDelegate.whenReceivedLinkProfile?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x38:
                                velviVelDelegate.whenReceivedRssiOnOff?.Invoke((Types.RssiOnOff)int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x39:
                                // Example: the payload "n,902.75,903.25" reports {"902.75MHz",
                                // "903.25MHz"}. A payload with no comma produces no callback.
                                var recvStrArr1 = Encoding.ASCII.GetString(dataStr).Split(delimiter);
                                if (recvStrArr1.Length > 1)
                                {
                                    var frequencyArrStr = recvStrArr1.Skip(1).ToArray();
                                    for (int i = 0; i < frequencyArrStr.Length; i++)
                                    {
                                        frequencyArrStr[i] += "MHz";
                                    }
                                    velviVelDelegate.whenReceivedFrequencyList?.Invoke(frequencyArrStr);
                                }
                                break;
                            case 0x40:
                                velviVelDelegate.whenReceivedBarcodeTimeout?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x41:
                                // Two hundredths values are reported as text with two decimals.
                                // Example: "2550,3000" reports "25.50" and "30.00".
                                recvStrArr = Encoding.ASCII.GetString(dataStr).Split(delimiter);
                                if (recvStrArr.Length == 2)
                                {
                                    var workTemp = (double.Parse(recvStrArr[0]) / 100).ToString("F2");
                                    var threshold = (double.Parse(recvStrArr[1]) / 100).ToString("F2");
                                    velviVelDelegate.whenReceivedWorkTemperature?.Invoke(workTemp, threshold);
                                }
                                break;
                            case 0x44:
                                // A one-character payload is read as a hex number, and a value
                                // above zero triggers a request for mask 0. Its reply is a longer
                                // payload, which takes the else branch.
                                if (dataStr.Length == 1)
                                {
                                    if (Convert.ToInt32(Encoding.ASCII.GetString(dataStr), 16) > 0)
                                    {
                                        GetEPCMaskDataByMaskId(0);
                                    }
                                    break;
                                }
                                else
                                {
                                    // The first piece is skipped; the rest is read in the order
                                    // SetEPCMaskData sends it. Example: "0,16,16,3000" reports
                                    // offset 32, mask "3000" and length 16.
                                    recvStrArr = Encoding.ASCII.GetString(dataStr).Split(delimiter);
                                    if (recvStrArr.Length > 1)
                                    {
                                        var maskStrArr = recvStrArr.Skip(1).ToArray();
                                        var offset = Convert.ToInt32(maskStrArr[0]) + 16;
                                        var mask = maskStrArr[2];
                                        var length = Convert.ToInt32(maskStrArr[1]);
                                        velviVelDelegate.whenReceivedEPCMaskData?.Invoke(offset, mask, length);
                                    }
                                    break;
                                }
                            case 0x56:
                                velviVelDelegate.whenReceivedRFIDModuleVersion?.Invoke(Encoding.ASCII.GetString(dataStr));
                                break;
                            case 0x48:
                                velviVelDelegate.whenReceivedHardVersion?.Invoke(Encoding.ASCII.GetString(dataStr));
                                break;
                            case 0x76:
                                velviVelDelegate.whenReceivedFirmwareVersion?.Invoke(Encoding.ASCII.GetString(dataStr));
                                break;
                            case 0x67:
                                velviVelDelegate.whenReceivedRegionCountry?.Invoke(Const.KeyValue_RegionCountry[byte.Parse(Encoding.ASCII.GetString(dataStr))]);
                                break;
                            case 0x53:
                                velviVelDelegate.whenReceivedSerialNumber?.Invoke(Encoding.ASCII.GetString(dataStr));
                                break;
                            case 0x62:
                                velviVelDelegate.whenReceivedBuzzer?.Invoke((Types.BuzzerStatus)int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x79:
                                velviVelDelegate.whenReceivedAutoOffSleep?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x74:
                                velviVelDelegate.whenReceivedAutoOffTime?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x51:
                                velviVelDelegate.whenReceivedQValue?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x58:
                                velviVelDelegate.whenReceivedQMaxValue?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x4E:
                                velviVelDelegate.whenReceivedQMinValue?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x4C:
                                frequencyArr = new List<int>();
                                // A first byte above 48, the digit '0', means an assigned list.
                                // Each byte is lowered by one and read as a digit. Example: "13"
                                // becomes {0, 2}. A reply of "0", as after SetFrequencyAutomatic,
                                // gives an empty array.
                                if (dataStr[0] > 48)
                                {
                                    for (int i = 0; i < dataStr.Length; i++)
                                    {
                                        dataStr[i]--;
                                        frequencyArr.Add(int.Parse(Encoding.ASCII.GetString(dataStr, i, 1)));
                                    }
                                }
                                velviVelDelegate.whenReceivedFrequency?.Invoke(frequencyArr.ToArray());
                                break;
                            case 0x61:
                                // Example: "5,30" is reported as (10, 30) because of the lower
                                // bound; "12,30" is reported as (12, 30).
                                recvStrArr = Encoding.ASCII.GetString(dataStr).Split(delimiter);
                                if (recvStrArr.Length == 2)
                                {
                                    var min = 0;
                                    if (int.Parse(recvStrArr[0]) < 10)
                                    {
                                        min = 10;
                                    }
                                    else
                                    {
                                        min = int.Parse(recvStrArr[0]);
                                    }
                                    velviVelDelegate.whenReceivedPowerRange?.Invoke(min, int.Parse(recvStrArr[1]));
                                }
                                break;
                            case 0x6d:
                                velviVelDelegate.whenReceivedBaudRate?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x49:
                                // The payload is turned into hex text, a '-' between bytes, and
                                // split on "2C", the hex of ','; the '-' keeps a 2C across two
                                // bytes from matching. The first piece is dropped, and each
                                // remaining piece's hex digits are read as one integer. Example:
                                // the bytes 2C 01 C2 00 give "01C200", which becomes 115200,
                                // reported as "115200bps".
                                recvStrArr = BitConverter.ToString(dataStr).Split(new string[] { "2C" }, StringSplitOptions.None);
                                if (recvStrArr.Length > 1)
                                {
                                    var result = recvStrArr.Skip(1).ToArray();
                                    for (int i = 0; i < result.Length; i++)
                                    {
                                        result[i] = Convert.ToInt32(result[i].Replace("-", ""), 16) + "bps";
                                    }
                                    velviVelDelegate.whenReceivedBaudRateList?.Invoke(result);
                                }
                                break;
                            case 0x65:
                                velviVelDelegate.whenReceivedBattery?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x69:
                                velviVelDelegate.whenReceivedOperationTime?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x66:
                                velviVelDelegate.whenReceivedSessionFlag?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x70:
                                velviVelDelegate.whenReceivedPowerGain?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x73:
                                velviVelDelegate.whenReceivedSession?.Invoke(int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x63:
                                velviVelDelegate.whenReceivedInventoryMode?.Invoke((Types.InventoryMode)int.Parse(Encoding.ASCII.GetString(dataStr)));
                                break;
                            case 0x54:
                                // Only four-part payloads are reported. Example: "1,2550,0,2612"
                                // gives "26.12".
                                recvStrArr = Encoding.ASCII.GetString(dataStr).Split(delimiter);
                                if (recvStrArr.Length == 4)
                                {
                                    var threshold = (double.Parse(recvStrArr[1]) / 100).ToString("F2");
                                    var temp = (double.Parse(recvStrArr[3]) / 100).ToString("F2");
                                    velviVelDelegate.whenReceivedTemperature?.Invoke(temp);
                                }
                                break;
                        }
                    }
                    else if (buffer[1] == 'W')
                    {
                        // Setting acknowledgements carry no data; only the code byte is used to
                        // pick the callback. Codes with no case here are ignored.
                        switch (buffer[2])
                        {
                            case 0x30: velviVelDelegate.whenReceivedSetIdleTimeResult?.Invoke(); break;
                            case 0x34: velviVelDelegate.whenReceivedSetLinkProfileResult?.Invoke(); break;
                            case 0x38: velviVelDelegate.whenReceivedSetRssiOnOffResult?.Invoke(); break;
                            case 0x40: velviVelDelegate.whenReceivedSetBarcodeTimeoutResult?.Invoke(); break;
                            case 0x44: velviVelDelegate.whenReceivedSetEPCMaskResult?.Invoke(); break;
                            case 0x74: velviVelDelegate.whenReceivedSetAutoOffTimeResult?.Invoke(); break;
                            case 0x77: velviVelDelegate.whenReceivedSetPasswordResult?.Invoke(); break;
                            case 0x64: velviVelDelegate.whenReceivedClearEPCMaskResult?.Invoke(); break;
                            case 0x51: velviVelDelegate.whenReceivedSetQValueResult?.Invoke(); break;
                            case 0x62: velviVelDelegate.whenReceivedSetBuzzerResult?.Invoke(); break;
                            case 0x4C: velviVelDelegate.whenReceivedSetFrequencyResult?.Invoke(); break;
                            case 0x6d: velviVelDelegate.whenReceivedSetBaudRateResult?.Invoke(); break;
                            case 0x63: velviVelDelegate.whenReceivedSetInventoryModeResult?.Invoke(); break;
                            case 0x69: velviVelDelegate.whenReceivedSetOperationTimeResult?.Invoke(); break;
                            case 0x66: velviVelDelegate.whenReceivedSetSessionFlagResult?.Invoke(); break;
                            case 0x70: velviVelDelegate.whenReceivedSetPowerGainResult?.Invoke(); break;
                            case 0x73: velviVelDelegate.whenReceivedSetSessionResult?.Invoke(); break;
                            case 0x79: velviVelDelegate.whenReceivedSetAutoOffSleepResult?.Invoke(); break;
                            case 0x54: velviVelDelegate.whenReceivedSetTemperatureResult?.Invoke(); break;
                        }
                    }
                    else if (buffer[1] == 'A')
                    {
                        // Lock and UnLock share the Lock code, so both are reported through
                        // whenReceivedLockResult.
                        switch (buffer[2])
                        {
                            case (byte)Types.CommandType.DecodeStart: velviVelDelegate.whenReceivedStartBarcodeScanResult?.Invoke(); break;
                            case (byte)Types.CommandType.Inventory: velviVelDelegate.whenReceivedStartInventoryResult?.Invoke(); break;
                            case (byte)Types.CommandType.ReadMemory: velviVelDelegate.whenReceivedReadResult?.Invoke(); break;
                            case (byte)Types.CommandType.WriteMemory: velviVelDelegate.whenReceivedWriteResult?.Invoke(); break;
                            case (byte)Types.CommandType.DefaultParam: velviVelDelegate.whenReceivedRestoreFactorySettings?.Invoke(); break;
                            case (byte)Types.CommandType.Kill: velviVelDelegate.whenReceivedKillResult?.Invoke(); break;
                            case (byte)Types.CommandType.Lock: velviVelDelegate.whenReceivedLockResult?.Invoke(); break;
                            case (byte)Types.CommandType.Stop: velviVelDelegate.whenReceivedStopResult?.Invoke(); break;
                            case (byte)Types.CommandType.PermaLock: velviVelDelegate.whenReceivedPermaLockResult?.Invoke(); break;
                        }
                    }
                    else if (buffer[1] == 'e')
                    {
                        // For 'e' frames, byte 2 is cast to Types.RcvDataType, and unlisted values
                        // are ignored.
                        switch ((Types.RcvDataType)buffer[2])
                        {

                            case Types.RcvDataType.ReturnData:
                                int lastIndex = 0;
                                // Bytes 3 to 6 hold a four-digit hex result code; for example
                                // "0000" gives 0. Byte 8 holds the command that produced this
                                // result, and the tag's length byte is at position 10.
                                var resultCode = Convert.ToUInt16(Encoding.Default.GetString(buffer.Skip(3).Take(4).ToArray()), 16);
                                var commandType = (Types.CommandType)buffer[8];
                                var tagData = MakeTagData(buffer, 10, Types.InventoryType.EPC, ref lastIndex);
                                string[] readMemory = new string[] { };
                                // Any bytes after the tag data, up to the CR LF, are split on
                                // commas as the memory data; otherwise an empty array is reported.
                                if (lastIndex + 1 < buffer.Length - 2)
                                {
                                    readMemory = Encoding.Default.GetString(buffer.Skip(lastIndex + 1).Take(buffer.Length - lastIndex - 2 - 1).ToArray()).Split(',');
                                }

                                velviVelDelegate.whenReceivedReadTagData?.Invoke(commandType, (Types.ResultCode)resultCode, tagData, readMemory);
                                break;
                            case Types.RcvDataType.StatusData:

                                // Byte 3 picks the control: '0' reports through
                                // whenReceivedTriggerStatus and '1' through
                                // whenReceivedModeStatus. Byte 5 holds the status in both cases.
                                if (buffer[3] == '0')
                                {
                                    velviVelDelegate.whenReceivedTriggerStatus?.Invoke((Types.ButtonActionStatus)buffer[5]);
                                }

                                if (buffer[3] == '1')
                                {
                                    velviVelDelegate.whenReceivedModeStatus?.Invoke((Types.ButtonActionStatus)buffer[5]);
                                }
                                break;

                            case Types.RcvDataType.BarcodeData:
                                // Two hex characters at positions 3 and 4 give the barcode type.
                                // Example: "1A" gives 26. Enum.GetName returns null when no
                                // BarcodeType member has that value.
                                byte barcodeType = Convert.ToByte(Encoding.ASCII.GetString(new byte[] { buffer[3], buffer[4] }), 16);
                                string barcodeTypeString = Enum.GetName(typeof(Types.BarcodeType), barcodeType);
                                // The data passed on runs from byte 5 to the end of the frame and
                                // still includes the trailing CR LF.
                                velviVelDelegate.whenReceivedBarcodeData?.Invoke(buffer.Skip(5).ToArray(), barcodeTypeString);
                                break;

                            case Types.RcvDataType.TagData:
                                // Only frames whose length byte is above 0x80 are reported; others
                                // produce no callback.
                                if (buffer[3] - 0x80 > 0)
                                {
                                    var index = 0;
                                    velviVelDelegate.whenReceivedTagData?.Invoke(MakeTagData(buffer, 3, Types.InventoryType.EPC, ref index));
                                }
                                break;
                            // Same layout as TagData, but MakeTagData also reads a tag type and a
                            // temperature or moisture value.
                            case Types.RcvDataType.TagDataWithHumiture:
                                if (buffer[3] - 0x80 > 0)
                                {
                                    var index = 0;

                                    velviVelDelegate.whenReceivedTagData?.Invoke(MakeTagData(buffer, 3, Types.InventoryType.Humiture, ref index));
                                }
                                break;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReturnData:" + ex.Message);
            }

        }

        /// <summary>
        /// Decodes one tag record starting at the length byte, whose value is 0x80 plus the number
        /// of PC and EPC bytes. After a ',' the optional RSSI, phase, frequency and sensor fields
        /// follow; each is read only if it ends before the trailing CR LF. lastIndex tells the
        /// caller where decoding stopped. If the length byte is not above 0x80, or if an exception
        /// is thrown, an empty TagData is returned.
        /// </summary>
        private TagData MakeTagData(byte[] buffer, int lengthIndex, Types.InventoryType inventoryType, ref int lastIndex)
        {
            try
            {
                if (buffer[lengthIndex] - 0x80 > 0)
                {
                    var dataLength = buffer[lengthIndex] - 0x80;
                    TagData tagData = new TagData();
                    // Example: length byte 0x8E gives 14 bytes, two of PC followed by 12 of EPC,
                    // which are turned into 4 and 24 hex characters.
                    tagData.PC = buffer[lengthIndex + 1].ToString("X2") + buffer[lengthIndex + 2].ToString("X2");
                    tagData.EPC = BitConverter.ToString(buffer.Skip(lengthIndex + 3).Take(dataLength - 2).ToArray()).Replace("-", "");

                    // The byte right after the EPC decides whether the optional fields follow;
                    // anything other than ',' ends the record at the last EPC byte.
                    if (buffer[lengthIndex + 1 + dataLength] == ',')
                    {
                        int index = lengthIndex + 2 + dataLength;
                        if (index < buffer.Length - 2)
                        {
                            // The top 5 bits are an exponent e and the low 3 bits a fraction m,
                            // giving 20·log10(2^e·(1+m/8)) − 110. Example: 0x52 gives e=10 and
                            // m=2, so 1280, about 62.14, minus 110 is about −47.86.
                            tagData.Rssi = 20 * Math.Log10(Math.Pow(2, (buffer[index] >> 3) & 0x1F) * (1 + ((buffer[index] & 0x07) / Math.Pow(2, 3)))) - 110;
                            index++;
                        }

                        if (index < buffer.Length - 2)
                        {
                            // The byte is scaled so that 128 equals 360 degrees. Example: 64 gives
                            // 180.
                            tagData.Phase = (buffer[index] / 128.0) * 360.0;
                            index++;
                        }

                        if (index + 3 < buffer.Length - 2)
                        {
                            // Four big-endian bytes divided by 1000, formatted in the current
                            // culture. Example: 902702 gives "902.702".
                            tagData.Frequency = (Byte4Int(buffer.Skip(index).Take(4).ToArray()) / 1000f).ToString();
                            index += 4;
                        }

                        // Only Humiture inventories read a tag type and a sensor value; other
                        // records are marked as EPC tags.
                        if (inventoryType == Types.InventoryType.Humiture)
                        {
                            if (index < buffer.Length - 2)
                            {
                                tagData.TagType = (Types.TagType)buffer[index];
                                index++;
                            }

                            if (index + 1 < buffer.Length - 2)
                            {
                                if (tagData.TagType == Types.TagType.Temperature)
                                {
                                    // The low 7 bits of the first byte and the second byte form a
                                    // 15-bit magnitude in hundredths. The first byte's top bit
                                    // marks a negative value. Example: 0x89 0xC4 gives 2500, so
                                    // −25.00.
                                    int temp = buffer[index + 1] + ((buffer[index] << 8) & 0x7F00);

                                    tagData.Temperature = temp / 100.0;

                                    if ((buffer[index] & 0x80) == 0x80)
                                    {
                                        tagData.Temperature = temp / 100.0 * -1;
                                    }
                                }
                                else
                                {
                                    // Moisture uses all 16 bits of the two bytes as an unsigned
                                    // value, with no sign bit.
                                    tagData.Moisture = buffer[index + 1] + ((buffer[index] << 8) & 0xFF00);
                                }
                                index += 2;
                            }
                        }
                        else
                        {
                            tagData.TagType = Types.TagType.EPC;
                        }

                        // With optional fields present, lastIndex is the first index after the
                        // last field read.
                        lastIndex = index;
                    }
                    else
                    {
                        // Without the ',' marker, lastIndex is the position of the last EPC byte.
                        lastIndex = lengthIndex + dataLength;
                    }
                    return tagData;
                }
                else
                {
                    // Returns an empty TagData with lastIndex left at the length byte.
                    lastIndex = lengthIndex;
                }
            }
            catch (Exception e)
            {
                // Exceptions are written to the console, and an empty TagData is returned;
                // lastIndex keeps whatever value it had at that point.
                Console.WriteLine("MakeTagData: " + e.Message);
            }
            return new TagData();
        }

        /// <summary>
        /// Reads the first four bytes as a big-endian integer. Example: 00 0D C6 2E gives 902702.
        /// Fewer than four bytes throws IndexOutOfRangeException.
        /// </summary>
        private int Byte4Int(byte[] b)
        {
            int s = 0;
            int s0 = b[0] & 0xff;
            int s1 = b[1] & 0xff;
            int s2 = b[2] & 0xff;
            int s3 = b[3] & 0xff;
            s = s0 << 24 | s1 << 16 | s2 << 8 | s3;
            return s;
        }
        /// <summary>
        /// Sets the caller's variable to a fixed version text; no device traffic is involved.
        /// </summary>
        public void GetSdkVersion(ref string sdkVersion)
        {
            sdkVersion = "1.0.0";
        }

    }
}
