/*
 * Checks that events the reader sends unasked reach the right delegates: barcode scans, button
 * presses and raw frames. Each test starts on a BLE link opened by the constructor and pushes
 * frames through the Reader.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlnoVia.Tests
{
    public class EventTests : ReaderTest
    {
        public EventTests()
        {
            // xUnit builds one instance per test, so this runs before each test and gives it its
            // own connected reader.
            ConnectBle();
        }

        [Fact]
        public void BarcodeScanDeliversTheDataAndItsSymbology()
        {
            var started = new TaskCompletionSource<bool>();
            var barcode = new TaskCompletionSource<Tuple<string, string>>();
            delegates.whenReceivedStartBarcodeScanResult = () => started.TrySetResult(true);
            delegates.whenReceivedBarcodeData = (data, name) => barcode.TrySetResult(Tuple.Create(Encoding.ASCII.GetString(data), name));

            Exchange(Sdk.StartBarcodeScan, "~ad\r\n", "~Ad0000\r\n");
            Assert.True(Result(started));

            // The two characters after ~eb pick the symbology name, and the data passed on keeps
            // its trailing CR LF.
            reader.Send("~eb0B4901234567894\r\n");
            Assert.Equal(Tuple.Create("4901234567894\r\n", "EAN13"), Result(barcode));
        }

        [Fact]
        public void ButtonEventsReachTheirDelegates()
        {
            var trigger = new TaskCompletionSource<Types.ButtonActionStatus>();
            var mode = new TaskCompletionSource<Types.ButtonActionStatus>();
            delegates.whenReceivedTriggerStatus = s => trigger.TrySetResult(s);
            delegates.whenReceivedModeStatus = s => mode.TrySetResult(s);

            // Both frames go in one write. The first field picks the trigger or mode button and
            // the second its state: 1 gives Down and 0 gives Up here.
            reader.Send("~es0,1\r\n~es1,0\r\n");

            Assert.Equal(Types.ButtonActionStatus.Down, Result(trigger));
            Assert.Equal(Types.ButtonActionStatus.Up, Result(mode));
        }

        [Fact]
        public void RawFramesPassAndArriveWhole()
        {
            var frames = new BlockingCollection<string>();
            delegates.whenReceivedData = f => frames.Add(Encoding.ASCII.GetString(f));

            Sdk.Send(Encoding.ASCII.GetBytes("~rv\r\n"));
            Assert.Equal("~rv\r\n", reader.ReadFrame());

            // The frame is split over two writes 100 ms apart and must still come out as one.
            reader.Send("~Rv00001.");
            Thread.Sleep(100);
            reader.Send("2.3\r\n");
            Assert.Equal("~Rv00001.2.3\r\n", Next(frames));

            reader.Send("~Rb00001\r\n~Re000085\r\n");
            Assert.Equal("~Rb00001\r\n", Next(frames));
            Assert.Equal("~Re000085\r\n", Next(frames));

            // This frame holds a CR LF inside its data and is still delivered whole.
            reader.Send("~RS0000AB\r\nCD\r\n");
            Assert.Equal("~RS0000AB\r\nCD\r\n", Next(frames));
        }
    }
}
