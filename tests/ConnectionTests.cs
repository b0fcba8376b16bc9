/*
 * Tests how AsBluetoothManager finds readers and how the SDK connects to them. Each reader is a
 * local TCP Reader whose entry is put in the environment variable named by Reader.Setting. Search
 * tests queue every device list the manager reports and change the variable between reports to
 * watch readers appear and go. Connection tests queue whenDeviceIsConnected reports, then pass one
 * request frame and its reply to show the link carries data. Several tests drop or dispose the
 * reader to check that a lost link is reported as false.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AlnoVia.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own Reader, delegates and
    /// setting, and ReaderTest.Dispose tidies up after it.
    /// </summary>
    public class ConnectionTests : ReaderTest
    {
        [Fact]
        public void BleSearchListsReadersWithThePrefixUntilTheyGo()
        {
            // Entries are joined with ';'. Only the PADDLE- name is expected in the list, so
            // OTHER-01 is left out by its name.
            var lists = Search(Types.BluetoothType.BluetoothBLE, reader.Entry("BLE", "OTHER-01") + ";" + reader.Entry("BLE", "PADDLE-01"));
            try
            {
                var device = Assert.Single(Next(lists));
                Assert.Equal("PADDLE-01", device.DeviceName);
                Assert.Equal(Types.BluetoothType.BluetoothBLE, device.DeviceBluetoothType);
                Assert.Equal(Types.BluetoothType.BluetoothBLE, AsBluetoothManager.SharedAsBluetoothManager().GetSearchBluetoothType());

                // Changing the setting during the search makes the next reported list empty, so
                // the manager reads the setting again for each report.
                Environment.SetEnvironmentVariable(Reader.Setting, reader.Entry("BLE", "OTHER-01"));
                Assert.Empty(Next(lists));
            }
            finally
            {
                StopSearching();
            }
        }

        [Fact]
        public void SppSearchKeepsBothPrefixes()
        {
            var lists = Search(Types.BluetoothType.BluetoothSPP,
                reader.Entry("SPP", "PADDLE-02") + ";" + reader.Entry("SPP", "OTHER-03") + ";" + reader.Entry("SPP", "AsReacher-04"));
            try
            {
                Next(lists);
                var devices = Next(lists);
                // Names starting with PADDLE- and AsReacher- are both kept, in the order of the
                // setting, while OTHER-03 is left out.
                Assert.Equal(new[] { "PADDLE-02", "AsReacher-04" }, devices.Select(d => d.DeviceName));
                Assert.All(devices, d => Assert.Equal(Types.BluetoothType.BluetoothSPP, d.DeviceBluetoothType));
            }
            finally
            {
                StopSearching();
            }
        }

        [Fact]
        public void SearchesOfBothTypesTagEachReaderWithTheTypeThatFoundIt()
        {
            var lists = Search(Types.BluetoothType.BluetoothBLE, reader.Entry("BLE", "PADDLE-B1"));
            try
            {
                Next(lists);
                var both = reader.Entry("BLE", "PADDLE-B1") + ";" + reader.Entry("SPP", "PADDLE-S1");
                Environment.SetEnvironmentVariable(Reader.Setting, both);
                AsBluetoothManager.SharedAsBluetoothManager().StartSearching(Types.BluetoothType.BluetoothSPP);
                // The SPP search reports only the SPP entry, even though the setting also holds a
                // BLE one.
                Assert.Equal(Types.BluetoothType.BluetoothSPP, Assert.Single(Next(lists)).DeviceBluetoothType);

                // Adding a second BLE entry brings a list from the BLE search, still running, with
                // both BLE readers tagged BLE.
                Environment.SetEnvironmentVariable(Reader.Setting, both + ";" + reader.Entry("BLE", "PADDLE-B2"));
                var devices = Next(lists);
                Assert.Equal(new[] { "PADDLE-B1", "PADDLE-B2" }, devices.Select(d => d.DeviceName));
                Assert.All(devices, d => Assert.Equal(Types.BluetoothType.BluetoothBLE, d.DeviceBluetoothType));
            }
            finally
            {
                StopSearching();
            }
        }

        [Fact]
        public void BleReaderIsFoundConnectedAndAnswers()
        {
            ConnectBle();
            var version = new TaskCompletionSource<string>();
            // delegates was handed to the SDK inside Connect, and setting one of its fields
            // afterwards still takes effect; every test here relies on that.
            delegates.whenReceivedFirmwareVersion = v => version.TrySetResult(v);

            Sdk.GetFirmwareVersion();
            Assert.Equal("~rv\r\n", reader.ReadFrame());
            // A reply repeats the command letter in upper case and puts four zeros before its
            // payload. The delegate gets only what follows them, so 00001.2.3 yields 1.2.3.
            reader.Send("~Rv00001.2.3\r\n");

            Assert.Equal("1.2.3", Result(version));
        }

        [Fact]
        public void BleReportsFalseOnDisconnectAndWhenTheReaderDrops()
        {
            ConnectBle();
            var reports = Reports();
            Sdk.Disconnect();
            Assert.False(Next(reports));
            // Drop accepts the SDK's pending link if it was never taken and closes it, so the
            // reconnect below is accepted fresh.
            reader.Drop();

            ConnectBle();
            reports = Reports();
            // The request makes the reader accept and read the live link, so the false report that
            // follows comes from the reader going away.
            Sdk.GetBattery();
            Assert.Equal("~re\r\n", reader.ReadFrame());
            reader.Drop();
            Assert.False(Next(reports));
        }

        [Fact]
        public void BleReportsFalseWhenTheReaderDoesNotListen()
        {
            // With the listener stopped nothing answers at the entry's port, so the first report
            // is false.
            reader.Dispose();
            Assert.False(Connect(Types.BluetoothType.BluetoothBLE));
        }

        [Fact]
        public void AReaderThatHasGoneOrAnIdOfNoneIsReportedFalseEachTime()
        {
            Sdk.SetDelegates(delegates);
            foreach (var type in new[] { Types.BluetoothType.BluetoothBLE, Types.BluetoothType.BluetoothSPP })
            {
                var device = Find(type, reader.Entry(Kind(type), "PADDLE-01"));
                // Clearing the setting after the device was found means the device is gone when
                // Connect runs.
                Environment.SetEnvironmentVariable(Reader.Setting, null);
                var reports = Reports();
                Sdk.Connect(device);
                Assert.False(Next(reports));

                // With the ID "none", each of the two attempts gives its own false report.
                device.DeviceID = "none";
                Sdk.Connect(device);
                Assert.False(Next(reports));
                Sdk.Connect(device);
                Assert.False(Next(reports));
            }
        }

        [Fact]
        public void BleSwitchesToASecondReader()
        {
            ConnectBle();
            // A second reader on its own port; the SDK switches to it while still connected to the
            // first.
            using (var second = new Reader())
            {
                var device = Find(Types.BluetoothType.BluetoothBLE, second.Entry("BLE", "PADDLE-02"));
                var reports = Reports();
                var battery = new TaskCompletionSource<int>();
                delegates.whenReceivedBattery = b => battery.TrySetResult(b);

                Sdk.Connect(device);
                Assert.True(Next(reports));
                Sdk.GetBattery();
                Assert.Equal("~re\r\n", second.ReadFrame());
                second.Send("~Re000085\r\n");
                Assert.Equal(85, Result(battery));
                bool again;
                // Switching on BLE gives exactly one true report, and any other report within 300
                // ms fails the test.
                Assert.False(reports.TryTake(out again, 300), "a second report came");
                // Before the second reader closes, so that no late report reaches the next test.
                Sdk.Disconnect();
            }
        }

        [Fact]
        public void SppSwitchesToASecondReader()
        {
            Assert.True(Connect(Types.BluetoothType.BluetoothSPP));
            using (var second = new Reader())
            {
                var device = Find(Types.BluetoothType.BluetoothSPP, second.Entry("SPP", "PADDLE-02"));
                var reports = Reports();

                Sdk.Connect(device);
                // Switching on SPP reports false first and then true, unlike the single report on
                // BLE.
                Assert.False(Next(reports));
                Assert.True(Next(reports));
                Sdk.GetBattery();
                Assert.Equal("~re\r\n", second.ReadFrame());
                // Before the second reader closes, so that no late report reaches the next test.
                Sdk.Disconnect();
            }
        }

        [Fact]
        public void SppReaderAnswersAndReportsFalseWhenItCloses()
        {
            Assert.True(Connect(Types.BluetoothType.BluetoothSPP));
            var battery = new TaskCompletionSource<int>();
            delegates.whenReceivedBattery = b => battery.TrySetResult(b);
            var reports = Reports();

            // The payload 85 after the four zeros of ~Re reaches whenReceivedBattery as an int.
            Exchange(Sdk.GetBattery, "~re\r\n", "~Re000085\r\n");
            Assert.Equal(85, Result(battery));

            reader.Drop();
            Assert.False(Next(reports));
        }

        [Fact]
        public void ComPortThatIsNotThereIsRefused()
        {
            // The test holds only where no COM99 port exists. Connect then returns 1.
            Assert.DoesNotContain("COM99", SerialPort.GetPortNames());
            Assert.Equal(1u, Sdk.Connect("COM99", 115200));
        }
    }
}
