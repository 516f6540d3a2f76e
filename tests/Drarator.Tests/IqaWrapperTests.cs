/*
 * Checks that Subs.GetSqlCommandText turns a saved query document into SQL text with bound
 * parameters, group columns and link columns, and how it reports bad input. Each test saves a
 * query under a fresh path through SaveQuery. It then calls the wrapper with query-string values,
 * a scratch application folder from AppPathWithAsiDll and, in some calls, a dictionary of selected
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Asi.Business.Common;
using Drarator.Iqa.Wrapper;
using Xunit;

namespace Drarator.Tests
{
    public class IqaWrapperTests
    {
        /// <summary>
        /// Creates a uniquely named folder under the temp path with a bin subfolder. It copies the
        /// assembly that defines Document into that subfolder as Asi.dll, so the wrapper can load
        /// it from the application path it is given.
        /// </summary>
        private static string AppPathWithAsiDll()
        {
            var appPath = Path.Combine(Path.GetTempPath(), "iqa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(appPath, "bin"));
            File.Copy(typeof(Document).Assembly.Location, Path.Combine(appPath, "bin", "Asi.dll"));
            return appPath;
        }

        /// <summary>
        /// The GUID suffix keeps each test's document apart. The filters are spliced between the
        /// single FullName column and the closing Query tag, and the returned path is what the
        /// wrapper is asked to run.
        /// </summary>
        private static string SaveQuery(string filters)
        {
            var path = "$/Tests/Contacts" + Guid.NewGuid().ToString("N");
            DocumentController.Save(new Document
            {
                Path = path,
                DocumentTypeCode = "IQD",
                Data = "<Query Source=\"vCsContact\"><Column Property=\"FullName\" Alias=\"Name\" Subtotal=\"true\" Link=\"/Contact\" />" + filters + "</Query>"
            });
            return path;
        }

        [Fact]
        public void FiltersTakeValuesFromQueryStringAndSelectedValues()
        {
            var query = SaveQuery("<Filter Property=\"LastName\" Value=\"@URL:name\" /><Filter Property=\"City\" Value=\"@IQA:city\" />");

            // The @URL:name filter reads the query string and the @IQA:city filter reads the
            // dictionary. Parameters are numbered in filter order, so LastName gets @p0 and City
            // gets @p1.
            var result = Subs.GetSqlCommandText(query, new NameValueCollection { { "name", "Smith" } }, AppPathWithAsiDll(),
                                                new Dictionary<string, string> { { "city", "Leeds" } });

            Assert.False(result.Error, result.ErrorMessage);
            Assert.Contains("FROM [vCsContact]", result.Sql);
            // The host's Asi.dll (2024.1) gives the SQL with the filter values as parameters.
            Assert.Contains("[LastName] = @p0 AND [City] = @p1", result.Sql);
            Assert.Equal(new object[] { "Smith", "Leeds" }, result.SqlParameters.Select(p => p.Value));
            Assert.DoesNotContain("1=2", result.Sql);
            // Subtotal="true" makes the column's alias a group column, and its Link attribute is
            // keyed by that alias.
            Assert.Equal(new[] { "Name" }, result.GroupColumns);
            Assert.Equal("/Contact", result.LinkColumns["Name"]);

            // Without selected values, the placeholder takes the dummy value.
            var withoutValues = Subs.GetSqlCommandText(query, new NameValueCollection { { "name", "Smith" } }, AppPathWithAsiDll());
            Assert.False(withoutValues.Error, withoutValues.ErrorMessage);
            // Index 1 is the @IQA:city parameter, which here has no dictionary to draw a value
            // from.
            Assert.Equal("zenDummy", withoutValues.SqlParameters[1].Value);
        }

        [Fact]
        public void SqlInjectionInAFilterValueIsReportedAndNotUsed()
        {
            var query = SaveQuery("<Filter Property=\"LastName\" Value=\"@URL:name\" />");

            // The query-string value holds an UPDATE phrase. It must both raise the error and be
            // kept out of the returned SQL.
            var result = Subs.GetSqlCommandText(query, new NameValueCollection { { "name", "UPDATE t SET x=1" } }, AppPathWithAsiDll(),
                                                new Dictionary<string, string>());

            Assert.True(result.Error);
            Assert.Equal("Sql Injection phrase - UPDATE Statement", result.ErrorMessage);
            Assert.DoesNotContain("UPDATE", result.Sql);
        }

        [Fact]
        public void AnUnknownQueryIsReportedAsAnError()
        {
            // No document exists at this path, so the message must begin with the wrapper's prefix
            // and the path, followed by a colon.
            var result = Subs.GetSqlCommandText("$/Tests/Missing", new NameValueCollection(), AppPathWithAsiDll());

            Assert.True(result.Error);
            Assert.StartsWith("Iqa Query Wrapper $/Tests/Missing:", result.ErrorMessage);
        }
    }
}
