namespace AlnoVia
{
    public partial class Types
    {
        /// <summary>
        /// Kind of an event frame (class byte 'e'), the byte at position 2.
        /// </summary>
        public enum RcvDataType
        {
            ReturnData = 0x72,
            StatusData = 0x73,
            BarcodeData = 0x62,
            TagData = 0x74,
            TagDataWithHumiture = 0x68
        }
    }
}
