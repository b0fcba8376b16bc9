/*
 * Checks tag operations against the reader: inventory events, memory read and write, lock, kill,
 * EPC mask and temperature settings. Event frames are built from an ASCII head, binary tag bytes
 * and CR LF, since PC, EPC and RSSI data go as bytes, not text. Each access operation sends a ~ww
 * password frame before its own frame, and AssertFrames reads the two in that order. The
 * constructor connects over BLE before each test. results collects the names of acknowledgement
 * delegates as they are called.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlnoVia.Tests
{
    public class TagTests : ReaderTest
    {
        private const string Epc = "E2000017220A0123456789AB";
        private const string Password = "00000000";
        /// <summary>Length byte (0x80 + PC and EPC bytes), PC 3000, the EPC.</summary>
        private static readonly byte[] Tag = { 0x8E, 0x30, 0x00, 0xE2, 0x00, 0x00, 0x17, 0x22, 0x0A, 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB };
        /// <summary>',', RSSI 0x53, phase 64, frequency 900360 kHz.</summary>
        private static readonly byte[] Rssi = { (byte)',', 0x53, 64, 0x00, 0x0D, 0xBD, 0x08 };

        private readonly BlockingCollection<string> results = new BlockingCollection<string>();

        public TagTests()
        {
            ConnectBle();
        }

        private static byte[] Frame(string head, params byte[][] parts)
        {
            // The head is ASCII, then each part's bytes in order, then CR LF. For example,
            // Frame("~et", new byte[] { 0x80 }) gives six bytes: ~, e, t, 0x80, CR, LF.
            return Encoding.ASCII.GetBytes(head).Concat(parts.SelectMany(p => p)).Concat(new byte[] { 0x0D, 0x0A }).ToArray();
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Checks the password frame and the operation frame that follows it.
        /// </summary>
        private void AssertFrames(string operation)
        {
            // The first frame is ~ww followed by the password the operation was given; only then
            // does the operation's own frame come.
            Assert.Equal("~ww" + Password + "\r\n", reader.ReadFrame());
            Assert.Equal(operation, reader.ReadFrame());
        }

        [Fact]
        public void InventoryDeliversEachTag()
        {
            var tags = new BlockingCollection<TagData>();
            delegates.whenReceivedTagData = t => tags.Add(t);
            delegates.whenReceivedStartInventoryResult = () => results.Add("start");
            delegates.whenReceivedStopResult = () => results.Add("stop");

            Exchange(Sdk.StartInventory, "~af\r\n", "~Af0000\r\n");
            Assert.Equal("start", Next(results));

            // A length byte of 0x80 holds no PC or EPC bytes. The tag taken next is the full one,
            // so this empty frame delivers nothing.
            reader.Send(Frame("~et", new byte[] { 0x80 }));
            reader.Send(Frame("~et", Tag, Rssi));
            var tag = Next(tags);
            Assert.Equal("3000", tag.PC);
            Assert.Equal(Epc, tag.EPC);
            Assert.Equal(-47.03, tag.Rssi, 2);
            Assert.Equal(180, tag.Phase);
            Assert.Equal("900.36", tag.Frequency);
            Assert.Equal(Types.TagType.EPC, tag.TagType);

            // Without the Rssi part the tag still arrives, with Frequency left null.
            reader.Send(Frame("~et", Tag));
            tag = Next(tags);
            Assert.Equal(Epc, tag.EPC);
            Assert.Null(tag.Frequency);

            // Temperature inventory goes out as ~af1,0 and moisture as ~af0. The ~eh frames that
            // follow carry three more bytes after the Rssi part.
            Sdk.StartInventoryTemperature();
            Assert.Equal("~af1,0\r\n", reader.ReadFrame());
            reader.Send(Frame("~eh", Tag, Rssi, new byte[] { 49, 0x89, 0xC4 }));
            tag = Next(tags);
            Assert.Equal(Types.TagType.Temperature, tag.TagType);
            Assert.Equal(-25.0, tag.Temperature);

            Sdk.StartInventoryMoisture();
            Assert.Equal("~af0\r\n", reader.ReadFrame());
            // The last two bytes, 0x01 and 0x2C, read big-endian give 300, the moisture the test
            // expects.
            reader.Send(Frame("~eh", Tag, Rssi, new byte[] { 48, 0x01, 0x2C }));
            tag = Next(tags);
            Assert.Equal(Types.TagType.Moisture, tag.TagType);
            Assert.Equal(300, tag.Moisture);

            Exchange(Sdk.Stop, "~as\r\n", "~As0000\r\n");
            Assert.Equal("stop", Next(results));
            // The pause lets any stray tag arrive before the queue is checked empty.
            Thread.Sleep(100);
            Assert.Empty(tags);
        }

        [Fact]
        public void ReadSendsThePasswordThenTheRequestAndDeliversTheTagData()
        {
            var read = new TaskCompletionSource<Tuple<Types.CommandType, Types.ResultCode, TagData, string[]>>();
            delegates.whenReceivedSetPasswordResult = () => results.Add("password");
            delegates.whenReceivedReadResult = () => results.Add("read");
            delegates.whenReceivedReadTagData = (command, code, tag, fields) => read.TrySetResult(Tuple.Create(command, code, tag, fields));

            // The offset 12 goes out as c, in hexadecimal, and the EPC area goes out as 1.
            Sdk.Read(Types.DataArea.EPC, 12, 6, Password);
            AssertFrames("~ar1,c,6\r\n");
            reader.Send("~Ww0000\r\n");
            Assert.Equal("password", Next(results));
            reader.Send("~Ar0000\r\n");
            Assert.Equal("read", Next(results));

            // The read event holds the tag and Rssi bytes, then comma-separated fields that arrive
            // as the string array.
            reader.Send(Frame("~er0000,r,", Tag, Rssi, Ascii(",ABCD,1234")));
            var result = Result(read);
            Assert.Equal(Types.CommandType.ReadMemory, result.Item1);
            Assert.Equal(Types.ResultCode.NoError, result.Item2);
            Assert.Equal(Epc, result.Item3.EPC);
            Assert.Equal(new[] { "ABCD", "1234" }, result.Item4);
        }

        [Fact]
        public void ReadOfNoWordsSendsNothing()
        {
            // Zero words returns 1 and writes no frame, not even the password frame.
            Assert.Equal(1u, Sdk.Read(Types.DataArea.EPC, 2, 0, Password));
            reader.AssertNothingSent();
        }

        [Fact]
        public void WritesSplitTheDataIntoPaddedWords()
        {
            delegates.whenReceivedWriteResult = () => results.Add("write");

            // ABCDE is cut into four-character words, with the last padded with 0 to E000. The
            // word count 2 follows area 1 and offset 2.
            Sdk.Write(Types.DataArea.EPC, 2, "ABCDE", Password);
            AssertFrames("~aw1,2,2,ABCD,E000\r\n");
            reader.Send("~Aw0000\r\n");
            Assert.Equal("write", Next(results));

            // Both passwords are written as two words in area 0: the access password at offset 2
            // and the kill password at offset 0.
            Sdk.SetAccessPassword("12345678", Password);
            AssertFrames("~aw0,2,2,1234,5678\r\n");
            Sdk.SetKillPassword("87654321", Password);
            AssertFrames("~aw0,0,2,8765,4321\r\n");
        }

        [Fact]
        public void LockFamilySendsItsMasks()
        {
            delegates.whenReceivedLockResult = () => results.Add("lock");
            delegates.whenReceivedPermaLockResult = () => results.Add("permalock");
            delegates.whenReceivedKillResult = () => results.Add("kill");

            Sdk.Lock(true, false, true, false, false, Password);
            // Lock and PermaLock send the same two fields for these flags, while UnLock sends 00
            // in the first field and keeps the second.
            AssertFrames("~al14,14\r\n");
            reader.Send("~Al0000\r\n");
            Assert.Equal("lock", Next(results));

            Sdk.UnLock(true, false, true, false, false, Password);
            AssertFrames("~al00,14\r\n");

            Sdk.PermaLock(true, false, true, false, false, Password);
            AssertFrames("~ap14,14\r\n");
            reader.Send("~Ap0000\r\n");
            Assert.Equal("permalock", Next(results));

            // Kill carries its password in its own frame, with no ~ww frame before it.
            Exchange(() => Sdk.Kill("12345678"), "~ak12345678\r\n", "~Ak0000\r\n");
            Assert.Equal("kill", Next(results));
        }

        [Fact]
        public void EpcMaskIsSetReadBackAndCleared()
        {
            var mask = new TaskCompletionSource<Tuple<int, string, int>>();
            delegates.whenReceivedSetEPCMaskResult = () => results.Add("set");
            delegates.whenReceivedClearEPCMaskResult = () => results.Add("clear");
            delegates.whenReceivedEPCMaskData = (offset, data, length) => mask.TrySetResult(Tuple.Create(offset, data, length));

            // The offset goes out halved, 32 as 16, while the length 16 is sent as it is.
            Exchange(() => Sdk.SetEPCMaskData(32, "E200", 16), "~wD16,16,E200\r\n", "~WD0000\r\n");
            Assert.Equal("set", Next(results));

            // A value of 1 makes the SDK ask for mask 0 with ~rD0. That reply's offset 16 is
            // doubled back to 32.
            Exchange(Sdk.GetEPCMaskData, "~rD\r\n", "~RD00001\r\n");
            Assert.Equal("~rD0\r\n", reader.ReadFrame());
            reader.Send("~RD00000,16,16,E200\r\n");
            Assert.Equal(Tuple.Create(32, "E200", 16), Result(mask));

            Exchange(Sdk.ClearEPCMaskData, "~wd0\r\n", "~Wd0000\r\n");
            Assert.Equal("clear", Next(results));
        }

        [Fact]
        public void NoMaskAsksForNone()
        {
            // A value of 0 makes the SDK ask for no mask at all.
            Exchange(Sdk.GetEPCMaskData, "~rD\r\n", "~RD00000\r\n");
            reader.AssertNothingSent();
        }

        [Fact]
        public void TemperatureSettingsAreSentAndRead()
        {
            var temperature = new TaskCompletionSource<string>();
            var work = new TaskCompletionSource<Tuple<string, string>>();
            delegates.whenReceivedSetTemperatureResult = () => results.Add("set");
            delegates.whenReceivedTemperature = t => temperature.TrySetResult(t);
            delegates.whenReceivedWorkTemperature = (t, threshold) => work.TrySetResult(Tuple.Create(t, threshold));

            var culture = Thread.CurrentThread.CurrentCulture;
            // Under a culture with a decimal comma, 25.5 still goes out as the integer 2550 in
            // hundredths, with no separator to vary.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Exchange(() => Sdk.SetTemperature(1, 25.5, 0), "~wT1,2550,0\r\n", "~WT0000\r\n");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal("set", Next(results));

            Exchange(Sdk.GetTemperature, "~rT\r\n", "~RT00001,2550,0,2310\r\n");
            // The last field, 2310, is read as hundredths and passed on as 23.10.
            Assert.Equal("23.10", Result(temperature));

            // This reply comes with no request, and both fields, 2550 and -310, come out in
            // hundredths with two decimals.
            reader.Send("~RA00002550,-310\r\n");
            Assert.Equal(Tuple.Create("25.50", "-3.10"), Result(work));
        }
    }
}
