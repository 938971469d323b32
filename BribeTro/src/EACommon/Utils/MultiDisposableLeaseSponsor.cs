/*
 * Sponsors the leases of any number of objects and releases them together. Sponsor registers each
 * marshal-by-reference argument and returns it unchanged, so the call can wrap an expression.
 * Dispose unregisters every tracked object once. Arguments that are not MarshalByRefObject pass
 * through untracked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;

namespace EACommon.Utils
{
    public class MultiDisposableLeaseSponsor :AbstractLeaseSponsor,IDisposable
    {
        private bool isDisposed;
        private readonly List<MarshalByRefObject> leasedObjects = new List<MarshalByRefObject>();

        public T Sponsor<T>(T obj)
        {
            var mbr = obj as MarshalByRefObject;
            if(mbr != null)
            {
                // Sponsoring the same object twice adds and registers it twice.
                leasedObjects.Add(mbr);
                this.Register(mbr);
            }
            return obj;
        }

        public void Dispose()
        {
            if(!isDisposed)
            {
                isDisposed = true;
                foreach(var mbr in leasedObjects)
                {
                    this.UnRegister(mbr);
                }
                // Clearing the list drops the references once every lease has been unregistered.
                leasedObjects.Clear();
            }
        }

        protected override bool AllowToExpire()
        {
            return isDisposed;
        }
    }
}
