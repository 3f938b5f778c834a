/*
 * Fractal sum of OpenSimplexNoise layers, and the base of the billow and ridged variants. The
 * first GetValue call builds the octave generators, and changing seed or octaves drops them so the
 * next call rebuilds them. Each call scales the point by frequency and samples octave 0. For each
 * further octave it doubles the coordinates, divides the weight by lacunarity and adds the
 * weighted sample.
 */
using System;

namespace LibNoise
{
    public class SimplexNoise : IModule
    {
        protected int mSeed;
        protected int mOctaveCount = 1;
        protected OpenSimplexNoise[] mOctaves;
        public double frequency = 1;
        public double lacunarity = 2;
        /// <summary>
        /// Zero means no scaling: GetValue returns the raw sum when this is 0.
        /// </summary>
        public double multiplier;

        public SimplexNoise() { }

        public SimplexNoise(int seed)
        {
            mSeed = seed;
        }

        public int seed
        {
            get { return mSeed; }
            set
            {
                if (mSeed != value)
                {
                    mSeed = value;
                    mOctaves = null;
                }
            }
        }

        public int octaves
        {
            get { return mOctaveCount; }
            set
            {
                // Counts below 1 are clamped to 1, and setting the current count again keeps the
                // built octaves.
                if (value < 1)
                {
                    value = 1;
                }
                if(mOctaveCount != value)
                {
                    mOctaveCount = value;
                    mOctaves = null;
                }
            }
        }

        /// <summary>
        /// Sum of the octave weights GetValue applies before multiplier, 1 + 1/lac + 1/lac² and so
        /// on; with 3 octaves and lacunarity 2 it is 1 + 0.5 + 0.25 = 1.75.
        /// </summary>
        public double range
        {
            get
            {
                double range = 1;
                double fact = 1;
                var c = octaves;
                var lac = lacunarity;
                for (int i = 1; i < c; i++)
                {
                    fact /= lac;
                    range += fact;
                }
                return range;
            }
        }

        protected void CreateOctaves()
        {
            // mOctaves is checked again under the lock so concurrent first calls build the array
            // once, and it is assigned only after every element is filled.
            lock (this)
            {
                if (mOctaves == null)
                {
                    var os = new OpenSimplexNoise[mOctaveCount];
                    for (int i = 0; i < mOctaveCount; i++)
                    {
                        // Each octave gets its own seed, spaced 17 apart; seed 5 with 3 octaves
                        // gives 5, 22 and 39.
                        os[i] = new OpenSimplexNoise(mSeed + i * 17);
                    }
                    mOctaves = os;
                }
            }
        }

        public virtual double GetValue(double x, double y)
        {
            if(mOctaves == null)
            {
                CreateOctaves();
            }
            var freq = frequency;
            x *= freq;
            y *= freq;
            var val = mOctaves[0].Evaluate(x, y);
            // Only the first octave is checked: a NaN there throws instead of being returned.
            if (double.IsNaN(val))
            {
                throw new Exception("NaN found");
            }

            if (mOctaveCount != 0)
            {
                double curStrength = 1;
                for (int i = 1; i < mOctaveCount; i++)
                {
                    x *= 2;
                    y *= 2;
                    curStrength /= lacunarity;
                    val += mOctaves[i].Evaluate(x, y) * curStrength;
                }
            }
            return multiplier != 0 ? val * multiplier : val;
        }

        public virtual double GetValue(double x, double y, double z)
        {
            if (mOctaves == null)
            {
                CreateOctaves();
            }
            var freq = frequency;
            x *= freq;
            y *= freq;
            z *= freq;
            var val = mOctaves[0].Evaluate(x, y, z);
            if (double.IsNaN(val))
            {
                throw new Exception("NaN found");
            }
            if (mOctaveCount != 0)
            {
                double curStrength = 1;
                for (int i = 1; i < mOctaveCount; i++)
                {
                    x *= 2;
                    y *= 2;
                    z *= 2;
                    curStrength /= lacunarity;
                    val += mOctaves[i].Evaluate(x, y, z) * curStrength;
                }
            }
            return multiplier != 0 ? val * multiplier : val;
        }
    }
}
