/*
 * Declares one delegate type for each reader event or reply, plus a public field of that type, so
 * a single instance works as a table of callbacks for the rest of the program. An application
 * subscribes by assigning handlers to the fields it needs. Any field it leaves alone stays null.
 * Query replies pass the decoded value as an int, string, enum or array. Set, start, stop and
 * access-result replies pass nothing, and tag replies pass a TagData. The class holds no state
 * beyond these fields.
 */
namespace AlnoVia
{
    public class VelviVelDelegate
    {
        /// <summary>
        /// One delegate covers both transitions: true reports a connection, false a disconnection,
        /// so a handler must branch on the flag.
        /// </summary>
        public delegate void WhenDeviceIsConnected(bool isConnected);

        /// <summary>
        /// Each query reply delegate carries exactly one decoded value, already converted to the
        /// type shown, so handlers do no parsing.
        /// </summary>
        public delegate void WhenReceivedFirmwareVersion(string firmwareVersion);
        public delegate void WhenReceivedHardVersion(string hardVersion);
        public delegate void WhenReceivedRegionCountry(string regionCountry);
        public delegate void WhenReceivedSerialNumber(string serialNumber);
        public delegate void WhenReceivedRFIDModuleVersion(string rfidModuleVersion);
        public delegate void WhenReceivedBuzzer(Types.BuzzerStatus buzzerStatus);
        public delegate void WhenReceivedAutoOffSleep(int autoOffSleep);
        public delegate void WhenReceivedAutoOffTime(int autoOffTime);
        public delegate void WhenReceivedQValue(int QValue);
        public delegate void WhenReceivedQMaxValue(int QMaxValue);
        public delegate void WhenReceivedQMinValue(int QMinValue);
        public delegate void WhenReceivedInventoryTime(int inventoryTime);
        public delegate void WhenReceivedIdleTime(int idleTime);
        public delegate void WhenReceivedBattery(int battery);
        public delegate void WhenReceivedBarcodeTimeout(int barcodeTimeout);
        /// <summary>
        /// Despite the Received naming, this carries no data; it only signals that the restore
        /// completed.
        /// </summary>
        public delegate void WhenReceivedRestoreFactorySettings();
        public delegate void WhenReceivedLinkProfile(int linkProfile);
        public delegate void WhenReceivedBaudRate(int baudRate);
        /// <summary>
        /// The list arrives as strings, while the current frequency below arrives as int values, so
        /// matching one against the other needs a conversion.
        /// </summary>
        public delegate void WhenReceivedBaudRateList(string[] baudRateList);
        /// <summary>
        /// Both bounds of the power range arrive in one call, min before max.
        /// </summary>
        public delegate void WhenReceivedPowerRange(int min, int max);
        public delegate void WhenReceivedFrequencyList(string[] frequencyList);
        public delegate void WhenReceivedFrequency(int[] frequencyArr);

        /// <summary>
        /// The Set and Start result delegates take no parameters, so a handler learns only that a
        /// reply came back, not a status code or the value now in effect.
        /// </summary>
        public delegate void WhenReceivedSetFrequencyResult();
        public delegate void WhenReceivedSetBuzzerResult();
        public delegate void WhenReceivedSetQValueResult();
        public delegate void WhenReceivedSetIdleTimeResult();
        public delegate void WhenReceivedSetLinkProfileResult();
        public delegate void WhenReceivedSetAutoOffSleepResult();
        public delegate void WhenReceivedSetAutoOffTimeResult();
        public delegate void WhenReceivedSetBarcodeTimeoutResult();
        public delegate void WhenReceivedStartBarcodeScanResult();
        public delegate void WhenReceivedStopResult();
        /// <summary>
        /// The barcode arrives as raw bytes with its type as a plain string rather than a
        /// Types.BarcodeType, so switching on the enum needs a conversion first.
        /// </summary>
        public delegate void WhenReceivedBarcodeData(byte[] barcodeData, string typeName);

        /// <summary>
        /// Unlike WhenReceivedTagData, this carries the command and result code, so a handler can
        /// tell a failed access such as MemoryLocked from a good read. readMemory holds
        /// the memory contents read from the tag as strings.
        /// </summary>
        public delegate void WhenReceivedReadTagData(Types.CommandType commandType, Types.ResultCode resultCode, TagData tagData, string[] readMemory);
        /// <summary>
        /// Carries undecoded bytes; no length or type accompanies them.
        /// </summary>
        public delegate void WhenReceivedData(byte[] data);
        /// <summary>
        /// Reports the mask as offset, data and length, in that order; the data is a string, not
        /// bytes.
        /// </summary>
        public delegate void WhenReceivedEPCMaskData(int maskOffset, string maskData, int maskLength);
        /// <summary>
        /// TagData is a struct, so every handler gets its own copy; changing it inside a handler
        /// does not affect the sender or other handlers.
        /// </summary>
        public delegate void WhenReceivedTagData(TagData tag);
        public delegate void WhenReceivedClearEPCMaskResult();
        public delegate void WhenReceivedSetEPCMaskResult();
        public delegate void WhenReceivedSetPasswordResult();
        public delegate void WhenReceivedSetSessionResult();
        public delegate void WhenReceivedSetBaudRateResult();
        public delegate void WhenReceivedSetSessionFlagResult();
        public delegate void WhenReceivedSetInventoryModeResult();
        public delegate void WhenReceivedSetPowerGainResult();
        public delegate void WhenReceivedSetOperationTimeResult();
        public delegate void WhenReceivedSetRssiOnOffResult();
        public delegate void WhenReceivedReadResult();
        public delegate void WhenReceivedWriteResult();
        public delegate void WhenReceivedLockResult();
        public delegate void WhenReceivedPermaLockResult();
        public delegate void WhenReceivedKillResult();
        public delegate void WhenReceivedOperationTime(int operationTime);
        /// <summary>
        /// The mode arrives as an enum whose only named values are 0 and 1; a cast from any other
        /// number still reaches the handler.
        /// </summary>
        public delegate void WhenReceivedInventoryMode(Types.InventoryMode mode);
        public delegate void WhenReceivedRssiOnOff(Types.RssiOnOff OnOff);
        public delegate void WhenReceivedPowerGain(int power);
        public delegate void WhenReceivedSessionFlag(int sessionFlag);
        public delegate void WhenReceivedSession(int session);
        public delegate void WhenReceivedStartInventoryResult();
        /// <summary>
        /// Trigger and mode buttons share ButtonActionStatus, so both report Up or Down.
        /// </summary>
        public delegate void WhenReceivedTriggerStatus(Types.ButtonActionStatus buttonActionStatus);
        public delegate void WhenReceivedModeStatus(Types.ButtonActionStatus buttonActionStatus);

        /// <summary>
        /// Temperatures arrive as strings, so handlers must parse them before comparing or doing
        /// arithmetic.
        /// </summary>
        public delegate void WhenReceivedTemperature(string currentTemp);
        public delegate void WhenReceivedSetTemperatureResult();
        /// <summary>
        /// The working temperature and its threshold arrive together, in that order, both as
        /// strings.
        /// </summary>
        public delegate void WhenReceivedWorkTemperature(string workTemp, string threshold);

        /// <summary>
        /// These are public fields, not events, so any code can invoke them or overwrite them.
        /// Assigning with = replaces every earlier handler, while += chains a further one. Calling
        /// an unassigned field throws NullReferenceException, so invoke through ?.Invoke.
        /// </summary>
        public WhenReceivedFirmwareVersion whenReceivedFirmwareVersion;
        public WhenReceivedHardVersion whenReceivedHardVersion;
        public WhenReceivedRegionCountry whenReceivedRegionCountry;
        public WhenReceivedSerialNumber whenReceivedSerialNumber;
        public WhenReceivedRFIDModuleVersion whenReceivedRFIDModuleVersion;
        public WhenReceivedBuzzer whenReceivedBuzzer;
        public WhenReceivedAutoOffSleep whenReceivedAutoOffSleep;
        public WhenReceivedAutoOffTime whenReceivedAutoOffTime;
        public WhenReceivedQValue whenReceivedQValue;
        public WhenReceivedQMaxValue whenReceivedQMaxValue;
        public WhenReceivedQMinValue whenReceivedQMinValue;
        public WhenReceivedInventoryTime whenReceivedInventoryTime;
        public WhenReceivedIdleTime whenReceivedIdleTime;
        public WhenReceivedBattery whenReceivedBattery;
        public WhenReceivedBarcodeTimeout whenReceivedBarcodeTimeout;
        public WhenReceivedRestoreFactorySettings whenReceivedRestoreFactorySettings;
        public WhenReceivedLinkProfile whenReceivedLinkProfile;
        public WhenReceivedBaudRate whenReceivedBaudRate;
        public WhenReceivedBaudRateList whenReceivedBaudRateList;
        public WhenReceivedPowerRange whenReceivedPowerRange;
        public WhenReceivedFrequencyList whenReceivedFrequencyList;
        public WhenReceivedFrequency whenReceivedFrequency;
        public WhenReceivedSetFrequencyResult whenReceivedSetFrequencyResult;
        public WhenReceivedSetBuzzerResult whenReceivedSetBuzzerResult;
        public WhenReceivedSetQValueResult whenReceivedSetQValueResult;
        public WhenReceivedSetIdleTimeResult whenReceivedSetIdleTimeResult;
        public WhenReceivedSetLinkProfileResult whenReceivedSetLinkProfileResult;
        public WhenReceivedSetAutoOffSleepResult whenReceivedSetAutoOffSleepResult;
        public WhenReceivedSetAutoOffTimeResult whenReceivedSetAutoOffTimeResult;
        public WhenReceivedSetBarcodeTimeoutResult whenReceivedSetBarcodeTimeoutResult;
        public WhenReceivedStartBarcodeScanResult whenReceivedStartBarcodeScanResult;
        public WhenReceivedStopResult whenReceivedStopResult;
        public WhenReceivedBarcodeData whenReceivedBarcodeData;
        public WhenReceivedReadTagData whenReceivedReadTagData;
        public WhenReceivedData whenReceivedData;
        public WhenReceivedEPCMaskData whenReceivedEPCMaskData;
        public WhenReceivedTagData whenReceivedTagData;
        public WhenReceivedClearEPCMaskResult whenReceivedClearEPCMaskResult;
        public WhenReceivedSetEPCMaskResult whenReceivedSetEPCMaskResult;
        public WhenReceivedSetPasswordResult whenReceivedSetPasswordResult;
        public WhenReceivedSetSessionResult whenReceivedSetSessionResult;
        public WhenReceivedSetBaudRateResult whenReceivedSetBaudRateResult;
        public WhenReceivedSetSessionFlagResult whenReceivedSetSessionFlagResult;
        public WhenReceivedSetInventoryModeResult whenReceivedSetInventoryModeResult;
        public WhenReceivedSetPowerGainResult whenReceivedSetPowerGainResult;
        public WhenReceivedSetOperationTimeResult whenReceivedSetOperationTimeResult;
        public WhenReceivedSetRssiOnOffResult whenReceivedSetRssiOnOffResult;
        public WhenReceivedReadResult whenReceivedReadResult;
        public WhenReceivedWriteResult whenReceivedWriteResult;
        public WhenReceivedLockResult whenReceivedLockResult;
        public WhenReceivedPermaLockResult whenReceivedPermaLockResult;
        public WhenReceivedKillResult whenReceivedKillResult;
        public WhenReceivedOperationTime whenReceivedOperationTime;
        public WhenReceivedInventoryMode whenReceivedInventoryMode;
        public WhenReceivedRssiOnOff whenReceivedRssiOnOff;
        public WhenReceivedPowerGain whenReceivedPowerGain;
        public WhenReceivedSessionFlag whenReceivedSessionFlag;
        public WhenReceivedSession whenReceivedSession;
        public WhenReceivedStartInventoryResult whenReceivedStartInventoryResult;
        public WhenReceivedTriggerStatus whenReceivedTriggerStatus;
        public WhenReceivedModeStatus whenReceivedModeStatus;

        /// <summary>
        /// This field is separate from the data callbacks; connection changes are reported only
        /// through it.
        /// </summary>
        public WhenDeviceIsConnected whenDeviceIsConnected;


        public WhenReceivedTemperature whenReceivedTemperature;
        public WhenReceivedSetTemperatureResult whenReceivedSetTemperatureResult;
        public WhenReceivedWorkTemperature whenReceivedWorkTemperature;

    }
}
