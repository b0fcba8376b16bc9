/*
 * Checks that getter requests go out as the expected frames and that their replies are decoded.
 * Also checks that setters put their argument in the frame and that empty arguments send nothing.
 * The constructor connects over BLE before each test.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Xunit;

namespace AlnoVia.Tests
{
    public class SettingsTests : ReaderTest
    {
        public SettingsTests()
        {
            ConnectBle();
        }

        [Fact]
        public void GetterRepliesAreDecoded()
        {
            var region = new TaskCompletionSource<string>();
            var powerRange = new TaskCompletionSource<Tuple<int, int>>();
            var frequency = new BlockingCollection<int[]>();
            var baudRates = new TaskCompletionSource<string[]>();
            var frequencies = new TaskCompletionSource<string[]>();
            delegates.whenReceivedRegionCountry = r => region.TrySetResult(r);
            delegates.whenReceivedPowerRange = (min, max) => powerRange.TrySetResult(Tuple.Create(min, max));
            delegates.whenReceivedFrequency = f => frequency.Add(f);
            delegates.whenReceivedBaudRateList = b => baudRates.TrySetResult(b);
            delegates.whenReceivedFrequencyList = f => frequencies.TrySetResult(f);

            // The value 1 after the four zeros is expected as "Europe".
            Exchange(Sdk.GetRegionCountry, "~rg\r\n", "~Rg00001\r\n");
            Assert.Equal("Europe", Result(region));

            // The reply's minimum 5 is expected as 10, while the maximum 30 passes unchanged.
            Exchange(Sdk.GetPowerRange, "~ra\r\n", "~Ra00005,30\r\n");
            Assert.Equal(Tuple.Create(10, 30), Result(powerRange));

            // Each digit of 135 is one more than a channel index, giving 0, 2 and 4, and a lone 0
            // gives an empty array.
            Exchange(Sdk.GetFrequency, "~rL\r\n", "~RL0000135\r\n");
            Assert.Equal(new[] { 0, 2, 4 }, Next(frequency));
            Exchange(Sdk.GetFrequency, "~rL\r\n", "~RL00000\r\n");
            Assert.Empty(Next(frequency));

            // The values between commas are raw bytes, kept intact by Latin-1: 0x01C200 is 115200
            // and 0x0012C0 is 4800.
            Exchange(Sdk.GetBaudRateList, "~rI\r\n", "~RI0000,\u0001\u00C2\u0000,\u0000\u0012\u00C0\r\n");
            Assert.Equal(new[] { "115200bps", "4800bps" }, Result(baudRates));

            // The first field, 2, matches the number of frequencies that follow, and each one
            // gains MHz.
            Exchange(Sdk.GetFrequencyList, "~r9\r\n", "~R900002,920.5,921.0\r\n");
            Assert.Equal(new[] { "920.5MHz", "921.0MHz" }, Result(frequencies));
        }

        [Fact]
        public void SettersSendTheirArgumentAndReportTheReply()
        {
            var results = new BlockingCollection<string>();
            delegates.whenReceivedSetPowerGainResult = () => results.Add("power");
            delegates.whenReceivedSetFrequencyResult = () => results.Add("frequency");

            Exchange(() => Sdk.SetPowerGain(27), "~wp27\r\n", "~Wp0000\r\n");
            Assert.Equal("power", Next(results));

            // This is the reverse of the GetFrequency decoding: indexes 0, 2 and 4 go out as 135.
            Exchange(() => Sdk.SetFrequencyAssigned(new[] { 0, 2, 4 }), "~wL135\r\n", "~WL0000\r\n");
            Assert.Equal("frequency", Next(results));
        }

        [Fact]
        public void EmptyArgumentsSendNothing()
        {
            // Both calls return 0 without writing any frame.
            Assert.Equal(0u, Sdk.SetFrequencyAssigned(new int[0]));
            Assert.Equal(0u, Sdk.SetOperationTime(""));
            reader.AssertNothingSent();
        }

        [Fact]
        public void RestoreFactorySettingsIsAcknowledged()
        {
            var restored = new TaskCompletionSource<bool>();
            delegates.whenReceivedRestoreFactorySettings = () => restored.TrySetResult(true);

            Exchange(Sdk.RestoreFactorySettings, "~aa\r\n", "~Aa0000\r\n");
            Assert.True(Result(restored));
        }
    }
}
