/*
 * Sponsors one object's lease until disposed. Construction registers the argument when it is a
 * MarshalByRefObject. Dispose unregisters it once and switches AllowToExpire to true, so any later
 * renewal request lets the lease lapse.
 */
using System;
using System.Runtime.Remoting.Lifetime;

namespace EACommon.Utils
{
    public class DisposableLeaseSponsor : AbstractLeaseSponsor, IDisposable
    {
        private bool isDisposed;
        private MarshalByRefObject marshalObject;

        public DisposableLeaseSponsor(object obj)
        {
            marshalObject = obj as MarshalByRefObject;
            // An argument that is null or not a MarshalByRefObject leaves nothing registered.
            if (marshalObject == null) return;

            Register(marshalObject);
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                // The flag is set before unregistering, so a renewal callback arriving meanwhile
                // already sees AllowToExpire as true; a second Dispose does nothing.
                isDisposed = true;
                UnRegister(marshalObject);
                marshalObject = null;
            }
        }

        protected override bool AllowToExpire()
        {
            return isDisposed;
        }
    }
}
