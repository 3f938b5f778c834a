namespace LibNoise
{
    /// <summary>
    /// A noise source sampled at a 2D or 3D position.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Value at a 2D position.
        /// </summary>
        double GetValue (double x, double y);

        /// <summary>
        /// Value at a 3D position.
        /// </summary>
        double GetValue (double x, double y, double z);
    }
}
