/*
 * Provides a shared sample/density/mean contract and three distributions: weighted tables over a
 * contiguous integer range, mixtures of Gaussians, and a single Gaussian. Both Gaussian types draw
 * through SingleNormalPD's static N(0,1) sampler. That sampler can switch to a precomputed
 * repeating table whose contents and read position are static, so every instance and caller shares
 * them. The integer table keeps unnormalized weights plus their running sum and normalizes on the
 * fly in p and GetSample.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zenlefen.Utilities;

namespace Zenlefen.Probability {
    public abstract class ProbabilityDistribution<T>:IDisposable, ICloneable{
        public abstract T GetSample(Random r);
        public abstract T Mean { get; }
        public abstract T StdDev { get; }
        /// <summary>
        /// Returns the probability (integer table) or the density (Gaussian types) at x.
        /// </summary>
        public abstract double p(T x);
        public abstract void Dispose();
        public abstract void InitDistributionAsRandom(Random r);
        public abstract object Clone();
                

    }
    /// <summary>
    /// This class works with integers only; i dont need continous probability, tabular only
    /// </summary>
    public class TabularIntegerPD:ProbabilityDistribution<int> {
        public int Minimum;
        public int Maximum;
        public int Span;
        /// <summary>
        /// Raw weights indexed by x - Minimum. They need not sum to 1, because PDFSum is divided
        /// out wherever probabilities are used.
        /// </summary>
        double[] PDF;

        /// <summary>
        /// Must always equal the sum of PDF. Every writer of PDF updates it together with the
        /// weights.
        /// </summary>
        double PDFSum;

        /// <summary>
        /// Span counts the integers in the inclusive range, e.g. min 3 and max 7 give 5 slots. The
        /// table starts flat.
        /// </summary>
        public TabularIntegerPD(int min, int max) {
            this.Minimum = min;
            this.Maximum = max;
            this.Span = max - min + 1;            
            this.PDF = new double[Span];
            this.InitDistributionAsFlat();
        }
        /// <summary>
        /// don't. Only used by unit test right now
        /// </summary>
        public void DebugSetPDF(int x, double value) {
            // Adds the change in weight rather than recomputing the sum. For example, a sum of 1
            // with slot 0.25 set to 0.75 becomes 1.5.
            this.PDFSum += value - this.PDF[x - Minimum];
            PDF[x - Minimum] = value;
        }
        public override object Clone() {

            // The constructor builds a flat table, which is then replaced by a copy of this table
            // and its sum.
            TabularIntegerPD pd = new TabularIntegerPD(this.Minimum, this.Maximum);
            pd.PDF = (double[])this.PDF.Clone();
            pd.PDFSum = this.PDFSum;
            return pd;


        }
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("TIPD(");
            for (int lp = this.Minimum; lp <= this.Maximum; lp++) {
                sb.Append(lp.ToString() + "=" + this.PDF[lp - this.Minimum].ToString("0.###") + ",");
            }
            sb.Append(")");
            return sb.ToString();
        }
        public void InitDistributionAsFlat() {
            double p = 1d/ this.Span;
            for (int lp = 0; lp < Span; lp++) {
                PDF[lp] = p;
            }            
            PDFSum = 1d;
        }
        /// <summary>
        /// Weights are left unnormalized; PDFSum records their total instead.
        /// </summary>
        public override void InitDistributionAsRandom(Random r) {
            double p = 0d;
            for (int lp = 0; lp < Span; lp++) {
                PDF[lp] = r.NextDouble();
                p += PDF[lp];
            }
            PDFSum = p;
        }
        public override int GetSample(Random r) {
            // Scaling by PDFSum lets the cumulative walk work on raw weights. Example: weights
            // [0.2,0.5,0.3], Minimum 1, draw 0.6: the sums run 0.2, then 0.7 ≥ 0.6, so 2 is
            // returned.
            double rnd = r.NextDouble() * PDFSum;
            double sum = 0;
            for (int lp = 0; lp < Span; lp++) {
                sum += PDF[lp];
                if (rnd <= sum) {
                    return lp + Minimum;
                }
            }
            // Reached only if rounding leaves the draw just above the final cumulative sum.
            return this.Maximum;
        }

        public override int Mean {
            get {
                // Offsets from Minimum are weighted, and Minimum is added back after dividing by
                // PDFSum.
                double sum = 0;
                for (int lp = 0; lp < Span; lp++) {
                    sum += (lp)*PDF[lp];
                }
                // Rounding to 9 places first drops float error, so a flat 0..6 gives 3, not 2.
                // Truncation then rounds toward Minimum.
                return Minimum + (int)Math.Round(sum / PDFSum, 9);
            }
            
        }
        public override int StdDev {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public override double p(int x) {
            // Converts x to an index. A value outside Minimum..Maximum throws
            // IndexOutOfRangeException.
            x -= Minimum;
            return this.PDF[x]/PDFSum;
        }
        /// <summary>
        /// i am done with this pd
        /// </summary>
        public override void Dispose() {            
            // Any later call that reads PDF throws NullReferenceException.
            this.PDF = null;
        }
    }
    /// <summary>
    /// My version of a mixture model doesnt allow specify what PDF to mix; it handles a mixture of gaussians only
    /// </summary>
    public class MixtureModelPD : ProbabilityDistribution<double> {
        public int MaximumMixtures;
        /// <summary>
        /// Number of active components; only indexes below it are used. It can be at most
        /// MaximumMixtures, the array capacity.
        /// </summary>
        int TotalMixures;     
        
        public double MinimumMean;
        public double MaximumMean;
        public double SpanMean;
        public double MinimumSD;
        public double MaximumSD;
        public double SpanSD;
        double[] _Mean;
        double[] _StdDev;
        double[] MixRatios;
        
        
        
        
        /// <summary>
        /// Starts with two equal-weight components at the middle of both ranges, so maxMixtures
        /// must be at least 2 for MixRatios[1] to exist.
        /// </summary>
        public MixtureModelPD(int maxMixtures, double minMean, double maxMean, double minSDev, double maxSDev) {
            this.MaximumMixtures = maxMixtures;
            this.TotalMixures = 2;
            
            MinimumMean = minMean;
            MaximumMean = maxMean;
            SpanMean = maxMean - minMean;
            MinimumSD = minSDev;
            MaximumSD = maxSDev;
            SpanSD = maxSDev - minSDev;
            
            this._Mean = new double[maxMixtures];
            this._StdDev = new double[maxMixtures];
            this.MixRatios = new double[maxMixtures];

            for (int lp = 0; lp < MaximumMixtures; lp++) {
                _Mean[lp] = minMean + SpanMean / 2d;
                _StdDev[lp] = minSDev + SpanSD / 2d;
            }
            this.MixRatios[0] = 0.5;
            this.MixRatios[1] = 0.5;
        }
        public override double GetSample(Random r) {
            double rnd = r.NextDouble();
            double sum = 0;
            int index = 0;
            // Only the first TotalMixures - 1 ratios are summed. If the draw passes them all,
            // index ends on the last component, whose share is the remainder. Example: ratios 0.3
            // and 0.7 with draw 0.5 skip index 0 and pick index 1.
            for (;index<this.TotalMixures-1;index++) {
                sum += MixRatios[index];
                if (rnd <= sum) {
                    break;
                }
            }
            return SingleNormalPD.GetSample(r, this._Mean[index], this._StdDev[index]);
            
        }

        public override double Mean {
            get {
                double sum = 0;
                for (int lp = 0; lp < this.TotalMixures; lp++) {
                    sum += MixRatios[lp] * _Mean[lp];
                }
                return sum;
            }
        }
        public override double StdDev {
            get { throw new NotSupportedException("No StdDev for mixture model"); }
        }
        #region ProbabilityDistribution implementation
        /// <summary>
        /// Weighted sum of each component's normal density at x.
        /// </summary>
        public override double p(double x) {
            double sum = 0;            
            for (int mixtures=0; mixtures < this.TotalMixures; mixtures++ ) {
                double xx = (x-_Mean[mixtures])/ _StdDev[mixtures];
                sum += MixRatios[mixtures] * SingleNormalPD.ONE_OVER_SQRT_2PI * Math.Exp(-0.5 * xx * xx) / _StdDev[mixtures];                  
            }
            return sum;
        }
        private void NormalizeMixturesTo1() {
            double sum = 0;
            for (int lp = 0; lp < this.TotalMixures; lp++) {
                sum += MixRatios[lp];
            }
            for (int lp = 0; lp < this.TotalMixures; lp++) {
                MixRatios[lp] /= sum;
            }
        }
        public override void Dispose() {
        }
        /// <summary>
        /// Pick number of mixtures randomly ~ UNIF[2:MaximumMixtures] , each one mean and stdDev within my limits, and ratios between 0.25 and 1.25
        /// </summary>
        public override void InitDistributionAsRandom(Random r) {
            // Next(MaximumMixtures - 1) returns 0 … MaximumMixtures - 2, so the count lies in 2 …
            // MaximumMixtures. For example, a maximum of 4 gives 2, 3 or 4.
            TotalMixures = r.Next(MaximumMixtures-1) +2 ;
            for (int lp = 0; lp < TotalMixures; lp++) {
                _Mean[lp] = r.NextDouble() * SpanMean + MinimumMean;
                this._StdDev[lp] = r.NextDouble() * SpanSD + MinimumSD;
                // Raw weights lie in [0.25, 1.25), so no component starts near zero before
                // normalizing.
                MixRatios[lp] = (r.NextDouble() + 0.25);
            }            
            NormalizeMixturesTo1();
            
        }
        #endregion
        /// <summary>
        /// The component count comes from means. The ratios are copied as given, without
        /// normalizing, and arrays longer than the capacity make CopyTo throw.
        /// </summary>
        public void SetMeanAndSD(double[] means, double[] sds, double[] ratios) {
            this.TotalMixures = means.Length;
            means.CopyTo(this._Mean, 0);
            sds.CopyTo(this._StdDev, 0);
            ratios.CopyTo(this.MixRatios, 0);
        }
        /// <summary>
        /// Semi-deep copy of PD
        /// </summary>
        public override object Clone() {
            // The constructor copies the range limits. The arrays are then replaced with copies,
            // so the clone's components can change independently.
            MixtureModelPD pd = new MixtureModelPD(MaximumMixtures, MinimumMean, MaximumMean, MinimumSD, MaximumSD);
            pd.TotalMixures = this.TotalMixures;
            pd._Mean = (double[])this._Mean.Clone();
            pd._StdDev = (double[])_StdDev.Clone();
            pd.MixRatios = (double[])MixRatios.Clone();
            return pd;
        }
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("Mixture of " + this.TotalMixures + " gauss: ");
            for (int lp = 0; lp < TotalMixures; lp++) {
                sb.Append("(u=" + _Mean[lp] + ", sd=" + _StdDev[lp] + ", p=" + MixRatios[lp] + ") ");                
            }
            return sb.ToString();
        }
    }
    public class SingleNormalPD:ProbabilityDistribution<double> {
        double _Mean;
        double _StdDev;
        /// <summary>
        /// The factor 1/√(2π) that scales the standard normal density.
        /// </summary>
        public const double ONE_OVER_SQRT_2PI = 0.3989422804014327;
        public SingleNormalPD(double mean, double stdDev) {
            _Mean = mean;
            _StdDev = stdDev;
        }
        public override object Clone() {
            // Only mean and standard deviation make up the state, so a new instance carries
            // everything.
            SingleNormalPD pd = new SingleNormalPD(_Mean, this.StdDev);
            return pd;
        }
        public override double Mean {
            get { return _Mean;        }
        }
        public override double StdDev {
            get { return _StdDev; }
        }
        public void SetMeanAndSD(double mean, double sd) {
            _Mean = mean;
            _StdDev = sd;
        }
        public override double GetSample(Random r) {
            double n_0_1_sample = GetN_0_1_Sample(r);
            return n_0_1_sample * _StdDev + _Mean;
        }
        public override double p(double x) {
            double xx = (x - _Mean)/ _StdDev;
            return ONE_OVER_SQRT_2PI * Math.Exp(-0.5 * xx * xx) / _StdDev;
        }
        public static double GetN_0_1_Sample(Random r) {
            double z;
            // The table index is static and wraps to 0 on reaching PRE_CALC_TABLE_LEN - 2, so
            // every caller walks one shared repeating sequence.
            if (UsePreCalculatedDraws) {
                z = PreCalculatedRandomDraws[PreCalcIndex++];
                if (PreCalcIndex >= PRE_CALC_TABLE_LEN - 2)
                    PreCalcIndex = 0;
                return z;
            }

            // This is the Box–Muller transform with only the cosine branch. u1 lies in (0, 1], so
            // Log(u1) stays finite.
            double u1 = 1d - r.NextDouble();
            double u2 = r.NextDouble();
            double y = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);            
            return y;
        }        
        /// <summary>
        /// returns Mean and StdDev gauss smaple
        /// </summary>
        public static double GetSample(Random r, double mean, double stdDev) {
            double n_0_d = GetN_0_1_Sample(r);
            return n_0_d * stdDev + mean;
        }
        public override void InitDistributionAsRandom(Random r) {
            throw new NotSupportedException("No random init for Gauss");
        }        
        public void InitDistributionAsFlat() {
            throw new NotSupportedException("InitDistributionAsFlat not allowed on guassian");
        }
        public override string ToString() {
            return "Normal PD(" + this._Mean.ToString("0.###") + "," + this._StdDev.ToString("0.###") + ")";
        }

        public override void Dispose() {
        }

        const int PRE_CALC_TABLE_LEN = 4194304;
        static double[] PreCalculatedRandomDraws;
        /// <summary>
        /// Fills a table of N(0,1) draws and uses it for later samples; a null Random turns the table off
        /// </summary>
        public static void SetToUsePreCalculatedRandomDraws(Random r) {
            // Clearing the flag before filling also makes the fill loop draw fresh Box–Muller
            // samples instead of reading the old table.
            UsePreCalculatedDraws = false;//just in case program is multithreaded... 
            if (r == null)
                return;
            PreCalculatedRandomDraws = new double[PRE_CALC_TABLE_LEN];
            for (int lp = 0; lp < PRE_CALC_TABLE_LEN; lp++) {
                PreCalculatedRandomDraws[lp] = GetN_0_1_Sample(r);
            }
            PreCalcIndex = 0;
            UsePreCalculatedDraws = true;

        }
        static int PreCalcIndex=0;
        /// <summary>
        /// Reading the index and later writing it back replays the same table draws.
        /// SetSampleIndexForRandom does not range-check, so an index outside the table throws on
        /// the next draw.
        /// </summary>
        public static int GetSampleIndexForRandom() {
            return PreCalcIndex;

        }
        public static void SetSampleIndexForRandom(int value) {
            PreCalcIndex = value;
        }
        static bool UsePreCalculatedDraws = false;//the randomizator is slow, so there is an option to use a precalculated sequence that repeats
    }

}
