namespace LibNoise
{
    /// <summary>
    /// Constants shared by the noise modules.
    /// </summary>
    static public class Math
    {
        /// <summary>
        /// Square root of 2, the diagonal of a unit square.
        /// </summary>
        public const double Sqrt2 = 1.4142135623730951;

        /// <summary>
        /// Square root of 3, the diagonal of a unit cube.
        /// </summary>
        public const double Sqrt3 = 1.7320508075688772;
    }
}
