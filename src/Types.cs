using System;

namespace AlnoVia
{
    /// <summary>
    /// Nested enums below are addressed as Types.X; the class itself holds no state.
    /// </summary>
    public class Types
    {
        public enum BluetoothType
        {
            BLE,
            CLASSIC,
            DUAL
        };

        /// <summary>
        /// Values are wire bytes, not ordinals, so changing one breaks matching against reader
        /// frames. StopInventory is 0x10 right after 0x09, so the numbering is not contiguous.
        /// </summary>
        public enum CommandType
        {
            Version = 0x01,
            Trigger = 0x02,
            FrequencyRegion = 0x03,
            RegionCountry = 0x04,
            EpcGen2Setting = 0x05,
            PowerSetting = 0x06,
            TagOperation = 0x07,
            StartSingleInventory = 0x08,
            StartContinuousInventory = 0x09,
            StopInventory = 0x10,
            EepromSetting = 0x11,
            TestMode = 0x80,
            SetBuzzerResult = 0x82,
            SetFrequencyResult = 0x84,
            SetEpcGen2SettingResult = 0x85,
            SetPowerGainResult = 0x86,
            TrigMode = 0x87,
            SetAutoOffSettingResult = 0x88,
            SetEepromResult = 0x89,
            GetSerialNumberResult = 0x90,
            GetBattery = 0x91,
            GetRegionCountry = 0x92,
            GetFrequencyRegionResult = 0x93,
            GetEpcGen2SettingResult = 0x95,
            GetPowerGainResult = 0x96,
            GetAutoOffSettingResult = 0x98,
            GetEepromResult = 0x99,
            /// <summary>
            /// Values from 0xE0 upward are error or terminal replies rather than results of a
            /// requested setting.
            /// </summary>
            UnknownCommandError = 0xE0,
            CheckSumError = 0xE1,
            PasswordForSetRequestError = 0xE2,
            UnknowTypeError = 0xF7,
            NoTagResult = 0xF8,
            TagAccessFailed = 0xF9,
            BarcodeDataResult = 0xFD,
            BarcodeTimeoutResult = 0xFE,
            STOP = 0xFF
        };

        /// <summary>
        /// Invalid sits outside the 0/1 range so a status that is neither off nor on stays
        /// distinguishable.
        /// </summary>
        public enum ButtonActionStatus
        {
            Off = 0,
            On = 1,
            Invalid = -1
        };

        public enum TagType
        {
            GEN_2 = 0,
            ATA = 1
        };

        public enum BuzzerStatus
        {
            OFF = 0,
            ON = 1
        };

        public enum RssiOnOff
        {
            OFF = 0,
            ON = 1
        };

        /// <summary>
        /// UNKNOWN is -1 so it can never collide with a mode value the reader reports.
        /// </summary>
        public enum InventoryMode
        {
            SWITCH = 0,
            PRESSING = 1,
            UNKNOWN = -1,
        };
        /// <summary>
        /// SUCCESS is 0x10, not 0, so a zeroed byte never reads as success.
        /// </summary>
        public enum ResultCode
        {
            SUCCESS = 0x10,
            ACCESS_PASSWORD_ERROR = 0x17,
            UNKNOWN = 0xFF
        };


    }
}
