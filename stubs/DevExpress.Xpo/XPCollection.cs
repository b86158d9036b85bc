// Stand-in for DevExpress XPO's collections. One made on a Session and a type holds every stored object of that
// type, read when first used and again after Reload. One that an object's property holds is that property's
// association: adding to it joins the other side, setting the element's reference of the same association, or,
// many-to-many, adding the owner to the element's collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DevExpress.Xpo
{
    public class XPCollection : IEnumerable
    {
        private readonly Session session;
        private readonly Type objectType;
        private readonly XPObject owner;
        private readonly string association;
        private List<object> objects;

        internal readonly bool Aggregated;

        public XPCollection(Session session, Type objectType)
        {
            this.session = session;
            this.objectType = objectType;
        }

        internal XPCollection(XPObject owner, PropertyInfo property)
        {
            this.owner = owner;
            session = owner.Session;
            association = property.GetCustomAttribute<AssociationAttribute>().Name;
            Aggregated = property.IsDefined(typeof(AggregatedAttribute));
            objects = new List<object>();
        }

        public int Count
        {
            get { return Items().Count; }
        }

        public void Reload()
        {
            // Here Reload empties only a collection made on a Session. In XPO it also rereads an
            // association's collection.
            if (owner == null)
            {
                objects = null;
            }
        }

        public void Add(object newObject)
        {
            lock (session.Store.Lock)
            {
                objects.Add(newObject);
                List<MemberInfo> otherSide = newObject.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                    .Where(member => member.GetCustomAttributes<AssociationAttribute>().Any(other => other.Name == association)).ToList();
                MemberInfo reference = otherSide.FirstOrDefault(member => !typeof(XPCollection).IsAssignableFrom(XPObject.GetMemberType(member)));
                if (reference != null)
                {
                    XPObject.SetValue(reference, newObject, owner);
                }
                else if (otherSide.Count > 0)
                {
                    ((XPCollection) XPObject.GetValue(otherSide[0], newObject)).objects.Add(owner);
                }
            }
        }

        internal List<object> Items()
        {
            lock (session.Store.Lock)
            {
                if (objects == null)
                {
                    objects = session.Store.Snapshot(objectType).Cast<object>().ToList();
                }

                return objects.ToList();
            }
        }

        public IEnumerator GetEnumerator()
        {
            return Items().GetEnumerator();
        }
    }

    public class XPCollection<T> : XPCollection, IEnumerable<T>
    {
        internal XPCollection(XPObject owner, PropertyInfo property) : base(owner, property)
        {
        }

        public new IEnumerator<T> GetEnumerator()
        {
            return Items().Cast<T>().GetEnumerator();
        }
    }
}
