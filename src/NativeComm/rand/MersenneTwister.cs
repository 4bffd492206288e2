namespace NativeComm.rand {
    /// <summary>
    /// MT19937. The same seed gives the same sequence on every client, which is how two players
    /// build the same board.
    /// </summary>
    public class MersenneTwister {
        private const int N = 624;
        private const int M = 397;
        private const uint MATRIX_A = 0x9908b0dfU;
        private const uint UPPER_MASK = 0x80000000U;
        private const uint LOWER_MASK = 0x7fffffffU;

        private readonly uint[] mt = new uint[N];
        private int mti;

        /// <summary>
        /// A negative seed is taken as its unsigned bit pattern.
        /// </summary>
        public MersenneTwister(int seed) {
            mt[0] = unchecked((uint) seed);
            for (mti = 1; mti < N; mti++) {
                mt[mti] = unchecked(1812433253U * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + (uint) mti);
            }
        }

        private uint nextUInt() {
            if (mti >= N) {
                for (int k = 0; k < N; k++) {
                    uint y = (mt[k] & UPPER_MASK) | (mt[(k + 1) % N] & LOWER_MASK);
                    mt[k] = mt[(k + M) % N] ^ (y >> 1) ^ ((y & 1) != 0 ? MATRIX_A : 0);
                }
                mti = 0;
            }
            uint r = mt[mti++];
            r ^= r >> 11;
            r ^= (r << 7) & 0x9d2c5680U;
            r ^= (r << 15) & 0xefc60000U;
            r ^= r >> 18;
            return r;
        }

        /// <summary>
        /// A number from minValue up to, but not including, maxValue, as System.Random.Next.
        /// </summary>
        public int Next(int minValue, int maxValue) {
            if (maxValue <= minValue) {
                return minValue;
            }
            long range = (long) maxValue - minValue;
            return (int) (minValue + (long) (nextUInt() * (1.0 / 4294967296.0) * range));
        }
    }
}
