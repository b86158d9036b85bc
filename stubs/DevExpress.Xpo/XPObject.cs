// Stand-in for DevExpress XPO's XPObject: Save stores the object and the unsaved objects reachable from it,
// and keeps its values so that Reload can put them back; Delete also deletes what Aggregated collections hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DevExpress.Xpo
{
    public class XPObject
    {
        private readonly Dictionary<string, object> propertyValues = new Dictionary<string, object>();
        private readonly Dictionary<string, XPCollection> collections = new Dictionary<string, XPCollection>();
        private object[] savedValues;

        internal bool IsDeleted;

        internal Session Session { get; private set; }

        public int Oid { get; internal set; }

        /// <summary>
        /// Each object made this way gets its own new Session in this stub, unlike XPO, where this
        /// constructor uses Session.DefaultSession.
        /// </summary>
        public XPObject() : this(new Session())
        {
        }

        public XPObject(Session session)
        {
            Session = session;
        }

        protected T GetPropertyValue<T>(string propertyName)
        {
            object value;
            return propertyValues.TryGetValue(propertyName, out value) ? (T) value : default(T);
        }

        protected void SetPropertyValue(string propertyName, object newValue)
        {
            propertyValues[propertyName] = newValue;
        }

        protected XPCollection GetCollection(string propertyName)
        {
            return GetCollection(propertyName, property => new XPCollection(this, property));
        }

        protected XPCollection<T> GetCollection<T>(string propertyName)
        {
            return (XPCollection<T>) GetCollection(propertyName, property => new XPCollection<T>(this, property));
        }

        private XPCollection GetCollection(string propertyName, Func<PropertyInfo, XPCollection> create)
        {
            lock (collections)
            {
                XPCollection collection;
                if (!collections.TryGetValue(propertyName, out collection))
                {
                    collection = create(GetType().GetProperty(propertyName));
                    collections[propertyName] = collection;
                }

                return collection;
            }
        }

        public void Save()
        {
            lock (Session.Store.Lock)
            {
                Save(Session.Store);
            }
        }

        private void Save(DataStore store)
        {
            if (Oid == 0)
            {
                store.Add(this);
            }

            savedValues = Columns().Select(column => GetValue(column, this)).ToArray();
            IEnumerable<object> reachable = propertyValues.Values.Concat(GetType().GetFields().Select(field => field.GetValue(this)));
            foreach (XPCollection collection in collections.Values)
            {
                reachable = reachable.Concat(collection.Items());
            }

            foreach (XPObject unsaved in reachable.OfType<XPObject>().Where(reached => reached.Oid == 0).ToList())
            {
                unsaved.Save(store);
            }
        }

        /// <summary>
        /// Only the public settable values kept by the last Save are put back here, and nothing
        /// happens before a first Save. XPO instead reads the object again from its data store.
        /// </summary>
        public void Reload()
        {
            MemberInfo[] columns = Columns().ToArray();
            for (int column = 0; savedValues != null && column < columns.Length; column++)
            {
                SetValue(columns[column], this, savedValues[column]);
            }
        }

        internal void Delete()
        {
            IsDeleted = true;
            foreach (XPCollection collection in collections.Values.Where(collection => collection.Aggregated))
            {
                foreach (XPObject held in collection.Items().OfType<XPObject>().Where(held => !held.IsDeleted))
                {
                    held.Delete();
                }
            }
        }

        private IEnumerable<MemberInfo> Columns()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.GetSetMethod() != null && property.GetIndexParameters().Length == 0)
                .Cast<MemberInfo>().Concat(GetType().GetFields(BindingFlags.Public | BindingFlags.Instance));
        }

        internal static Type GetMemberType(MemberInfo member)
        {
            return member is FieldInfo ? ((FieldInfo) member).FieldType : ((PropertyInfo) member).PropertyType;
        }

        internal static object GetValue(MemberInfo member, object owner)
        {
            return member is FieldInfo ? ((FieldInfo) member).GetValue(owner) : ((PropertyInfo) member).GetValue(owner);
        }

        internal static void SetValue(MemberInfo member, object owner, object value)
        {
            if (member is FieldInfo)
            {
                ((FieldInfo) member).SetValue(owner, value);
            }
            else
            {
                ((PropertyInfo) member).SetValue(owner, value);
            }
        }
    }
}
