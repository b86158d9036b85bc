// Stand-in for DevExpress XPO's Session: a handle on the in-memory store of the connection string that is
// XpoDefault.ConnectionString when it is made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo
{
    public class Session : IDisposable
    {
        internal DataStore Store { get; private set; }

        public Session()
        {
            Store = DataStore.For(XpoDefault.ConnectionString);
        }

        internal IEnumerable<T> Query<T>()
        {
            return Store.Snapshot(typeof(T)).Cast<T>();
        }

        public T FindObject<T>(CriteriaOperator criteria)
        {
            return Query<T>().FirstOrDefault(found => criteria.Fit(found));
        }

        public void Delete(IEnumerable objects)
        {
            foreach (XPObject deleted in objects.Cast<XPObject>().ToList())
            {
                deleted.Delete();
            }
        }

        public void PurgeDeletedObjects()
        {
            Store.Purge();
        }

        public void Dispose()
        {
            Store = null;
        }
    }
}
