/*
 * Billow variant of the layered simplex sum. It uses the base class's lazily built octaves,
 * frequency, lacunarity and multiplier, and changes only how each octave sample is shaped. Each
 * sample is folded by absolute value before it is summed, so positive and negative noise
 * contribute the same amount.
 */
using System;

namespace LibNoise
{
    public class SimplexBillow : SimplexNoise
    {
        public SimplexBillow()
        {
        }

        public SimplexBillow(int seed)
            :base(seed)
        {
        }

        public override double GetValue(double x, double y)
        {
            if (mOctaves == null)
            {
                CreateOctaves();
            }
            var freq = frequency;
            x *= freq;
            y *= freq;
            // Folding then mapping by *2-1 turns a sample of 0.25 or -0.25 into 0.25*2-1 = -0.5,
            // and a sample of 0 into -1.
            var val = System.Math.Abs(mOctaves[0].Evaluate(x, y))*2-1;
            if (mOctaveCount != 0)
            {
                double curStrength = 1;
                for (int i = 1; i < mOctaveCount; i++)
                {
                    x *= 2;
                    y *= 2;
                    curStrength /= lacunarity;
                    // Each later octave is shaped the same way and weighted by one more division
                    // by lacunarity, so with lacunarity 2 the third octave counts 0.25.
                    val += (System.Math.Abs(mOctaves[i].Evaluate(x, y)) * 2 - 1) * curStrength;
                }
            }
            return multiplier != 0 ? val * multiplier : val;
        }

        public override double GetValue(double x, double y, double z)
        {
            if (mOctaves == null)
            {
                CreateOctaves();
            }
            var freq = frequency;
            x *= freq;
            y *= freq;
            z *= freq;
            var val = System.Math.Abs(mOctaves[0].Evaluate(x, y, z)) * 2 - 1;
            if (mOctaveCount != 0)
            {
                double curStrength = 1;
                for (int i = 1; i < mOctaveCount; i++)
                {
                    x *= 2;
                    y *= 2;
                    z *= 2;
                    curStrength /= lacunarity;
                    val += (System.Math.Abs(mOctaves[i].Evaluate(x, y, z)) * 2 - 1) * curStrength;
                }
            }
            return multiplier != 0 ? val * multiplier : val;
        }
    }
}
