using System.Collections.Generic;

namespace AlnoVia
{
    /// <summary>
    /// Singleton that forwards device-watcher results from both the BLE and SPP back ends as one
    /// BluetoothDevice list.
    /// </summary>
    public class AsBluetoothManager
    {
        public delegate void WhenReceivedDeviceList(List<BluetoothDevice> devices);
        public WhenReceivedDeviceList whenReceivedDeviceList = null;
        Types.BluetoothType BluetoothTypeProp { get; set; }

        private static readonly object locker = new object();

        BluetoothLECode bluetoothLECode;
        BluetoothSPPCode bluetoothSPPCode;


        #region SharedInstance
        /// <summary>
        /// Created lazily by SharedAsBluetoothManager; the constructor is private so only that
        /// method can make one.
        /// </summary>
        static AsBluetoothManager uniqueInstance = null;
        private AsBluetoothManager()
        {
            bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            // Both back ends report to the same handler, so each entry is tagged with the type of
            // the last StartSearching call, not with the watcher that found it.
            bluetoothLECode.whenDeviceWatched += new BluetoothLECode.WhenDeviceWatched(WhenDeviceWatched);
            bluetoothSPPCode.whenDeviceWatched += new BluetoothSPPCode.WhenDeviceWatched(WhenDeviceWatched);
        }
        public static AsBluetoothManager SharedAsBluetoothManager()
        {
            // Double-checked lock: the outer test skips locking once created, the inner test stops
            // two racing threads from each building an instance.
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new AsBluetoothManager();
                    }
                }
            }
            return uniqueInstance;
        }
        #endregion

        #region Method        
        /// <summary>
        /// Builds a fresh list on every callback, so the caller receives whatever list the watcher
        /// passes, not an accumulated one; an empty input yields an empty list.
        /// </summary>
        private void WhenDeviceWatched(List<Windows.Devices.Enumeration.DeviceInformation> devices)
        {
            BluetoothDevice tempDevice = null;
            List<BluetoothDevice> tempDeviceList = new List<BluetoothDevice>();
            for (int i = 0; i < devices.Count; i++)
            {
                tempDevice = new BluetoothDevice();
                tempDevice.DeviceID = devices[i].Id;
                tempDevice.DeviceName = devices[i].Name;
                tempDevice.DeviceBluetoothType = BluetoothTypeProp;
                tempDeviceList.Add(tempDevice);
            }
            if(whenReceivedDeviceList != null)
            {
                whenReceivedDeviceList(tempDeviceList);
            }
        }


        public void StartSearching(Types.BluetoothType type)
        {
            // Stored before the watcher starts so early callbacks and StopSearching see the new
            // type.
            BluetoothTypeProp = type;
            if (type == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.StartBleDeviceWatcher();
            }
            else
            {
                bluetoothSPPCode.StartSppDeviceWatcher();
            }
        }
        public void StopSearching()
        {
            // Stops only the watcher of the last requested type; if none was requested, the
            // default enum value decides which one.
            if (BluetoothTypeProp == Types.BluetoothType.BluetoothBLE)
            {
                bluetoothLECode.StopBleDeviceWatcher();
            }
            else
            {
                bluetoothSPPCode.StopSppDeviceWatcher();
            }
        }
        public Types.BluetoothType GetSearchBluetoothType()
        {
            return BluetoothTypeProp;
        }
        #endregion
    }
}
