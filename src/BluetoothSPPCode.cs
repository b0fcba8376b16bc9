/*
 * A process-wide singleton that finds paired Bluetooth devices, opens an RFCOMM stream socket to
 * one of them and exchanges raw bytes over it, reporting results only through three public
 * delegate fields. StartSppDeviceWatcher fills the Devices list from watcher events and hands the
 * whole list to whenDeviceWatched after each change; the caller then passes one of those ids to
 * ConnectDevice. Once connected, ReceiveDataLoop keeps reading and forwards chunks to
 * whenReceiveData, while SendData writes through the same socket. DisconnectDevice releases
 * reader, socket, writer and service and reports false; it runs on receive, send and connect
 * failures as well as when a caller asks for it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Bluetooth;
using Windows.Networking.Sockets;
using Windows.Foundation;

namespace AlnoVia
{
    public class BluetoothSPPCode
    {
        /// <summary>
        /// Each callback is a plain public field holding one delegate, so assigning replaces the
        /// previous one; every place that raises one checks it for null first.
        /// </summary>
        public WhenDeviceWatched whenDeviceWatched = null;
        public WhenReceiveData whenReceiveData = null;
        public WhenDeviceIsConnected whenDeviceIsConnected = null;
        /// <summary>
        /// whenDeviceWatched receives the Devices list object itself, so its contents keep changing
        /// as later watcher events arrive.
        /// </summary>
        public delegate void WhenDeviceWatched(List<DeviceInformation> devices);
        public delegate void WhenReceiveData(byte[] data);
        public delegate void WhenDeviceIsConnected(bool isConnected);

        private DeviceWatcher deviceWatcher = null;
        /// <summary>
        /// Static lock used only while creating the singleton instance.
        /// </summary>
        private static readonly object locker = new object();
        private StreamSocket chatSocket = null;
        private DataWriter chatWriter = null;
        private DataReader chatReader = null;
        private RfcommDeviceService chatService;
        private static BluetoothSPPCode uniqueInstance = null;

        private Windows.Devices.Bluetooth.BluetoothDevice  CurrentDevice { get; set; }

        /// <summary>
        /// An empty currentDeviceId means no device is chosen; ConnectDevice combines it with
        /// chatSocket and isConnecting to decide whether to skip, tear down first, or start fresh.
        /// </summary>
        private string currentDeviceId = "";
        private string CurrentDeviceName = "";
        private string currentRemoteServiceName = "";
        bool isConnecting = false;
        List<DeviceInformation> Devices = new List<DeviceInformation>();

        private BluetoothSPPCode() { }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from each creating one.
        /// </summary>
        public static BluetoothSPPCode SharedBluetoothSPPCode()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new BluetoothSPPCode();
                    }
                }
            }
            return uniqueInstance;
        }

        public void StartSppDeviceWatcher()
        {
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            // Watches only paired Bluetooth association endpoints, asking for address and
            // connection state so Updated events carry them. A watcher still running from an
            // earlier Start is stopped first.
            StopSppDeviceWatcher();
            deviceWatcher =
                    DeviceInformation.CreateWatcher("(" + Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromPairingState(true) + ")",
                                                                requestedProperties,
                                                                DeviceInformationKind.AssociationEndpoint);
            
            // The list is emptied before Start, so after a restart it is rebuilt from the new
            // watcher's Added events.
            Devices.Clear();
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;
            Console.WriteLine("SPP Search Start");
            deviceWatcher.Start();
        }

        public void StopSppDeviceWatcher()
        {
            if (deviceWatcher != null)
            {
                // Stop is called only while the watcher is in one of the two running states; the
                // reference is dropped in every case.
                if (DeviceWatcherStatus.Started == deviceWatcher.Status || DeviceWatcherStatus.EnumerationCompleted == deviceWatcher.Status)
                {
                    deviceWatcher.Stop();
                }

                deviceWatcher = null;
            }
        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Only devices whose name begins with one of two fixed prefixes are kept; any other
            // device is ignored and raises no callback.
            if (args.Name.StartsWith("PADDLE") || args.Name.StartsWith("AsReacher"))
            {
                // An id already in the list is not added twice, but the callback is still raised
                // with the unchanged list.
                if (Devices.Exists(d => d.Id == args.Id) == false)
                {
                    Devices.Add(args);
                }
                if (whenDeviceWatched != null)
                {
                    whenDeviceWatched(Devices);
                }
            }
        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            // Updates for ids not in the list, such as devices dropped by the name filter, are
            // ignored; a match merges the changed properties into the stored DeviceInformation.
            foreach (var deviceInfo in Devices)
            {
                if (args.Id == deviceInfo.Id)
                {
                    deviceInfo.Update(args);
                    if(whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    
                    break;
                }
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            foreach (var deviceInfo in Devices)
            {
                if (args.Id == deviceInfo.Id)
                {
                    // Removing inside the foreach is allowed only because break follows at once;
                    // going on with the enumeration after Remove would throw.
                    Devices.Remove(deviceInfo);
                    if (whenDeviceWatched != null)
                    {
                        whenDeviceWatched(Devices);
                    }
                    
                    break;
                }
            }
        }

        /// <summary>
        /// The returned Task completes as soon as the device lookup has been started, before any
        /// socket is opened, so callers learn the outcome only through whenDeviceIsConnected.
        /// Example: connected to A and called with B, the socket to A is closed, then B is looked
        /// up; called with A again while A is still connecting, nothing happens.
        /// </summary>
        public async Task ConnectDevice(String deviceId)
        {
            
            // Skip when a connect to the same id is already in progress, or a socket is already
            // open to this device.
            if ((isConnecting == true && currentDeviceId == deviceId)
                || (currentDeviceId != "" && chatSocket != null && currentDeviceId == deviceId)
                )
            {
                return;
            }
            // An open socket to a different device is torn down before reconnecting.
            if(currentDeviceId != "" && chatSocket != null && currentDeviceId != deviceId)
            {
                DisconnectDevice();
            }
            // Set before any asynchronous work, so a repeat call for the same id during the
            // connect hits the first guard and returns.
            currentDeviceId = deviceId;
            isConnecting = true;

            try
            {
                var fromIdOperation = Windows.Devices.Bluetooth.BluetoothDevice.FromIdAsync(deviceId);
                // The outer try/catch covers only starting the lookup; the outcome is handled
                // inside this handler, where each failure path clears isConnecting and
                // currentDeviceId and reports false.
                fromIdOperation.Completed = async (IAsyncOperation < Windows.Devices.Bluetooth.BluetoothDevice > asyncInfo, AsyncStatus asyncStatus) =>
                {
                    
                    // A device that is no longer available completes with a null result.
                    if (asyncStatus == AsyncStatus.Completed && asyncInfo.GetResults() != null)
                    {
                        CurrentDevice = asyncInfo.GetResults();

                        CurrentDeviceName = CurrentDevice.Name;

                        // Uncached makes the service list come from a fresh query to the device
                        // rather than from cached records.
                        var rfCommServices = await CurrentDevice.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);

                        if (rfCommServices.Services.Count > 0)
                        {
                            // The first RFCOMM service the device reports is used; no service id
                            // is checked.
                            chatService = rfCommServices.Services[0];
                            // An existing socket object is reused rather than replaced.
                            if (chatSocket == null)
                            {
                                chatSocket = new StreamSocket();
                            }
                            try
                            {
                            
                                await chatSocket.ConnectAsync(chatService.ConnectionHostName, chatService.ConnectionServiceName);
                            }

                            catch (InvalidOperationException ioe)
                            {
                                Log.Error("SPP: Connect invalid operation exception: " + ioe.Message + "(" + CurrentDeviceName + ")");
                                DisconnectDevice();
                                isConnecting = false;
                                currentDeviceId = "";
                                if (whenDeviceIsConnected != null)
                                {
                                    whenDeviceIsConnected(false);
                                }
                                return;
                            }
                            catch (Exception e)
                            {
                            
                                // One specific HResult gets its own log line; every exception here
                                // then goes through the same cleanup as the branch above.
                                if (e.HResult == -2147014788)
                                {
                                    Log.Error("SPP: No such service is known. The service cannot be found in the specified name space(" + CurrentDeviceName + ")");
                                }
          
                                DisconnectDevice();
                                isConnecting = false;
                                currentDeviceId = "";
                                if (whenDeviceIsConnected != null)
                                {
                                    whenDeviceIsConnected(false);
                                }
                                return;

                            }
                            // Reader and writer are created only after ConnectAsync succeeds, so
                            // both stay null while a connect is pending or has failed.
                            isConnecting = false;
                            currentRemoteServiceName = chatSocket.Information.RemoteServiceName;
                            chatWriter = new DataWriter(chatSocket.OutputStream);
                            chatReader = new DataReader(chatSocket.InputStream);
                            // Partial makes LoadAsync(1024) complete as soon as any bytes arrive
                            // instead of waiting for all 1024.
                            chatReader.InputStreamOptions = InputStreamOptions.Partial;
                            
                            // Started without await: it keeps reading on its own until the stream
                            // closes or a read fails.
                            ReceiveDataLoop();
                            // The connected callback is raised only when the socket reports a
                            // remote address.
                            if(chatSocket.Information.RemoteAddress != null && whenDeviceIsConnected != null)
                            {
                                whenDeviceIsConnected(true);
                            }
                            
                        }
                        else
                        {
                            isConnecting = false;
                            currentDeviceId = "";
                            Log.Info("SPP: GetRfcommServicesAsync count = 0(" + CurrentDeviceName + ")");
                            if (whenDeviceIsConnected != null)
                            {
                                whenDeviceIsConnected(false);
                            }
                        }
                    }
                    else
                    {
                        isConnecting = false;
                        currentDeviceId = "";
                        if (whenDeviceIsConnected != null)
                        {
                            whenDeviceIsConnected(false);
                        }
                    }
                };
            }
            catch (Exception ex)
            {

                isConnecting = false;
                currentDeviceId = "";
                Log.Error("SPP: No device found" + ex.ToString());
                if(whenDeviceIsConnected != null)
                {
                    whenDeviceIsConnected(false);
                }
            }
        }

        /// <summary>
        /// Each pass awaits one chunk of up to 1024 bytes, handles it, and calls itself to read the
        /// next; being async void, its exceptions never reach a caller. It stops when chatReader is
        /// null, when a read returns zero bytes, or when an error leads to a disconnect.
        /// </summary>
        private async void ReceiveDataLoop()
        {

            try
            {
                if(chatReader == null)
                {
                    return;
                }
                
                uint bytesRead = await chatReader.LoadAsync(1024);
                
                // Zero bytes read means the remote side closed the stream.
                if (bytesRead == 0)
                {
                    DisconnectDevice();                    
                    return;
                }
                byte[] arry = new byte[bytesRead];
                int zerocnt = 0; 
                chatReader.ReadBytes(arry);

                foreach (byte b in arry)
                {
                    if(b == 0)
                    {
                        zerocnt++;
                    }
                }
                // A chunk made only of zero bytes, e.g. 00 00 00, is discarded and reading goes
                // on.
                if (zerocnt == arry.Length)
                {
                    ReceiveDataLoop();
                    return;
                }
                // With no receive callback set, chunks are still read and then dropped, which
                // keeps the stream drained.
                if (whenReceiveData != null)
                {
                    // A chunk whose first byte is 'A' (0x41) never reaches whenReceiveData; it is
                    // only compared whole, as BitConverter's dash-separated hex text, against one
                    // fixed byte sequence, and a match schedules a delayed connected callback.
                    if(arry[0] == 'A')
                    {
                        string str = BitConverter.ToString(arry);
                        Console.WriteLine(">>>>>>>>>>>>" + str);
                        if (str == "41-54-2B-52-45-42-4F-4F-54-0D-0A")
                        {
                            // Task.Run keeps the 4-second wait off the receive path, so the next
                            // read starts at once.
                            Task task = Task.Run(() =>
                              {
                                  // After 4 s the connected callback is raised again, if one is set.
                                  Thread.Sleep(4000);
                                  Console.WriteLine(DateTime.Now.ToString("G") + "reboot");
                                  whenDeviceIsConnected?.Invoke(true);
                              });
                        }
                    }

                    else
                    {
                        Console.WriteLine("R: " + BitConverter.ToString(arry).Replace("-", " "));
                        whenReceiveData(arry);
                    }
                    
                }

                ReceiveDataLoop();
                
             }
            catch(Exception ex)
            {
                // Both HResult tests only choose the log line, except the second, which restarts
                // reading instead of disconnecting.
                if(ex.HResult == -2147014843)
                {
                    Log.Error("SPP: Disconnect triggered by remote device(" + CurrentDeviceName + ")");
                }
                else if (ex.HResult == -2147023901)
                {
                    Log.Error("SPP: The I/O operation has been aborted because of either a thread exit or an application request(" + CurrentDeviceName + ")");
                    
                    // The loop is restarted and the connection kept.
                    ReceiveDataLoop();
                    return;
                }
                // The device has been disconnected while its connection was open      

                Log.Error("SPP: ReceiveDataLoop error & Disconnect Device(" + CurrentDeviceName + ")");
                // When DisconnectDevice has already cleared chatReader, the failed read that its
                // disposal caused lands here and no second disconnect runs.
                if (chatReader != null)
                {
                    DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Releases the reader, socket, writer and service in that order and raises the callback
        /// with false. currentDeviceId and isConnecting are left as they are, which is harmless for
        /// ConnectDevice because its guards also need chatSocket to be non-null.
        /// </summary>
        public void DisconnectDevice()
        {
            if(chatReader!= null)
            {
                // The field is cleared before the reader is disposed: disposing ends the receive
                // loop's read, and the loop must then find no reader left to disconnect.
                var reader = chatReader;
                chatReader = null;
                reader.Dispose();
            }
            if (chatSocket != null)
            {
                chatSocket.Dispose();
                chatSocket = null;
            }
            if (chatWriter != null)
            {
                chatWriter.Dispose();
                chatWriter = null;
            }
            if(chatService != null)
            {
                chatService.Dispose();
                chatService = null;
            }
            // Blocks the calling thread for 200 ms before reporting the disconnect.
            Thread.Sleep(200);
            if (whenDeviceIsConnected != null)
            {
                whenDeviceIsConnected(false);
            }
        }

        /// <summary>
        /// An empty array or a missing writer returns silently, so sending before a connect
        /// completes does nothing. WriteBytes only buffers the data and StoreAsync pushes it to the
        /// socket; any failure is logged with the data read as ASCII and ends the connection.
        /// </summary>
        public async Task SendData(byte[] data)
        {
            try
            {
                if(data.Length == 0)
                {
                    return;
                }
                if(chatWriter == null)
                {
                    return;
                }
                
                chatWriter.WriteBytes(data);
                Console.WriteLine("S: " + BitConverter.ToString(data).Replace("-", " "));

                await chatWriter.StoreAsync();
            }
            catch(Exception ex)
            {
                Log.Error("SPP: Send data error(" + Encoding.ASCII.GetString(data) + "): " + ex.Message + "(" + CurrentDeviceName + ")");    
                // The remote device has disconnected the connection
                DisconnectDevice();
            }
        }
    }
}
