using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnoVia.Tests
{
    /// <summary>
    /// A test with a reader played on 127.0.0.1, reached as an application reaches it: found by
    /// AsBluetoothManager, connected through VelviVel.
    /// </summary>
    public abstract class ReaderTest : IDisposable
    {
        protected readonly Reader reader = new Reader();
        protected readonly VelviVelDelegate delegates = new VelviVelDelegate();
        private bool connected;

        protected static VelviVel Sdk
        {
            get { return VelviVel.SharedVelviVel(); }
        }

        protected static T Result<T>(TaskCompletionSource<T> source)
        {
            Assert.True(source.Task.Wait(Reader.Wait), "nothing reached the delegate");
            return source.Task.Result;
        }

        protected static T Next<T>(BlockingCollection<T> queue)
        {
            T item;
            Assert.True(queue.TryTake(out item, Reader.Wait), "nothing reached the delegate");
            return item;
        }

        /// <summary>
        /// Makes the request, checks the frame that goes out and answers it.
        /// </summary>
        protected void Exchange(Func<uint> request, string frame, string reply)
        {
            request();
            Assert.Equal(frame, reader.ReadFrame());
            reader.Send(reply);
        }

        /// <summary>
        /// From now on, what whenDeviceIsConnected reports.
        /// </summary>
        protected BlockingCollection<bool> Reports()
        {
            var reports = new BlockingCollection<bool>();
            delegates.whenDeviceIsConnected = isConnected => reports.Add(isConnected);
            return reports;
        }

        /// <summary>
        /// Searches until a reader of this name is listed, then stops searching.
        /// </summary>
        protected static BluetoothDevice Find(Types.BluetoothType type, string name)
        {
            var manager = AsBluetoothManager.SharedAsBluetoothManager();
            var found = new TaskCompletionSource<BluetoothDevice>();
            manager.whenReceivedDeviceList = devices =>
            {
                var device = devices.Find(d => d.DeviceName == name);
                if (device != null)
                {
                    found.TrySetResult(device);
                }
            };
            manager.StartSearching(type);
            try
            {
                return Result(found);
            }
            finally
            {
                manager.StopSearching();
                manager.whenReceivedDeviceList = null;
            }
        }

        /// <summary>
        /// Connects to this test's reader and returns what whenDeviceIsConnected reported first.
        /// </summary>
        protected bool Connect(Types.BluetoothType type, string name = "PADDLE-01")
        {
            Environment.SetEnvironmentVariable(Reader.Setting, reader.Entry(type == Types.BluetoothType.BluetoothBLE ? "BLE" : "SPP", name));
            var device = Find(type, name);
            var report = new TaskCompletionSource<bool>();
            delegates.whenDeviceIsConnected = isConnected => report.TrySetResult(isConnected);
            Sdk.SetDelegates(delegates);
            Sdk.Connect(device);
            connected = true;
            return Result(report);
        }

        protected void ConnectBle()
        {
            Assert.True(Connect(Types.BluetoothType.BluetoothBLE));
        }

        public void Dispose()
        {
            if (connected)
            {
                delegates.whenDeviceIsConnected = null;
                Sdk.Disconnect();
            }
            reader.Dispose();
            Environment.SetEnvironmentVariable(Reader.Setting, null);
        }
    }
}
