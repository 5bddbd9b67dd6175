namespace PellaRen.Common.Utilites
{
    /// <summary>
    ///     Calculates the Exponential Moving Average (EMA) or approximates the N-day Simple Moving Average for streaming data.
    /// </summary>
    /// <remarks>
    ///     For values of N less than 40, at least 4N samples are needed to achieve accuracy to 0.1% of the current value.
    /// </remarks>
    public sealed class ExponentialMovingAverage
    {
        private readonly object locker;
        private double accumulator;
        private double alpha;

        /// <summary>
        ///     Gets or sets the current value.
        /// </summary>
        /// <value>The current value.</value>
        public double Accumulator
        {
            get
            {
                lock (locker)
                {
                    return accumulator;
                }
            }

            set
            {
                lock (locker)
                {
                    accumulator = value;
                }
            }
        }

        /// <summary>
        ///     Gets the number of samples required to achieve accuracy to 0.1% of the current value.
        /// </summary>
        /// <value>The smoothing.</value>
        public double NumSamples
        {
            get
            {
                lock (locker)
                {
                    // Inverse of the setter: alpha 0.5 gives N = 3, and N = 1 gives alpha 1, where
                    // each sample replaces the value.
                    return 2.0 / alpha - 1;
                }
            }

            set
            {
                lock (locker)
                {
                    alpha = 2.0 / (1 + value);
                }
            }
        }

        /// <summary>
        ///     (Defaults to 0) Initializes a new instance of the <see cref="ExponentialMovingAverage" /> class.
        /// </summary>
        public ExponentialMovingAverage() : this(0, 1)
        {
        }

        /// <summary>
        ///     (Defaults to 1) Initializes a new instance of the <see cref="ExponentialMovingAverage" /> class.
        /// </summary>
        /// <param name="initialValue">The initial value.</param>
        public ExponentialMovingAverage(double initialValue) : this(initialValue, 1)
        {
        }

        /// <summary>
        ///     (Defaults to 1) Initializes a new instance of the <see cref="ExponentialMovingAverage" /> class.
        /// </summary>
        /// <param name="numSamples">The number of samples required for optimal results.</param>
        public ExponentialMovingAverage(double initialValue, double numSamples)
        {
            locker = new object();
            Accumulator = initialValue;
            NumSamples = numSamples;
        }

        /// <summary>
        ///     Adds the specified sample.
        /// </summary>
        /// <param name="sample">The new sample.</param>
        /// <returns></returns>
        public double AddSample(double sample)
        {
            lock (locker)
            {
                // Example with alpha 0.2: value 10 and sample 20 give 12. The lock is re-entrant,
                // so calling Accumulator inside it does not deadlock.
                Accumulator += alpha * (sample - Accumulator);
                return Accumulator;
            }
        }
    }
}
