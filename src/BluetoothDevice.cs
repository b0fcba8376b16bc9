namespace AlnoVia
{
    /// <summary>
    /// Describes a found reader; DeviceID is the key for connecting, while DeviceName is for
    /// display and need not be unique.
    /// </summary>
    public class BluetoothDevice
    {
        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// BluetoothBLE or BluetoothSPP decides which Bluetooth stack is used to reach the device.
        /// </summary>
        public Types.BluetoothType DeviceBluetoothType { get; set; }
    }
}
