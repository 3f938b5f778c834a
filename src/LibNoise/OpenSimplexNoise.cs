namespace LibNoise
{
    /// <summary>
    /// Seeded gradient noise on a simplex lattice with a wide, OpenSimplex-style kernel: every lattice
    /// point closer than the kernel radius adds (r² - d²)^4 times the dot product of its hashed
    /// gradient with the offset to it. The result is about [-1, 1], 0 on every lattice point, and the
    /// same for the same seed.
    /// </summary>
    public class OpenSimplexNoise
    {
        // 2D skew (sqrt(3) - 1) / 2 and unskew (3 - sqrt(3)) / 6; 3D uses 1/3 and 1/6.
        const double Skew2 = 0.36602540378443865;
        const double Unskew2 = 0.21132486540518713;
        // Scale the largest sums found (about 0.054 in 2D and 0.11 in 3D) to just under 1.
        const double Norm2 = 18.0;
        const double Norm3 = 9.0;

        static readonly double[] mGrad2 = { 1, 0, -1, 0, 0, 1, 0, -1, 0.70710678118654752, 0.70710678118654752,
            -0.70710678118654752, 0.70710678118654752, 0.70710678118654752, -0.70710678118654752, -0.70710678118654752, -0.70710678118654752 };
        static readonly double[] mGrad3 = { 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0, 1, 0, 1, -1, 0, 1,
            1, 0, -1, -1, 0, -1, 0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1 };

        short[] mPerm = new short[512];

        /// <summary>
        /// The seed shuffles the lattice hash table (a Fisher-Yates shuffle driven by a 64-bit LCG).
        /// </summary>
        public OpenSimplexNoise (long seed)
        {
            for (int i = 0; i < 256; ++i) mPerm[i] = (short)i;

            for (int i = 255; i > 0; --i)
            {
                seed = seed * 6364136223846793005L + 1442695040888963407L;
                int r = (int)(((ulong)seed >> 33) % (ulong)(i + 1));
                short t = mPerm[i];
                mPerm[i] = mPerm[r];
                mPerm[r] = t;
            }
            for (int i = 0; i < 256; ++i) mPerm[i + 256] = mPerm[i];
        }

        static int Floor (double v) { int i = (int)v; return v < i ? i - 1 : i; }

        /// <summary>
        /// 2D noise. The kernel radius is the lattice edge length, so the points of the skewed cell and
        /// of its ring of neighbours can all contribute.
        /// </summary>
        public double Evaluate (double x, double y)
        {
            double s = (x + y) * Skew2;
            int i = Floor(x + s), j = Floor(y + s);
            double t = (i + j) * Unskew2;
            double x0 = x - i + t, y0 = y - j + t, val = 0;

            for (int b = -1; b < 3; ++b)
            {
                for (int a = -1; a < 3; ++a)
                {
                    double u = (a + b) * Unskew2;
                    double dx = x0 - a + u, dy = y0 - b + u;
                    double att = 2.0 / 3.0 - dx * dx - dy * dy;

                    if (att > 0.0)
                    {
                        int g = (mPerm[mPerm[(i + a) & 255] + ((j + b) & 255)] & 7) << 1;
                        att *= att;
                        val += att * att * (mGrad2[g] * dx + mGrad2[g + 1] * dy);
                    }
                }
            }
            return val * Norm2;
        }

        /// <summary>
        /// 3D noise, the same way with the 12 cube-edge gradients.
        /// </summary>
        public double Evaluate (double x, double y, double z)
        {
            double s = (x + y + z) / 3.0;
            int i = Floor(x + s), j = Floor(y + s), k = Floor(z + s);
            double t = (i + j + k) / 6.0;
            double x0 = x - i + t, y0 = y - j + t, z0 = z - k + t, val = 0;

            for (int c = -1; c < 3; ++c)
            {
                for (int b = -1; b < 3; ++b)
                {
                    for (int a = -1; a < 3; ++a)
                    {
                        double u = (a + b + c) / 6.0;
                        double dx = x0 - a + u, dy = y0 - b + u, dz = z0 - c + u;
                        double att = 0.75 - dx * dx - dy * dy - dz * dz;

                        if (att > 0.0)
                        {
                            int g = (mPerm[mPerm[mPerm[(i + a) & 255] + ((j + b) & 255)] + ((k + c) & 255)] % 12) * 3;
                            att *= att;
                            val += att * att * (mGrad3[g] * dx + mGrad3[g + 1] * dy + mGrad3[g + 2] * dz);
                        }
                    }
                }
            }
            return val * Norm3;
        }
    }
}
