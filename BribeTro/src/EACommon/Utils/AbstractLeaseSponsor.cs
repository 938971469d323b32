/*
 * Base for .NET Remoting lease sponsors. A subclass registers itself on the lease of a
 * marshal-by-reference object. When the lifetime service asks for renewal, the sponsor extends the
 * lease by RenewOnCallTime until AllowToExpire returns true. The sponsor returns null from its own
 * InitializeLifetimeService, so it never expires itself.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace EACommon.Utils
{
    public abstract class AbstractLeaseSponsor : MarshalByRefObject, ISponsor
    {
        public TimeSpan Renewal(ILease lease)
        {
            if (AllowToExpire())
            {
                // A zero renewal tells the lease manager not to extend, so the lease lapses.
                return TimeSpan.Zero;
            }
            return LifetimeServices.RenewOnCallTime;
        }

        protected abstract bool AllowToExpire();


        protected void Register(MarshalByRefObject marshalObject)
        {
            // When the object has no ILease, nothing is registered.
            var lease = RemotingServices.GetLifetimeService(marshalObject) as ILease;
            if (lease != null)
            {
                lease.Register(this);
            }
        }


        protected void UnRegister(MarshalByRefObject marshalObject)
        {
            ILease lease = null;
            try
            {
                // A RemotingException here is ignored and leaves lease null, so unregistration is
                // skipped instead of failing.
                lease = RemotingServices.GetLifetimeService(marshalObject) as ILease;
            }
            catch (RemotingException)
            {
            }

            if (lease != null)
            {
                lease.Unregister(this);
            }

        }


        public override object InitializeLifetimeService()
        {
            return null;
        }

    }
}
