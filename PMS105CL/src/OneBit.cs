/*
 * Describes one bit of a controller's packed IO word by byte and bit position and reads its level
 * or a printable state line.
 */
using System;

namespace PMS105CL
{
    public class OneBit
    {
        byte seq;
        byte pos;
        string meaning;
        string state1;
        string state2;

        /// <summary>
        /// The bit index is seq*8+pos; byte 2, bit 3 gives seq 1 and the mask 1&lt;&lt;11.
        /// </summary>
        public bool IsBitHigh(UInt32 data)
        {
            return (1 << (seq * 8 + pos) & data) != 0;
        }

        public string state(UInt32 data)
        {
            bool bit = this.IsBitHigh(data);
            return $"DATA {seq + 1}.{pos}: {(bit ? 1 : 0)}: {meaning} <{(bit ? state2 : state1)}>{(pos == 7 ? "\r\n\r\n" : "\r\n")}";
        }

        public OneBit(byte seq, byte pos, string meaning, string state1, string state2)
        {
            // Byte numbers arrive 1-based and are stored 0-based.
            this.seq = (byte)(seq - 1);
            this.pos = pos;
            this.meaning = meaning;
            this.state1 = state1;
            this.state2 = state2;
        }

    }
}
