/*
 * Checks tools that need no reader: two CRC-16 variants on the check string, the SDK version text,
 * and the log file with its level filter and Shift-JIS text.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace AlnoVia.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ChecksumsOfTheCheckString()
        {
            var data = Encoding.ASCII.GetBytes("123456789");
            // Both functions get the 9 bytes of the usual CRC check input 123456789 and are
            // compared with fixed check values.
            Assert.Equal(0x29B1, Tools.CRC16_CCITT_FALSE(data, 9));
            Assert.Equal(0x31C3, Tools.CRC16_CCITT(data, 9));
        }

        [Fact]
        public void SdkVersion()
        {
            string version = null;
            VelviVel.SharedVelviVel().GetSdkVersion(ref version);
            Assert.Equal("1.0.0", version);
        }

        [Fact]
        public void LogWritesTheDaysFileInShiftJisAndDropsEntriesBelowTheLevel()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var oldFolder = Log.LogFolder;
            // The log goes to a fresh temp folder, which the finally block swaps back and deletes.
            Log.LogFolder = folder;
            Log.LogLevel = Log.LogMode.Info;
            try
            {
                Log.Debug("below the level");
                Log.Info("読取開始");

                // The file name is LogFile plus the two-digit day of the month: day 7 adds 07.log.
                var file = Path.Combine(folder, Log.LogFile + DateTime.Now.ToString("dd") + ".log");
                var text = Encoding.GetEncoding("Shift-JIS").GetString(File.ReadAllBytes(file));
                // Each line is a date and time, a tab, [Info] and the message.
                Assert.Matches(@"(?m)^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\t\[Info\]読取開始\r?$", text);
                Assert.DoesNotContain("below the level", text);
            }
            finally
            {
                Log.LogFolder = oldFolder;
                Log.LogLevel = Log.LogMode.Debug;
                Directory.Delete(folder, true);
            }
        }
    }
}
