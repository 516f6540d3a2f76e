// Stand-in for the host program's business layer (namespace Asi.Business): a business controller
// keeps the rows committed to it in memory for the life of the process, per controller name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Asi.Business
{
    /// <summary>The unit of work business objects are loaded into.</summary>
    public class BusinessContainer { }

    public class BusinessController : IDisposable
    {
        private static readonly ConcurrentDictionary<string, List<object[]>> Rows = new ConcurrentDictionary<string, List<object[]>>();
        private readonly string _name;
        private readonly List<object[]> _added = new List<object[]>();

        private BusinessController(string name) { _name = name; }

        public static BusinessController NewBusinessController(BusinessContainer container, string name) => new BusinessController(name);

        public void Add(object[] values) => _added.Add(values);

        public void Commit()
        {
            var rows = Rows.GetOrAdd(_name, n => new List<object[]>());
            lock (rows) rows.AddRange(_added);
            _added.Clear();
        }

        public void Dispose() { }
    }
}
