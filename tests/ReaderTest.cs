using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
        /// Points the setting at these readers and searches; each list the manager reports is queued.
        /// </summary>
        protected static BlockingCollection<List<BluetoothDevice>> Search(Types.BluetoothType type, string setting)
        {
            var lists = new BlockingCollection<List<BluetoothDevice>>();
            Environment.SetEnvironmentVariable(Reader.Setting, setting);
            var manager = AsBluetoothManager.SharedAsBluetoothManager();
            manager.whenReceivedDeviceList = devices => lists.Add(devices);
            manager.StartSearching(type);
            return lists;
        }

        protected static void StopSearching()
        {
            AsBluetoothManager.SharedAsBluetoothManager().StopSearching();
            AsBluetoothManager.SharedAsBluetoothManager().whenReceivedDeviceList = null;
        }

        /// <summary>
        /// Searches the one reader of this setting and returns it.
        /// </summary>
        protected static BluetoothDevice Find(Types.BluetoothType type, string setting)
        {
            var lists = Search(type, setting);
            try
            {
                return Assert.Single(Next(lists));
            }
            finally
            {
                StopSearching();
            }
        }

        protected static string Kind(Types.BluetoothType type)
        {
            return type == Types.BluetoothType.BluetoothBLE ? "BLE" : "SPP";
        }

        /// <summary>
        /// Connects to this test's reader and returns what whenDeviceIsConnected reported first.
        /// </summary>
        protected bool Connect(Types.BluetoothType type, string name = "PADDLE-01")
        {
            var device = Find(type, reader.Entry(Kind(type), name));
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
