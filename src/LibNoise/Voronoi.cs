/*
 * Cellular noise. Each integer cell holds one pseudo-random feature point, placed by hashing the
 * cell coordinates with the seed field. A query scales the point by frequency, rounds it to a cell
 * with MathD.RoundToInt, scans a square or cube of neighbouring cells, and keeps the feature point
 * nearest by squared distance. GetValue returns a hashed value for the cell holding that point and
 * GetDistance returns the scaled distance to it. The out-parameter overloads return both from a
 * single scan.
 */
namespace LibNoise {
  public class Voronoi : IModule {
    private const int XNoiseGen = 1619;
    private const int YNoiseGen = 31337;
    private const int ZNoiseGen = 6971;
    private const int SeedNoiseGen = 1013;
    private const int ShiftNoiseGen = 8;

    public int seed;
    public double frequency = 1.0;
    public double displacement = 1.0;

    public Voronoi() { }

    public Voronoi(int seed) {
      this.seed = seed;
    }

    /// <summary>
    /// Integer hash of a cell and a seed. The &amp; 0x7fffffff masks keep n and the result
    /// non-negative, so the result lies between 0 and 2^31-1; products that exceed int range wrap
    /// in C#'s default unchecked context.
    /// </summary>
    private static int IntValueNoise(int x, int y, int seed) {
      int n = (XNoiseGen * x + YNoiseGen * y + SeedNoiseGen * seed) & 0x7fffffff;
      n = (n >> 13) ^ n;
      return (n * (n * n * 60493 + 19990303) + 1376312589) & 0x7fffffff;
    }

    private static int IntValueNoise(int x, int y, int z, int seed) {
      int n = (XNoiseGen * x + YNoiseGen * y + ZNoiseGen * z + SeedNoiseGen * seed) & 0x7fffffff;
      n = (n >> 13) ^ n;
      return (n * (n * n * 60493 + 19990303) + 1376312589) & 0x7fffffff;
    }

    /// <summary>
    /// Seed 0 is fixed here, so the seed field moves the feature points but does not enter the cell
    /// value GetValue returns.
    /// </summary>
    private static double ValueNoise(int x, int y) {
      return ValueNoiseSeed(x, y, 0);
    }

    /// <summary>
    /// Maps the hash to (-1, 1]: 1 - h/2^30 gives 1 for h = 0, 0 for h = 2^30, and -1 + 2^-30 for
    /// the largest hash.
    /// </summary>
    private static double ValueNoiseSeed(int x, int y, int seed) {
      return 1.0 - ((double)IntValueNoise(x, y, seed) / 1073741824.0);
    }

    private static double ValueNoise(int x, int y, int z) {
      return ValueNoiseSeed(x, y, z, 0);
    }

    private static double ValueNoiseSeed(int x, int y, int z, int seed) {
      return 1.0 - ((double)IntValueNoise(x, y, z, seed) / 1073741824.0);
    }

    /// <summary>
    /// The literal 4 is an int, so this call binds to the kernel-size overload and not to the 3D
    /// one.
    /// </summary>
    public double GetValue(double x, double y) {
      return GetValue(x, y, 4);
    }

    public double GetValue(double x, double y, double z) {
      return GetValue(x, y, z, 4);
    }

    public double GetValue(double x, double y, int kernelSize) {
      x *= frequency;
      y *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      // The scan covers kernelSize + 1 cells per axis, from ix - s to ix + e - 1: for kernelSize
      // 4, s = 2 and e = 3, giving offsets -2 to 2 and 25 cells in 2D.
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      // Starting at MaxValue lets the first cell scanned win. The positions stay 0 only if the
      // scan is empty, which happens when kernelSize is negative.
      double minDist = double.MaxValue;
      double px = 0.0;
      double py = 0.0;
      for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
        for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
          // Each cell's feature point is offset from its integer corner by (-1, 1] on each axis,
          // with seed used for x and seed + 1 for y. Points can therefore reach into neighbouring
          // cells while staying reproducible.
          double px_j = xj + ValueNoiseSeed(xj, yj, seed);
          double py_j = yj + ValueNoiseSeed(xj, yj, seed + 1);
          double dx = px_j - x;
          double dy = py_j - y;
          double dist = (dx * dx) + (dy * dy);
          // Strict < keeps the first cell scanned when distances tie.
          if (dist < minDist) {
            minDist = dist;
            px = px_j;
            py = py_j;
          }
        }
      }
      // Gives the integer cell of the winning point: positive values truncate, and other values
      // truncate and subtract 1, so 2.7 gives 2 and -0.3 gives -1.
      int fx = px > 0.0 ? (int)px : (int)px - 1;
      int fy = py > 0.0 ? (int)py : (int)py - 1;
      return displacement * ValueNoise(fx, fy);
    }

    public double GetValue(double x, double y, double z, int kernelSize) {
      x *= frequency;
      y *= frequency;
      z *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      int iz = MathD.RoundToInt(z);
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      double minDist = double.MaxValue;
      double px = 0.0;
      double py = 0.0;
      double pz = 0.0;
      // A third offset stream, seed + 2, places z, so each cell of the (kernelSize + 1)^3 cube
      // (125 cells for the default 4) gets separate x, y and z offsets.
      int seed2 = seed + 2;
      for(int zk = iz - s, ze = iz + e; zk < ze; ++zk) {
        for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
          for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
            double px_j = xj + ValueNoiseSeed(xj, yj, zk, seed);
            double py_j = yj + ValueNoiseSeed(xj, yj, zk, seed + 1);
            double pz_j = zk + ValueNoiseSeed(xj, yj, zk, seed2);
            double dx = px_j - x;
            double dy = py_j - y;
            double dz = pz_j - z;
            double dist = (dx * dx) + (dy * dy) + (dz * dz);
            if (dist < minDist) {
              minDist = dist;
              px = px_j;
              py = py_j;
              pz = pz_j;
            }
          }
        }
      }
      int fx = px > 0.0 ? (int)px : (int)px - 1;
      int fy = py > 0.0 ? (int)py : (int)py - 1;
      int fz = pz > 0.0 ? (int)pz : (int)pz - 1;
      return displacement * ValueNoise(fx, fy, fz);
    }

    public double GetValue(double x, double y, out double distance, int kernelSize = 4) {
      x *= frequency;
      y *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      double minDist = double.MaxValue;
      double px = 0.0;
      double py = 0.0;
      int seed1 = seed + 1;
      for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
        for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
          double px_j = xj + ValueNoiseSeed(xj, yj, seed);
          double py_j = yj + ValueNoiseSeed(xj, yj, seed1);
          double dx = px_j - x;
          double dy = py_j - y;
          double dist = (dx * dx) + (dy * dy);
          if (dist < minDist) {
            minDist = dist;
            px = px_j;
            py = py_j;
          }
        }
      }
      // The distance is the square root of the smallest squared distance, scaled by displacement
      // and Math.Sqrt2, and it comes from the same scan as the returned value.
      distance = displacement * System.Math.Sqrt(minDist) * Math.Sqrt2;
      int fx = px > 0.0 ? (int)px : (int)px - 1;
      int fy = py > 0.0 ? (int)py : (int)py - 1;
      return displacement * ValueNoise(fx, fy);
    }

    public double GetValue(double x, double y, double z, out double distance, int kernelSize = 4) {
      x *= frequency;
      y *= frequency;
      z *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      int iz = MathD.RoundToInt(z);
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      double minDist = double.MaxValue;
      double px = 0.0;
      double py = 0.0;
      double pz = 0.0;
      int seed2 = seed + 2;
      for(int zk = iz - s, ze = iz + e; zk < ze; ++zk) {
        for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
          for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
            double px_j = xj + ValueNoiseSeed(xj, yj, zk, seed);
            double py_j = yj + ValueNoiseSeed(xj, yj, zk, seed + 1);
            double pz_j = zk + ValueNoiseSeed(xj, yj, zk, seed2);
            double dx = px_j - x;
            double dy = py_j - y;
            double dz = pz_j - z;
            double dist = (dx * dx) + (dy * dy) + (dz * dz);
            if (dist < minDist) {
              minDist = dist;
              px = px_j;
              py = py_j;
              pz = pz_j;
            }
          }
        }
      }
      // The 3D form scales by Math.Sqrt3 where the 2D form uses Math.Sqrt2.
      distance = displacement * System.Math.Sqrt(minDist) * Math.Sqrt3;
      int fx = px > 0.0 ? (int)px : (int)px - 1;
      int fy = py > 0.0 ? (int)py : (int)py - 1;
      int fz = pz > 0.0 ? (int)pz : (int)pz - 1;
      return displacement * ValueNoise(fx, fy, fz);
    }

    /// <summary>
    /// Runs the same scan as GetValue but tracks only the smallest squared distance, skipping the
    /// cell-value hash.
    /// </summary>
    public double GetDistance(double x, double y, int kernelSize = 4) {
      x *= frequency;
      y *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      double minDist = double.MaxValue;
      for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
        for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
          double px = xj + ValueNoiseSeed(xj, yj, seed);
          double py = yj + ValueNoiseSeed(xj, yj, seed + 1);
          double dx = px - x;
          double dy = py - y;
          double dist = (dx * dx) + (dy * dy);
          if (dist < minDist) {
            minDist = dist;
          }
        }
      }
      return displacement * System.Math.Sqrt(minDist) * Math.Sqrt2;
    }

    public double GetDistance(double x, double y, double z, int kernelSize = 4) {
      x *= frequency;
      y *= frequency;
      z *= frequency;
      int ix = MathD.RoundToInt(x);
      int iy = MathD.RoundToInt(y);
      int iz = MathD.RoundToInt(z);
      int s = kernelSize / 2;
      int e = kernelSize - s + 1;

      double minDist = double.MaxValue;
      for(int zk = iz - s, ze = iz + e; zk < ze; ++zk) {
        for(int yj = iy - s, ye = iy + e; yj < ye; ++yj) {
          for(int xj = ix - s, xe = ix + e; xj < xe; ++xj) {
            double px = xj + ValueNoiseSeed(xj, yj, zk, seed);
            double py = yj + ValueNoiseSeed(xj, yj, zk, seed + 1);
            double pz = zk + ValueNoiseSeed(xj, yj, zk, seed + 2);
            double dx = px - x;
            double dy = py - y;
            double dz = pz - z;
            double dist = (dx * dx) + (dy * dy) + (dz * dz);
            if (dist < minDist) {
              minDist = dist;
            }
          }
        }
      }
      return displacement * System.Math.Sqrt(minDist) * Math.Sqrt3;
    }
  }
}
