/*
 * Work crosses threads twice: the search callback stores the first reported device and signals a
 * ManualResetEvent that the main thread waits on, and the VelviVel callbacks then drive the
 * reader. The firmware version, battery and inventory requests are issued only once the link
 * reports connected, while the main thread just blocks until the console gives a line.
 */
using System;
using System.Threading;
using AlnoVia;

namespace Example
{
    /// <summary>
    /// Finds a reader (argument ble or spp), connects to the first one found, asks its firmware
    /// version and battery, starts an inventory and prints what arrives; Enter stops and disconnects.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Any first argument other than "spp", or no argument at all, selects BLE.
            var type = args.Length > 0 && args[0] == "spp" ? Types.BluetoothType.BluetoothSPP : Types.BluetoothType.BluetoothBLE;

            BluetoothDevice device = null;
            var found = new ManualResetEvent(false);
            var manager = AsBluetoothManager.SharedAsBluetoothManager();
            manager.whenReceivedDeviceList = devices =>
            {
                // The null check keeps the first chosen device when later lists arrive, so Set
                // runs only once.
                if (devices.Count > 0 && device == null)
                {
                    device = devices[0];
                    found.Set();
                }
            };
            manager.StartSearching(type);
            // WaitOne returns false if no list holding a device comes within five seconds, and the
            // program then ends with code 1.
            bool isFound = found.WaitOne(TimeSpan.FromSeconds(5));
            manager.StopSearching();
            if (!isFound)
            {
                Console.WriteLine("No reader found.");
                return 1;
            }
            Console.WriteLine("Found " + device.DeviceName);

            var velviVel = VelviVel.SharedVelviVel();
            var delegates = new VelviVelDelegate();
            delegates.whenDeviceIsConnected = isConnected =>
            {
                Console.WriteLine(isConnected ? "Connected" : "Disconnected");
                if (isConnected)
                {
                    velviVel.GetFirmwareVersion();
                    velviVel.GetBattery();
                    velviVel.StartInventory();
                }
            };
            delegates.whenReceivedFirmwareVersion = version => Console.WriteLine("Firmware version: " + version);
            delegates.whenReceivedBattery = battery => Console.WriteLine("Battery: " + battery + "%");
            delegates.whenReceivedStartInventoryResult = () => Console.WriteLine("Inventory started");
            delegates.whenReceivedTagData = tag => Console.WriteLine("Tag " + tag.EPC + " RSSI " + tag.Rssi.ToString("F2"));
            delegates.whenReceivedStopResult = () => Console.WriteLine("Stopped");
            velviVel.SetDelegates(delegates);
            velviVel.Connect(device);

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            velviVel.Stop();
            // Stop and Disconnect are half a second apart, so the stop result has that long to
            // arrive over the link while it is still open.
            Thread.Sleep(500);
            velviVel.Disconnect();
            return 0;
        }
    }
}
