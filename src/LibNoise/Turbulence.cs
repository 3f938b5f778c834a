namespace LibNoise
{
    /// <summary>
    /// Warps the coordinates by noise before sampling the source module: each axis moves by its own
    /// seeded fractal noise (seed, seed + 1, seed + 2), scaled to [-1, 1] and multiplied by power, so
    /// straight features of the source turn into winding ones.
    /// </summary>
    public class Turbulence : IModule
    {
        /// <summary>
        /// Largest distance, in input units, that a coordinate is moved.
        /// </summary>
        public double power;

        IModule mSource;
        SimplexNoise mX, mY, mZ;

        /// <summary>
        /// The source may be null when only Distort is used.
        /// </summary>
        public Turbulence (IModule source, double frequency, double power, int seed, int octaves)
        {
            mSource = source;
            this.power = power;
            mX = CreateNoise(frequency, seed, octaves);
            mY = CreateNoise(frequency, seed + 1, octaves);
            mZ = CreateNoise(frequency, seed + 2, octaves);
        }

        static SimplexNoise CreateNoise (double frequency, int seed, int octaves)
        {
            var n = new SimplexNoise(seed);
            n.frequency = frequency;
            n.octaves = octaves;
            n.multiplier = 1.0 / n.range;
            return n;
        }

        /// <summary>
        /// Moves the position by the turbulence sampled at it.
        /// </summary>
        public void Distort (ref double x, ref double y)
        {
            double dx = mX.GetValue(x, y) * power;
            y += mY.GetValue(x, y) * power;
            x += dx;
        }

        /// <summary>
        /// The source's value at the distorted position.
        /// </summary>
        public double GetValue (double x, double y)
        {
            Distort(ref x, ref y);
            return mSource.GetValue(x, y);
        }

        /// <summary>
        /// The source's value at the position distorted on all three axes.
        /// </summary>
        public double GetValue (double x, double y, double z)
        {
            double dx = mX.GetValue(x, y, z) * power;
            double dy = mY.GetValue(x, y, z) * power;
            z += mZ.GetValue(x, y, z) * power;
            return mSource.GetValue(x + dx, y + dy, z);
        }
    }
}
