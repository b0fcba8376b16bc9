/*
 * Two bitwise CRC-16 routines with polynomial 0x1021, feeding bits most significant first with no
 * reflection and no final XOR; they differ only in the start value, 0xFFFF or 0. Each reads the
 * first datalen bytes of data, so datalen must not exceed its length.
 */
namespace AlnoVia
{
    public class Tools
    {
        public static ushort CRC16_CCITT_FALSE(byte[] data, uint datalen)
        {
            // With this start value, empty input (datalen 0) returns 0xFFFF.
            ushort wCRCin = 0xFFFF;
            ushort wCPoly = 0x1021;


            for (int i = 0; i < datalen; i++)
            {
                // Each byte is XORed into the high 8 bits; each of the 8 rounds shifts left, and
                // XORs in the polynomial when bit 15 was set before the shift.
                wCRCin ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((wCRCin & 0x8000) > 0)
                    {
                        // The shift is done in int; the cast to ushort drops the bit pushed past
                        // bit 15.
                        wCRCin = (ushort)((wCRCin << 1) ^ wCPoly);
                    }
                    else
                    {
                        wCRCin <<= 1;
                    }
                }
            }

            return wCRCin;
        }

        public static ushort CRC16_CCITT(byte[] data, uint datalen)
        {
            ushort wCPoly = 0x1021;
            byte wChar;
            // Starting from 0, input {0x01} gives 0x0100, then seven plain shifts reach 0x8000,
            // and the eighth round gives (0x10000 ^ 0x1021) cast to 0x1021.
            ushort wCRCin = 0;

            for (int i = 0; i < datalen; i++)
            {
                wChar = data[i];
                wCRCin ^= (ushort)(wChar << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((wCRCin & 0x8000) > 0)
                    {
                        wCRCin = (ushort)((wCRCin << 1) ^ wCPoly);
                    }
                    else
                    {
                        wCRCin = (ushort)(wCRCin << 1);
                    }
                }
            }
            return wCRCin;

        }




    }
}
