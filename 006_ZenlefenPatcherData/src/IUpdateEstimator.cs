/*
 * Abort callback delegates and a progress view: byte totals, finished bytes, ETA, Dirty flag, and
 * OverallRatio, the only settable member.
 */
using System;

namespace Zenlefen.Patcher.Data
{
    public delegate void AbortWorkCallback();
    public delegate bool IsAbortingCallback();

    public interface IUpdateEstimator
    {
        double OverallRatio { get; set; }
        double Progress { get; }
        ulong TotalBytes { get; }
        ulong BytesFinished { get; }
        TimeSpan ETA { get; }
        bool Dirty { get; }
    }
}
