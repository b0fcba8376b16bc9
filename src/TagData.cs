/*
 * Holds one tag reading as a value type, so a default instance has null strings and every numeric
 * field zero.
 */
namespace AlnoVia
{
    public struct TagData
    {
        public string PC { get; set; }
        public string EPC { get; set; }
        public Types.TagType TagType { get; set; }
        public double Rssi { get; set; }
        public double Phase { get; set; }
        public string Frequency { get; set; }
        public double Temperature { get; set; }
        public int Moisture { get; set; }
    }
}
