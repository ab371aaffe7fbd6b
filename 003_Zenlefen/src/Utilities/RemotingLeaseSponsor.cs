/*
 * Keeps a remoting lease alive by renewing it with a fixed number of seconds each time the lease
 * asks its sponsor, until MarkForDisposal is called. InitializeLifetimeService sets up a lease and
 * registers a new sponsor on it, and the caller keeps the returned sponsor so it can later stop
 * the renewals.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;

namespace Zenlefen.Utilities
{
    public class RemotingLeaseSponsor : MarshalByRefObject, ISponsor
    {
        bool KeepAlive;
        int TimeoutSeconds;

        public RemotingLeaseSponsor(int timeoutSeconds)
		{
            KeepAlive = true;
            TimeoutSeconds = timeoutSeconds;
        }

		public TimeSpan Renewal(ILease lease)
		{
            if (KeepAlive)
                    return TimeSpan.FromSeconds(TimeoutSeconds);
			return TimeSpan.Zero;   //return a null TimeSpan so the strand is destroyed
		}

		public void MarkForDisposal()
		{
            KeepAlive = false;
        }

        //Do this so timeout will be appropriately set after appDomain
        //unload and recreation
        public static RemotingLeaseSponsor InitializeLifetimeService(ref ILease lease, int timeoutSeconds)
        {
			// Only an initial lease can still have its times changed, so any other state is
			// rejected before any setting is touched.
			if (lease.CurrentState != LeaseState.Initial)
				throw new InvalidOperationException("Lease is not initial");

            RemotingLeaseSponsor sponsor = null;
            sponsor = new RemotingLeaseSponsor(timeoutSeconds);
            lease.InitialLeaseTime = TimeSpan.FromSeconds(timeoutSeconds);
            lease.RenewOnCallTime = TimeSpan.FromSeconds(timeoutSeconds);
            lease.Register(sponsor);

            return sponsor;
        }
    }
}
