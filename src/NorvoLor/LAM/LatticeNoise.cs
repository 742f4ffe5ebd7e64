/*
 * Deterministic hash noise: the same seed and integer cell always give the same value, from
 * GetValue in (-1, 1] or GetValue01 in (0, 1].
 */
namespace NorvoLor.LAM
{
    public struct LatticeNoise
    {
        private readonly int m_Seed;

        public LatticeNoise(int seed)
        {
            m_Seed = seed;
        }

        public int Seed { get { return m_Seed; } }

        public float GetValue01(int x, int y)
        {
            return (1 + GetValue(x, y)) / 2f;
        }

        public float GetValue(int x, int y)
        {
            int n = x * 1619 + y * 31337 + 1013 * m_Seed;
            n &= 0x7fffffff;
            n = (n >> 13) ^ n;
            n = n * (n * n * 60493 + 19990303) + 1376312589;
            // After the sign bit is cleared n lies in [0, 2^31 - 1], so dividing by 2^30 and
            // subtracting from 1 gives (-1, 1].
            n &= 0x7fffffff;
            return 1f - (n / 1073741824.0f);
        }
    }
}
