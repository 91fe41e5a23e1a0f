/*
 * Decompresses LZW data stored as fixed-width 12-bit codes, read most significant bit first, into
 * the caller's output array and returns the number of bytes written. Decompress resets the static
 * bit reader and tables. It then loops: ReadCode fetches each code, DecodeString unwinds it onto a
 * stack in reverse, and the loop copies the stack out backwards and adds one table entry. Codes
 * 0–255 are literal bytes, and code 4095 ends the stream.
 */
using System.Windows.Forms;

namespace ObteRix
{
    class LzwDecoder
    {
        static short codeBits;
        static short endCode;
        static short maxCode;
        static ushort[] prefixTable;
        static byte[] suffixTable;
        static byte[] decodeStack;
        static short tableSize;
        static int bitCount;
        static uint bitBuffer;
        /// <summary>
        /// These fields are shared by all calls, and Decompress resets them before each decode.
        /// </summary>
        static int inputPos;

        static LzwDecoder()
        {
            codeBits = 12;
            tableSize = 5021;
            bitCount = 0;
            bitBuffer = 0;
            endCode = (short)((1 << codeBits) - 1);
            maxCode = (short)(endCode - 1);
            decodeStack = new byte[4000];
        }

        public static int Decompress(byte[] input, byte[] output)
        {
            ushort nextCode, newCode, oldCode, character;
            int count = 0;

            bitCount = 0;
            bitBuffer = 0;
            inputPos = 0;

            decodeStack = new byte[4000];

            prefixTable = new ushort[tableSize];
            suffixTable = new byte[tableSize];

            nextCode = 256;
            oldCode = ReadCode(input);
            character = oldCode;
            output[count++] = (byte)oldCode;

            while (true)
            {
                newCode = ReadCode(input);
                if (newCode == endCode)
                {
                    break;
                }

                int stackTop;
                // This code is not in the table yet. Its string is the previous string plus that
                // string's first byte, so the byte goes in slot 0 and oldCode's string is stacked
                // after it.
                if (newCode >= nextCode)
                {
                    decodeStack[0] = (byte)character;
                    stackTop = DecodeString(ref decodeStack, oldCode, 1);
                }
                else
                {
                    stackTop = DecodeString(ref decodeStack, newCode, 0);
                }

                // The top of the stack is the string's first byte, which becomes the suffix of the
                // new entry.
                character = decodeStack[stackTop];

                while (stackTop >= 0)
                {
                    output[count++] = decodeStack[stackTop--];
                }

                // Once code 4094 is assigned, the table stops growing and later codes only reuse
                // existing entries.
                if (nextCode <= maxCode)
                {
                    prefixTable[nextCode] = oldCode;
                    suffixTable[nextCode] = (byte)character;
                    nextCode++;
                }

                oldCode = newCode;
            }

            return count;
        }


        static int DecodeString(ref byte[] buffer, ushort code, int index)
        {
            while (code > 255)
            {
                buffer[index++] = suffixTable[code];
                code = prefixTable[code];
            }
            buffer[index] = (byte)code;
            return index;
        }

        static ushort ReadCode(byte[] input)
        {
            // Keeps at least 12 valid bits at the top of the buffer. For example, bytes 0x12 and
            // 0x34 yield the first code 0x123.
            while (bitCount <= 24)
            {
                // Past the end of the input the buffer is filled with zero bits.
                if (inputPos < input.Length)
                {
                    bitBuffer |= (uint)input[inputPos] << (24 - bitCount);
                }
                inputPos++;
                bitCount += 8;
            }
            ushort code = (ushort)(bitBuffer >> (32 - codeBits));
            bitBuffer <<= codeBits;
            bitCount -= codeBits;
            return code;
        }
    }
}
