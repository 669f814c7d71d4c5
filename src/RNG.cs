namespace mdfDecompressor
{
    class RNG
    {
        // Mersenne Twister

        const uint N = 624;
        uint M = 397;
        uint MATRIX_A = 0x9908b0dfU;   /* constant vector a */
        uint UPPER_MASK = 0x80000000U; /* most significant w-r bits */
        uint LOWER_MASK = 0x7fffffffU; /* least significant r bits */
        /// <summary>
        /// N + 1 marks the generator as unseeded, so genrand_int32 falls back to seed 5489.
        /// </summary>
        uint mti = N + 1; /* mt[N] is not initialized */
        uint[] mt = new uint[N];

        /* initializes mt[N] with a seed */
        public void init_genrand(uint seed)
        {
            mt[0] = seed & 0xffffffffU;
            for (int mti = 1; mti < N; mti++)
            {
                // The arithmetic widens to long, and the cast to uint keeps the low 32 bits, so
                // results match 32-bit wraparound.
                mt[mti] =
                    (uint)(1812433253 * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + mti);
                /* See Knuth TAOCP Vol2. 3rd Ed. P.106 for multiplier. */
                /* In the previous versions, MSBs of the seed affect   */
                /* only MSBs of the array mt[].                        */
                mt[mti] &= 0xffffffffU;
                /* for >32 bit machines */
            }
            this.mti = N;
        }

        /* initialize by an array with array-length */
        /* init_key is the array for initializing keys */
        /* key_length is its length */
        public void init_by_array(uint[] init_key, uint key_length)
        {
            init_genrand(19650218U);
            int i = 1;
            int j = 0;
            // Runs at least N steps so every state word is mixed and every key word is used at
            // least once.
            uint k = (N > key_length ? N : key_length);
            for (; k > 0; k--)
            {
                mt[i] = (uint)((mt[i] ^ ((mt[i - 1] ^ (mt[i - 1] >> 30)) * 1664525U))
                + init_key[j] + j);                 /* non linear */
                mt[i] &= 0xffffffffU;     /* for WORDSIZE > 32 machines */
                i++; j++;
                if (i >= N)
                {
                    // When the index wraps, word 0 takes the last word and mixing restarts at
                    // index 1.
                    mt[0] = mt[N - 1];
                    i = 1;
                }
                if (j >= key_length)
                    j = 0;
            }
            for (k = N - 1; k > 0; k--)
            {
                mt[i] = (uint)((mt[i] ^ ((mt[i - 1] ^ (mt[i - 1] >> 30)) * 1566083941U)) - i);   // non linear
                mt[i] &= 0xffffffffU; /* for WORDSIZE > 32 machines */
                i++;
                if (i >= N)
                {
                    mt[0] = mt[N - 1];
                    i = 1;
                }
            }
            // Forcing the top bit keeps the state from being all zero.
            mt[0] = 0x80000000U; /* MSB is 1; assuring non-zero initial array */
        }

        /* generates a random number on [0,0xffffffff]-interval */
        public uint genrand_int32()
        {
            uint y;
            uint[] mag01 = new uint[2] { 0x0U, MATRIX_A };
            /* mag01[x] = x * MATRIX_A  for x=0,1 */

            int kk;

            // Regenerates all 624 words after every 624 outputs.
            if (mti >= N)
            { /* generate N words at one time */

                if (mti == N + 1)   /* if init_genrand() has not been called, */
                    init_genrand(5489U); /* a default initial seed is used */

                for (kk = 0; kk < N - M; kk++)
                {
                    y = (mt[kk] & UPPER_MASK) | (mt[kk + 1] & LOWER_MASK);
                    mt[kk] = mt[kk + M] ^ (y >> 1) ^ mag01[y & 0x1U];
                }
                for (uint kk2 = N - M; kk2 < N - 1; kk2++)
                {
                    y = (mt[kk2] & UPPER_MASK) | (mt[kk2 + 1] & LOWER_MASK);
                    // M - N underflows as uint, so adding kk2 wraps around to kk2 - 227.
                    mt[kk2] = mt[kk2 + (M - N)] ^ (y >> 1) ^ mag01[y & 0x1U];
                }
                y = (mt[N - 1] & UPPER_MASK) | (mt[0] & LOWER_MASK);
                mt[N - 1] = mt[M - 1] ^ (y >> 1) ^ mag01[y & 0x1U];

                mti = 0;
            }

            // Tempering improves the bit distribution of the raw state word.
            y = mt[mti++];
            y ^= (y >> 11);
            y ^= (y << 7) & 0x9d2c5680U;
            y ^= (y << 15) & 0xefc60000U;
            y ^= (y >> 18);

            return y;
        }
    }
}
