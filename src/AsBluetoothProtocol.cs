/*
 * Routes connect, disconnect, send and incoming events for one BluetoothDevice to whichever shared
 * back end, BLE or SPP, matches the device's type. The constructor points both back ends'
 * connection and data callbacks at this instance's private forwarders. Those forwarders pass
 * events on to the handlers set through SetDelegate or the public fields. Because the back ends
 * are shared singletons, these assignments replace whatever another instance had set. Connect also
 * moves the forwarders so that only the back end in use keeps them before it starts connecting.
 */
namespace AlnoVia
{
    public class AsBluetoothProtocol : VelviVelProtocol
    {
        /// <summary>
        /// Copied from the device in the constructor. Disconnect and Send route by this copy, while
        /// Connect reads the device's own type.
        /// </summary>
        Types.BluetoothType _currentBluetoothType { get; set; }
        BluetoothDevice _currentConnectedDevice { get; set; }

        private BluetoothLECode _bluetoothLECode;
        private BluetoothSPPCode _bluetoothSPPCode;

        public VelviVelDelegate.WhenDeviceIsConnected whenDeviceIsConnected = null;
        public VelviVelDelegate.WhenReceivedData whenReceivedData = null;

        public AsBluetoothProtocol(BluetoothDevice bluetoothDevice)
        {
            _currentConnectedDevice = bluetoothDevice;
            _currentBluetoothType = bluetoothDevice.DeviceBluetoothType;

            _bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            // Plain assignment rather than +=, so any handler already on the shared back end is
            // discarded.
            _bluetoothLECode.whenDeviceIsConnected = new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
            _bluetoothLECode.whenReceivedData = new BluetoothLECode.WhenReceivedData(ReceivedData);

            _bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            _bluetoothSPPCode.whenDeviceIsConnected = new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
            _bluetoothSPPCode.whenReceiveData = new BluetoothSPPCode.WhenReceiveData(ReceivedData);
        }

        private void DeviceIsConnected(bool isConnected)
        {
            // Connection state from either back end is forwarded only when a handler is set;
            // otherwise it is dropped.
            if(whenDeviceIsConnected != null)
            {
                whenDeviceIsConnected(isConnected);
            }
        }
        private void ReceivedData(byte[] data)
        {
            if(whenReceivedData != null)
            {
                whenReceivedData(data);
            }
        }
        public void SetDelegate(VelviVelDelegate.WhenReceivedData receivedData, VelviVelDelegate.WhenDeviceIsConnected deviceIsConnected)
        {
            whenReceivedData = receivedData;
            whenDeviceIsConnected = deviceIsConnected;
        }

        #region VelviVelProtocol implement
        public override uint Connect()
        {
            if (_currentConnectedDevice.DeviceBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                // Removal works because a new delegate on the same target and method compares
                // equal to the one added earlier. The null check skips removal when nothing is
                // attached.
                if (_bluetoothSPPCode.whenDeviceIsConnected != null)
                {
                    _bluetoothSPPCode.whenDeviceIsConnected -= new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
                    _bluetoothSPPCode.whenReceiveData -= new BluetoothSPPCode.WhenReceiveData(ReceivedData);
                }
                // Adds only when the back end has no handler, so a second Connect does not
                // register the forwarders twice. If another object's handler is already present,
                // nothing is added.
                if (_bluetoothLECode.whenDeviceIsConnected == null)
                {
                    _bluetoothLECode.whenDeviceIsConnected += new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
                    _bluetoothLECode.whenReceivedData += new BluetoothLECode.WhenReceivedData(ReceivedData);
                }
                _bluetoothLECode.ConnectDevice(_currentConnectedDevice.DeviceID);
            }
            else
            {
                if (_bluetoothLECode.whenDeviceIsConnected != null)
                {
                    _bluetoothLECode.whenDeviceIsConnected -= new BluetoothLECode.WhenDeviceIsConnected(DeviceIsConnected);
                    _bluetoothLECode.whenReceivedData -= new BluetoothLECode.WhenReceivedData(ReceivedData);
                }

                if (_bluetoothSPPCode.whenDeviceIsConnected == null)
                {
                    _bluetoothSPPCode.whenDeviceIsConnected += new BluetoothSPPCode.WhenDeviceIsConnected(DeviceIsConnected);
                    _bluetoothSPPCode.whenReceiveData += new BluetoothSPPCode.WhenReceiveData(ReceivedData);
                }
                _bluetoothSPPCode.ConnectDevice(_currentConnectedDevice.DeviceID);
            }
            // Returns 0 whatever happens; connection state is reported only through the
            // DeviceIsConnected callback.
            return 0;
        }
        public override uint Disconnect()
        {
            if (_currentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                _bluetoothLECode.DisconnectDevice();
            }
            else
            {
                _bluetoothSPPCode.DisconnectDevice();
            }
            return 0;
        }
        public override uint Send(byte[] data)
        {
            // Any type other than BluetoothBLE sends over SPP.
            if (_currentBluetoothType == Types.BluetoothType.BluetoothBLE)
            {
                _bluetoothLECode.SendData(data);
            }
            else
            {
                _bluetoothSPPCode.SendData(data);
            }
            return 0;
        }
        #endregion

        public BluetoothDevice GetCurrentConnectedAsBridge()
        {
            return _currentConnectedDevice;
        }
    }
}
