// Stand-in for the host program's query builder (namespace Asi.QueryBuilder): a query ("IQA") is read from
// its document's XML (<Query Source=".."><Column Property=".." Alias=".." Subtotal="true" Link=".." />
// <Filter Property=".." Value=".." /></Query>) and turned into SQL text from its source, columns
// and filters.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Asi.Business.Common;
using Asi.Data;

namespace Asi.QueryBuilder
{
    public class QueryColumn
    {
        public string Property { get; set; }
        public string Alias { get; set; }
        public bool Subtotal { get; set; }
        public string Link { get; set; }
    }

    public class QueryFilter
    {
        public string Property { get; set; }
        public string Value { get; set; }
    }

    public class QueryFilterSet
    {
        public List<QueryFilter> Filters { get; } = new List<QueryFilter>();
    }

    public class SqlCommandInformation
    {
        public string SqlText { get; set; }
        public DataParameter[] DataParameters { get; set; }
    }

    public class QueryManager
    {
        private readonly Document _document;
        internal QueryManager(Document document) { _document = document; }
        public void PublishAsGroup() => _document.PublishedAsGroup = true;
    }

    public class Query
    {
        public string Source { get; private set; }
        public List<QueryColumn> Columns { get; } = new List<QueryColumn>();
        public List<QueryFilterSet> FilterSets { get; } = new List<QueryFilterSet>();
        public QueryManager QueryManager { get; private set; }

        public static Query NewQuery(Document document)
        {
            var root = XElement.Parse(document.Data);
            var query = new Query { Source = (string)root.Attribute("Source"), QueryManager = new QueryManager(document) };
            foreach (var column in root.Elements("Column"))
                query.Columns.Add(new QueryColumn
                {
                    Property = (string)column.Attribute("Property"),
                    Alias = (string)column.Attribute("Alias") ?? (string)column.Attribute("Property"),
                    Subtotal = (bool?)column.Attribute("Subtotal") ?? false,
                    Link = (string)column.Attribute("Link")
                });
            var filterSet = new QueryFilterSet();
            filterSet.Filters.AddRange(root.Elements("Filter").Select(f => new QueryFilter { Property = (string)f.Attribute("Property"), Value = (string)f.Attribute("Value") ?? string.Empty }));
            query.FilterSets.Add(filterSet);
            return query;
        }

        /// <summary>The SELECT of the columns from the source; a WHERE clause of the conditions, only when there are some.</summary>
        private string Select(IEnumerable<string> conditions) =>
            "SELECT " + string.Join(", ", Columns.Select(c => "[" + c.Property + "] AS [" + c.Alias + "]")) + " FROM [" + Source + "]" +
            (conditions.Any() ? " WHERE " + string.Join(" AND ", conditions) : string.Empty);

        /// <summary>The SQL with the filter values written in as literals.</summary>
        public string SqlCommandText() =>
            Select(FilterSets.SelectMany(s => s.Filters).Select(f => "[" + f.Property + "] = '" + f.Value.Replace("'", "''") + "'").ToList());

        /// <summary>The SQL with the filter values as parameters.</summary>
        public SqlCommandInformation GetSqlCommandInformation()
        {
            var filters = FilterSets.SelectMany(s => s.Filters).ToList();
            return new SqlCommandInformation
            {
                SqlText = Select(filters.Select((f, i) => "[" + f.Property + "] = @p" + i).ToList()),
                DataParameters = filters.Select((f, i) => new DataParameter { ParameterName = "@p" + i, Value = f.Value }).ToArray()
            };
        }
    }
}
