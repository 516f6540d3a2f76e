using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Asi.Business.Common;
using Drarator.Iqa.Wrapper;
using Xunit;

namespace Drarator.Tests
{
    public class IqaWrapperTests
    {
        private static string AppPathWithAsiDll()
        {
            var appPath = Path.Combine(Path.GetTempPath(), "iqa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(appPath, "bin"));
            File.Copy(typeof(Document).Assembly.Location, Path.Combine(appPath, "bin", "Asi.dll"));
            return appPath;
        }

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

            var result = Subs.GetSqlCommandText(query, new NameValueCollection { { "name", "Smith" } }, AppPathWithAsiDll(),
                                                new Dictionary<string, string> { { "city", "Leeds" } });

            Assert.False(result.Error, result.ErrorMessage);
            Assert.Contains("FROM [vCsContact]", result.Sql);
            Assert.Contains("[LastName] = 'Smith'", result.Sql);
            Assert.Contains("[City] = 'Leeds'", result.Sql);
            Assert.DoesNotContain("1=2", result.Sql);
            Assert.Equal(new[] { "Name" }, result.GroupColumns);
            Assert.Equal("/Contact", result.LinkColumns["Name"]);
        }

        [Fact]
        public void SqlInjectionInAFilterValueIsReportedAndNotUsed()
        {
            var query = SaveQuery("<Filter Property=\"LastName\" Value=\"@URL:name\" />");

            var result = Subs.GetSqlCommandText(query, new NameValueCollection { { "name", "UPDATE t SET x=1" } }, AppPathWithAsiDll(),
                                                new Dictionary<string, string>());

            Assert.True(result.Error);
            Assert.Equal("Sql Injection phrase - UPDATE Statement", result.ErrorMessage);
            Assert.DoesNotContain("UPDATE", result.Sql);
        }

        [Fact]
        public void AnUnknownQueryIsReportedAsAnError()
        {
            var result = Subs.GetSqlCommandText("$/Tests/Missing", new NameValueCollection(), AppPathWithAsiDll());

            Assert.True(result.Error);
            Assert.StartsWith("Iqa Query Wrapper $/Tests/Missing:", result.ErrorMessage);
        }
    }
}
