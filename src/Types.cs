/*
 * Groups the enums that describe reader settings, commands, replies and tag kinds as nested types,
 * reached as Types.X. Most members carry explicit values that are not in declaration order and
 * often not contiguous. Casting an integer to one of these enums is never checked by C#, so a
 * number with no matching member still becomes an unnamed enum value instead of failing.
 */
namespace AlnoVia
{
    public partial class Types
    {
        /// <summary>
        /// The nested enums are used without any instance, so nothing depends on constructing this
        /// class.
        /// </summary>
        public Types() { }

        /// <summary>
        /// Members are declared out of numeric order and with gaps, so convert by value, never by
        /// position; for example, Code11 is 12 although it is listed third.
        /// </summary>
        public enum BarcodeType
        {
            NoRead = 0,
            Code39 = 1,
            Code11 = 12,
            Codabar = 2,
            EAN13 = 11,
            Code128 = 3,
            EAN13With2Supps = 75,
            Industrial2Of5 = 4,
            EAN13With5Supps = 139,
            IATA2Of5 = 5,
            MSI = 14,
            Interleaved2Of5 = 6,
            EAN128 = 15,
            Code93 = 7,
            UPCE1 = 16,
            UPCA = 8,
            UPCE1With2Supps = 80,
            UPCAWith2Supps = 72,
            UPCAWith5Supps = 136,
            UPCE1With5Supps = 144,
            TriopticCode39 = 21,
            UPCE0 = 9,
            BooklandEAN = 22,
            UPCE0With2Supps = 73,
            CouponCode = 23,
            UPCE0With5Supps = 137,
            GS1DataBarLimitedRSSLimited = 49,
            EAN8 = 10,
            GS1DataBarRSS14 = 48,
            EAN8With2Supps = 74,
            GS1DataBarExpandedRSSExpanded = 50,
            EAN8With5Supps = 138,
            Matrix2Of5 = 13,
            ChinaPostChinese2Of5 = 114,
            Code32 = 32,
            UKPlessey = 19,
            ISBT128 = 25,
            PDF417 = 17,
            Aztec = 45,
            MicroPDF417 = 26,
            QR = 28,
            DataMatrix = 27,
            MicroQR = 44,
            HanXinCode = 255,
            Maxicode = 37,
            ITF14 = 192,
            ITF6 = 193,
            AIM128 = 194,
            ISSN = 195,
            ISBN = 196,
            GS1Databar = 197
        }
        /// <summary>
        /// Each value is an index, not a rate: (int)Baudrate._115200 is 2, not 115200. The leading
        /// underscore is needed because a C# identifier cannot begin with a digit.
        /// </summary>
        public enum Baudrate
        {
            _9600 = 0,
            _19200 = 1,
            _115200 = 2,
            _230400 = 3,
            _460800 = 4
        }
        public enum BluetoothType
        {
            BluetoothSPP = 0,
            BluetoothBLE = 1
        }
        /// <summary>
        /// Only 48 and 49 are named here; any other received value cast to this enum has no name.
        /// </summary>
        public enum ButtonActionStatus
        {
            Up = 48,
            Down = 49
        }
        public enum BuzzerStatus
        {
            Off = 0,
            Low = 1,
            High = 2
        }
        public enum CommandType
        {
            Inventory = 102,
            ReadMemory = 114,
            WriteMemory = 119,
            Kill = 107,
            Lock = 108,
            Unlock = 109,
            PermaLock = 112,
            BlockWrite = 87,
            BlockErase = 69,
            Stop = 115,
            DefaultParam = 97,
            SaveParam = 83,
            BuzzerStart = 117,
            DecodeStart = 100
        }
        public enum DataArea
        {
            Reserved = 0,
            EPC = 1,
            TID = 2,
            User = 3
        }
        public enum InventoryMode
        {
            Single = 0,
            Continuous = 1
        }
        public enum InventoryType
        {
            EPC = 0,
            Humiture = 1
        }
        /// <summary>
        /// NoError is the only success value; the other members fall in two separate ranges, so a
        /// range check such as "below 5" would miss most failures.
        /// </summary>
        public enum ResultCode
        {
            NoError = 0,
            OtherError = 1,
            Undefined = 2,
            MemoryOverrun = 3,
            MemoryLocked = 4,
            InsufficientPower = 11,
            HandleMismatch = 61441,
            CRCError = 61442,
            TagLost = 61446,
            CommandFormatError = 61447,
            OutOfRetries = 61449
        }
        public enum RssiOnOff
        {
            Off = 0,
            On = 1
        }
        /// <summary>
        /// Moisture and Temperature use the same numbers as the first two TemperatureTagType
        /// members, so the same integer can land in either enum without complaint.
        /// </summary>
        public enum TagType
        {
            EPC = 0,
            Moisture = 48,
            Temperature = 49
        }
        public enum TemperatureTagType
        {
            MRXW3TemperatureTagType_0 = 48,
            MRXW3TemperatureTagType_1 = 49,
            MRXW3TemperatureTagType_2 = 50,
            MRXW3TemperatureTagType_3 = 51,
            MRXW3TemperatureTagType_4 = 52
        }
    }
}
