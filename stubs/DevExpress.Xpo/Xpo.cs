// Stand-in for the rest of DevExpress XPO that the project calls: the association attributes, the default
// connection string, queries over a snapshot of the store, and criteria of the form "Member = value".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using DevExpress.Xpo;

namespace DevExpress.Xpo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class AssociationAttribute : Attribute
    {
        public string Name { get; private set; }

        public AssociationAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// elementType is ignored in this stub; XPO uses it as the item type of the associated
        /// collection.
        /// </summary>
        public AssociationAttribute(string name, Type elementType) : this(name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AggregatedAttribute : Attribute
    {
    }

    public static class XpoDefault
    {
        public static string ConnectionString { get; set; }
    }

    public class XPQuery<T> : IEnumerable<T>
    {
        private readonly Session session;

        public XPQuery(Session session)
        {
            this.session = session;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return session.Query<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace DevExpress.Xpo.DB
{
    public class MSSqlCEConnectionProvider
    {
        public static string GetConnectionString(string database)
        {
            return "Data Source=" + database;
        }
    }
}

namespace DevExpress.Data.Filtering
{
    public class CriteriaOperator
    {
        private string member;
        private string value;

        /// <summary>
        /// Only the form "Member = value" is read here, unlike XPO's Parse, which takes its full
        /// criteria language.
        /// </summary>
        public static CriteriaOperator Parse(string criteria)
        {
            string[] parts = criteria.Split('=');
            return new CriteriaOperator { member = parts[0].Trim(), value = parts[1].Trim().Trim('\'') };
        }

        internal bool Fit(object candidate)
        {
            object memberValue = XPObject.GetValue(candidate.GetType().GetMember(member)[0], candidate);
            return Convert.ToString(memberValue, CultureInfo.InvariantCulture) == value;
        }
    }
}
