/*
 * Computes a 16-bit checksum bit by bit with no lookup table: each byte is XORed into the low end
 * of the register, then shifted out one bit at a time.
 */
using System;

namespace ZenvaLia.Utility
{
    public class Crc
    {
        /** 
         * CRC-16 Modbus RTU (начальное 0xFFFF, полином 0xA001) первых len байт
         * */
        public UInt16 crc16(byte[] buf, uint len)
        {
            UInt16 crc = 0xFFFF;
            // If len is 0, the loop is skipped and 0xFFFF is returned; if len exceeds buf.Length,
            // indexing throws IndexOutOfRangeException.
            for (uint i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int j = 0; j < 8; j++)
                {
                    // When the low bit is set, it is shifted out and the polynomial is XORed in,
                    // so each byte is taken least-significant bit first.
                    if ((crc & 0x0001) != 0)
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
    }
}
