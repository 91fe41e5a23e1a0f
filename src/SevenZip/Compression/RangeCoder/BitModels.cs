/*
 * Adaptive binary probability models for a range coder. Each model keeps an 11-bit estimate, out
 * of 2048, that the next bit is 0, splits the coder's range in proportion to it, and moves the
 * estimate 1/32 of the way toward each coded bit. BitEncoder narrows Encoder's Range and Low.
 * BitDecoder mirrors the same split against Decoder's Code and reads a byte whenever Range drops
 * below 2^24, so both sides must update their models in the same order to stay in step.
 * BitTreeDecoder chains models into a binary tree to read multi-bit symbols, and a static table
 * prices bits for the encoder.
 */
using System;

namespace SevenZip.Compression.RangeCoder
{
     struct BitEncoder
    {
         
        public const int NumBitModelTotalBits = 11; //1<<十一次幂方=2048 取高十一位儿
        public const uint BitModelTotal = 1 << NumBitModelTotalBits;
        const int NumMoveBits = 5;
        const int NumMoveReducingBits = 2;   
        public const int NumBitPriceShiftBits = 6;
        const uint TopValue = 1 << 24;
        uint Prob;
        static uint[] ProbPrices;

        public void Init() { Prob = BitModelTotal / 2; }
        /// <summary>
        /// e.g. Prob 1024 with symbol 0 gives 1024 + 32 = 1056, and with symbol 1 gives 1024 - 32 =
        /// 992. A step becomes 0 once the distance is under 32, so Prob stays within 31..2017 and a
        /// split never leaves either bit an empty range.
        /// </summary>
        public void UpdateModel(uint symbol)
        {
            if (symbol == 0)
                Prob += (BitModelTotal - Prob) >> NumMoveBits;
            else
                Prob -= (Prob) >> NumMoveBits;
        }
        public void Encode(Encoder encoder, uint symbol)
        {
            // Bit 0 keeps the lower, bound-sized slice of the range; bit 1 keeps the rest, moving
            // Low past the lower slice.
            UInt32 bound = (encoder.Range >> NumBitModelTotalBits) * Prob;
            if (symbol == 0)
            {
                encoder.Range = bound;
                Prob += (BitModelTotal - Prob) >> NumMoveBits;
            }
            else
            {
                encoder.Low += bound;
                encoder.Range -= bound;
                Prob -= (Prob) >> NumMoveBits;
            }
            // Keeping Range at least 2^24 leaves Range >> 11 large enough that the next bound is
            // nonzero.
            if (encoder.Range < TopValue)
            {
                encoder.Range <<= 8;
                encoder.ShiftLow();
            }
        }
        /// <summary>
        /// Fills a 512-entry table, indexed by Prob &gt;&gt; 2, with the cost of a bit in 1/64-bit
        /// units. E.g. index 256, a probability of one half, gets (256 &lt;&lt; 6) &gt;&gt; 8 = 64,
        /// one bit; index 1 gets 512 + 64 = 576, nine bits. Entry 0 stays 0.
        /// </summary>
        static BitEncoder()
        {
            const int numBits = NumBitModelTotalBits - NumMoveReducingBits;
            ProbPrices = new UInt32[1 << numBits];
            for (int b = numBits - 1; b >= 0; b--)
            {
                UInt32 start = (UInt32)1 << (numBits - b - 1);
                UInt32 end = (UInt32)1 << (numBits - b);
                for (UInt32 st = start; st < end; st++)
                    ProbPrices[st] = ((UInt32)b << NumBitPriceShiftBits) + (((end - st) << NumBitPriceShiftBits) >> (numBits - b - 1));
            }
        }
        public UInt32 GetPrice(UInt32 symbol)
        {
            // Branch-free choice between the two bits; symbol must be 0 or 1. For 0 the index
            // comes from Prob. For 1, XOR with -1 turns Prob - 1 into -Prob, and masking with 2047
            // leaves 2048 - Prob, the probability of a 1.
            return ProbPrices[(((Prob - symbol) ^ (-(int)symbol)) & (BitModelTotal - 1)) >> NumMoveReducingBits];
        }
    

        public UInt32 GetPrice0()
        {
            return ProbPrices[Prob >> NumMoveReducingBits];
        }
        public UInt32 GetPrice1()
        {
            return ProbPrices[(BitModelTotal - Prob) >> NumMoveReducingBits];
        }

    }
    struct BitDecoder
    {
        public const int NumBitModelTotalBits = 11; //1<<十一次幂方=2048 取高十一位儿
        public const uint BitModelTotal = 1 << NumBitModelTotalBits;
        const int NumMoveBits = 5;
        const uint TopValue = 1 << 24;

        uint Prob;

        /// <summary>
        /// Takes the shift as a parameter, so the caller chooses the adaptation rate, while Decode
        /// always uses 5.
        /// </summary>
        public void UpdateModel(int numMoveBits, uint symbol)
        {
            if (symbol == 0)
                Prob += (BitModelTotal - Prob) >> numMoveBits;
            else
                Prob -= (Prob) >> numMoveBits;
        }

        public void Init() { Prob = BitModelTotal / 2; }

        public uint Decode(Decoder decoder)
        {
            UInt32 bound = (decoder.Range >> NumBitModelTotalBits) * Prob;
            if (decoder.Code < bound)
            {
                decoder.Range = bound;
                Prob += (BitModelTotal - Prob) >> NumMoveBits;
                if (decoder.Range < TopValue)
                {

                    // At end of stream ReadByte returns -1, which the byte cast turns into 0xFF.
                    decoder.Code = (decoder.Code << 8) | (byte)decoder.Stream.ReadByte();
                    decoder.Range <<= 8;
                }
                return 0;
            }
            else
            {
                decoder.Range -= bound;
                decoder.Code -= bound;
                Prob -= (Prob) >> NumMoveBits;
                if (decoder.Range < TopValue)
                {
                    decoder.Code = (decoder.Code << 8) | (byte)decoder.Stream.ReadByte();
                    decoder.Range <<= 8;
                }
                return 1;
            }
        }
    }

    struct BitTreeDecoder
    {
        BitDecoder[] Models;

        int NumBitLevels;

        public BitTreeDecoder(int numBitLevels)
        {
            NumBitLevels = numBitLevels;
            // Index 0 is never used; node 1 is the root, and node k has children 2k and 2k + 1.
            Models = new BitDecoder[1 << (numBitLevels)];
        }

        public void Init()
        {
            for (uint st = 1; st < (1 << NumBitLevels); st++)
                Models[st].Init();
        }

        public uint Decode(Decoder decoder)
        {
            uint st = 1;
            for (int b = NumBitLevels; b > 0; b--)
                st = (st << 1) + Models[st].Decode(decoder);
            // e.g. with three levels, bits 1, 1, 0 walk through nodes 1, 3, 7, 14, and 14 - 8 = 6.
            return st - ((UInt32)1 << NumBitLevels);
        }

        /// <summary>
        /// The first bit decoded is the least significant, so bits 1, 1, 0 give 3 rather than 6.
        /// </summary>
        public uint ReverseDecode(Decoder decoder)
        {
            uint st = 1;
            uint symbol = 0;
            for (int b = 0; b < NumBitLevels; b++)
            {
                uint bit = Models[st].Decode(decoder);
                st <<= 1;
                st += bit;
                symbol |= (bit << b);
            }
            return symbol;
        }

        /// <summary>
        /// Same walk over a slice of a shared array, with the tree's root at startIndex + 1.
        /// </summary>
        public static UInt32 ReverseDecode(BitDecoder[] models, UInt32 startIndex, Decoder decoder, int numBitLevels)
        {
            uint st = 1;
            uint symbol = 0;
            for (int b = 0; b < numBitLevels; b++)
            {
                uint bit = models[startIndex + st].Decode(decoder);
                st <<= 1;
                st += bit;
                symbol |= (bit << b);
            }
            return symbol;
        }

    }


}
