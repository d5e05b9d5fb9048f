// Stand-in for System.Management's queries (ManagementObjectSearcher, ObjectQuery, SelectQuery,
// ManagementObjectCollection, ManagementScope, the option types and ManagementException): WQL SELECTs
// answered from the JSON repository (WmiRepository).
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName)
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
        }

        internal string Path => path;

        /// <summary>Throws ManagementException when the namespace is not in the repository.</summary>
        public void Connect()
        {
            WmiRepository.Connect(path);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
            : this(null, queryString)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
            : this(null, query.QueryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(WmiRepository.Query(scope, query));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementObject> items;
            private int at = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current => items[at];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return ++at < items.Count;
            }

            public void Reset()
            {
                at = -1;
            }
        }
    }
}
