namespace GarleVik.Utils
{
    /// <summary>
    /// The health-metric intervals the running monitor uses, in milliseconds.
    /// </summary>
    public static class IntervalUtil
    {
        public static int IntervalSamplingMs { get; set; }
        public static int IntervalShippingMs { get; set; }

        /// <summary>
        /// The shipping interval in seconds: the HM value when the server sets one, else the CPU one.
        /// </summary>
        public static int ResolveShippingInterval(int cpuShippingSeconds, int hmShippingSeconds)
        {
            return hmShippingSeconds > 0 ? hmShippingSeconds : cpuShippingSeconds;
        }
    }
}
