// Stand-in for DevExpress XPO, which no registry here serves: an in-memory object store, one per connection
// string, shared by every Session on it. Nothing is written at the database path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Xpo
{
    internal class DataStore
    {
        private static readonly Dictionary<string, DataStore> stores = new Dictionary<string, DataStore>();
        private readonly List<XPObject> objects = new List<XPObject>();
        private int lastOid;

        public readonly object Lock = new object();

        public static DataStore For(string connectionString)
        {
            lock (stores)
            {
                DataStore store;
                if (!stores.TryGetValue(connectionString ?? "", out store))
                {
                    store = new DataStore();
                    stores[connectionString ?? ""] = store;
                }

                return store;
            }
        }

        public void Add(XPObject newObject)
        {
            newObject.Oid = ++lastOid;
            objects.Add(newObject);
        }

        // Queries see a snapshot taken under the lock: the simulation's threads share the store.
        public List<XPObject> Snapshot(Type objectType)
        {
            lock (Lock)
            {
                return objects.Where(stored => !stored.IsDeleted && objectType.IsInstanceOfType(stored)).ToList();
            }
        }

        public void Purge()
        {
            lock (Lock)
            {
                objects.RemoveAll(stored => stored.IsDeleted);
            }
        }
    }
}
