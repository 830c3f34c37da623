namespace BelbeRio.Core
{
    /// <summary>
    /// Holds back acceleration samples that jump implausibly far from the
    /// previous clean sample, then smooths the result with a short moving
    /// average. A suspicious sample is replaced by the previous clean
    /// sample for at most a fixed number of frames; clean samples clear
    /// the hold.
    /// </summary>
    public class AccelConditioner
    {
        private readonly int _taps;
        private readonly double _jump;
        private readonly double _bigJump;
        private readonly int _maxHold;           // most consecutive samples held
        private readonly int _minAxes;
        /// <summary>
        /// One ring per axis, sized for the largest allowed tap count, so taps is clamped to 1..8.
        /// </summary>
        private readonly double[][] _history = new double[3][] { new double[8], new double[8], new double[8] };
        private int _count;
        private double[] _last;
        private int _held;

        public int SpikeFrames { get; private set; }

        public const double Clamp = 10.0;    // m/s²

        public AccelConditioner(int taps, int maxHold, double jump = 5.0, int minAxes = 2, double bigJump = 8.0)
        {
            _taps = System.Math.Max(1, System.Math.Min(8, taps));
            _maxHold = maxHold;
            _jump = jump;
            _minAxes = System.Math.Max(1, minAxes);
            _bigJump = bigJump;
        }

        public void Reset()
        {
            _count = 0;
            _last = null;
            _held = 0;
        }

        public void Process(double[] values)
        {
            // Only axes at or beyond the clamp are checked. A sample is a
            // spike when enough of them jump at once, or when one jumps and
            // an axis other than the second jumps very far.
            bool isSpike = false;
            if (_last != null && _maxHold > 0)
            {
                int moving = 0;
                bool big = false;
                for (int i = 0; i < 3; i++)
                {
                    // Below the clamp a sample is never treated as a spike, however far it moves.
                    if (System.Math.Abs(values[i]) < 9.999) continue;
                    double step = System.Math.Abs(values[i] - _last[i]);
                    if (step > _jump) moving++;
                    // The second axis can count towards moving but never sets the big-jump flag.
                    if (i != 1 && step > _bigJump) big = true;
                }
                // With no clean sample yet, or maxHold of zero, nothing is ever held.
                isSpike = moving >= _minAxes || (moving > 0 && big);
            }

            // After maxHold held frames in a row the spike is accepted as the new clean sample, so
            // a real step change gets through.
            if (isSpike && _held < _maxHold)
            {
                // Carry the previous clean sample over.
                System.Array.Copy(_last, values, 3);
                _held++;
                SpikeFrames++;
            }
            else
            {
                // Cloned because values is overwritten with the average below.
                _last = (double[])values.Clone();
                _held = 0;
            }

            // Held samples also enter the average, so a spike never reaches the output as a raw
            // value.
            int slot = _count % _taps;
            _count++;
            // During warm-up the mean covers only filled slots: after two samples with taps 4 it
            // divides by 2, not 4.
            int filled = System.Math.Min(_count, _taps);
            for (int i = 0; i < 3; i++)
            {
                _history[i][slot] = values[i];
                double sum = 0;
                for (int t = 0; t < filled; t++) sum += _history[i][t];
                values[i] = sum / filled;
            }
        }
    }
}
