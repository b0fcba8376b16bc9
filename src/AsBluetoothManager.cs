/*
 * Turns device discovery from the shared BLE and SPP back ends into one stream of BluetoothDevice
 * lists for a single subscriber. A lazily built singleton subscribes to both back ends' watcher
 * events when it is created. Each batch they report is converted, tagged with its source type and
 * passed to whenReceivedDeviceList. StartSearching records the requested type and starts the
 * matching watcher, and StopSearching halts both.
 */
using System.Collections.Generic;

namespace AlnoVia
{
    public class AsBluetoothManager
    {
        public delegate void WhenReceivedDeviceList(List<BluetoothDevice> devices);
        /// <summary>
        /// Single subscriber for converted batches. Assigning it replaces any earlier handler, and
        /// while it is null each batch is converted and then dropped.
        /// </summary>
        public WhenReceivedDeviceList whenReceivedDeviceList = null;
        /// <summary>
        /// Holds the last type passed to StartSearching; StopSearching does not reset it.
        /// </summary>
        Types.BluetoothType SearchBluetoothType { get; set; }

        private static readonly object locker = new object();

        BluetoothLECode bluetoothLECode;
        BluetoothSPPCode bluetoothSPPCode;


        #region SharedInstance
        static AsBluetoothManager uniqueInstance = null;
        private AsBluetoothManager()
        {
            bluetoothLECode = BluetoothLECode.SharedBluetoothLECode();
            bluetoothSPPCode = BluetoothSPPCode.SharedBluetoothSPPCode();
            // Both back ends report to the same handler, each entry tagged with the type of the
            // watcher that found it.
            bluetoothLECode.whenDeviceWatched += devices => WhenDeviceWatched(devices, Types.BluetoothType.BluetoothBLE);
            bluetoothSPPCode.whenDeviceWatched += devices => WhenDeviceWatched(devices, Types.BluetoothType.BluetoothSPP);
        }
        public static AsBluetoothManager SharedAsBluetoothManager()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    // The second check inside the lock means that two threads which both saw null
                    // still construct and subscribe only one instance.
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
        private void WhenDeviceWatched(List<Windows.Devices.Enumeration.DeviceInformation> devices, Types.BluetoothType type)
        {
            BluetoothDevice tempDevice = null;
            List<BluetoothDevice> tempDeviceList = new List<BluetoothDevice>();
            // Copies only Id and Name from each entry. An empty batch still produces an empty list
            // that is passed on. For example, two entries from the SPP watcher become two
            // BluetoothDevice objects, both tagged BluetoothSPP.
            for (int i = 0; i < devices.Count; i++)
            {
                tempDevice = new BluetoothDevice();
                tempDevice.DeviceID = devices[i].Id;
                tempDevice.DeviceName = devices[i].Name;
                tempDevice.DeviceBluetoothType = type;
                tempDeviceList.Add(tempDevice);
            }
            if(whenReceivedDeviceList != null)
            {
                whenReceivedDeviceList(tempDeviceList);
            }
        }


        public void StartSearching(Types.BluetoothType type)
        {
            // Stored before the watcher starts so GetSearchBluetoothType sees the new type.
            SearchBluetoothType = type;
            // Only BluetoothBLE selects the LE watcher; every other type value starts the SPP
            // watcher.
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
            // Stops both watchers, since a search of the other type may still run.
            bluetoothLECode.StopBleDeviceWatcher();
            bluetoothSPPCode.StopSppDeviceWatcher();
        }
        public Types.BluetoothType GetSearchBluetoothType()
        {
            return SearchBluetoothType;
        }
        #endregion
    }
}
