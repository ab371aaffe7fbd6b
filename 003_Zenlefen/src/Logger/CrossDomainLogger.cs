/*
 * Lets code in another application domain pass QLogEntry objects to a QLogger in this domain:
 * callers reach it through a remoting proxy, SetLogger must run before LogCallbackForDLLs, and a
 * lease sponsor keeps the object alive until MarshalForDisposal is called.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Zenlefen.Utilities;

namespace Zenlefen.Logger {
    /// <summary>
    /// Forwards log entries from other application domains to a QLogger
    /// </summary>
    [Serializable]
    public class CrossDomainLogger:MarshalByRefObject {
        public const int SECONDS_FOR_KEEP_ALIVE = 60;

        //not serializable!        
        QLogger BaseLogger;
        RemotingLeaseSponsor LeaseSponsor;
        public void SetLogger( QLogger logger ) {
            BaseLogger = logger;
        }
        public void LogCallbackForDLLs( QLogEntry entry ) {
            BaseLogger.InsertLogEntry(entry);
        }
        /// <summary>
        /// A sponsor is attached only while the lease is still in its Initial state, which is the
        /// only state in which a lease may be configured; SECONDS_FOR_KEEP_ALIVE is handed to it.
        /// </summary>
        public override object InitializeLifetimeService() {
            ILease lease = (ILease)base.InitializeLifetimeService();

            if( lease.CurrentState == LeaseState.Initial ) {
                LeaseSponsor = RemotingLeaseSponsor.InitializeLifetimeService( ref lease, SECONDS_FOR_KEEP_ALIVE );
            }
            return lease;
        }
        public void MarkForDisposal() {
            LeaseSponsor.MarkForDisposal();
        }

    }
}
