/*
 * Exposes script-callable web methods that load a stored query document by path, rewrite its
 * filter values from placeholders such as @URL:, @me, @SelectedID, @IQA: and @bcb, and then either
 * return the resulting SQL text or run it on the iboAdmin connection. Each web method first checks
 * a shared secret. It then turns the request's key/value arrays into a collection and a dictionary
 * and passes them to Subs.GetSqlCommandText. That call returns an IqaQueryDefinition holding the
 * SQL, its parameters, the subtotal and link columns, or an error flag. Callers check that flag
 * before using the SQL, and most failures come back in ErrorMessage fields rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using Asi.Business.Common;
using Asi.Data;
using Asi.iBO;
using Asi.iBO.ContactManagement;
using Asi.QueryBuilder;
using Asi.Security.Utility;
using Drarator.FlexibleFormz.Global;
using WebToolzServiceSecurity = Drarator.FlexibleFormz.WebToolzServices.WebToolzServiceSecurity;
using Drarator.Library;

namespace Drarator.FlexibleFormz.WebServices
{
    /// <summary>
    /// ScriptService lets client script call these methods. GetDocumentKey is the only web method
    /// with no try block, so exceptions from its document lookup propagate to the caller.
    /// </summary>
    [WebService(Namespace = "http://webtoolz.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Services : WebService
    {
        /// <summary>
        /// Carries the output of Subs.GetSqlCommandText. When Error is true, ErrorMessage explains
        /// why. When the document is not of type IQD, an empty instance is returned with Error
        /// false and Sql, both lists and SqlParameters all null.
        /// </summary>
        private class IqaQueryDefinition
        {
            public string Sql { get; set; }
            /// <summary>
            /// Aliases of columns marked Subtotal, in column order. AddValuePairs uses this list
            /// only when it holds exactly one entry.
            /// </summary>
            public List<string> GroupColumns { get; set; }
            /// <summary>
            /// Maps a column alias to that column's Link template. Dictionary.Add throws on a
            /// duplicate alias, and the surrounding catch turns that into an error result.
            /// </summary>
            public Dictionary<string, string> LinkColumns { get; set; }
            /// <summary>
            /// Parameters the query object produced for its SQL text. AddSqlParameters copies them
            /// onto each SqlCommand.
            /// </summary>
            public DataParameter[] SqlParameters { get; set; }
            public string ErrorMessage { get; set; }
            public bool Error { get; set; }
        }
        private static class Subs
        {
            /// <summary>
            /// Loads the query document and rewrites each filter value in place, based on the
            /// placeholder it starts with. It then asks the query object for its SQL and
            /// parameters. The steps run in a fixed order: URL value, logged-in user, selected
            /// user, selected ID, control value, then text. A value written by an early step is
            /// tested again by the later ones. An injection hit sets Error but does not stop the
            /// loop, so a later hit overwrites ErrorMessage and the SQL is still built.
            /// </summary>
            public static IqaQueryDefinition GetSqlCommandText(string iqaQuery, System.Collections.Specialized.NameValueCollection queryString, Dictionary<string, string> valueList,
                                                               string loggedInUserId, string oboUserId, string text)
            {
                // Starts with an empty parameter array so that a caught exception still yields
                // non-null SqlParameters.
                var iqaReturn = new IqaQueryDefinition { SqlParameters = Array.Empty<DataParameter>() };
                try
                {
                    // OBO mode is decided once per call. It needs a non-blank oboUserId and a
                    // logged-in user who passes OboAllowed, which opens its own database
                    // connection.
                    var obo = !string.IsNullOrWhiteSpace(oboUserId) && OboAllowed(loggedInUserId);
                    // Switches to the manager web login before the document is looked up by path.
                    CContactUser.LoginByWebLogin("manager");
                    var doc = Asi.Business.Common.DocumentController.Document(iqaQuery);
                    // Any document type other than IQD yields an empty definition with Error
                    // false. ValuePairsFromIqaQuery turns that null Sql into a single blank pair.
                    if (!doc.DocumentTypeCode.Equals("IQD")) return new IqaQueryDefinition();
                    // Prefixes are matched case-insensitively. The variants with a leading double
                    // quote cover filter values stored with an opening quote.
                    const string _codeFromQueryString = "@URL:";
                    const string _byMemberKey = "@me";
                    const string _byMemberKeyForui = "\"@me";
                    const string _byLoggedInUser = "@LoggedInUser";
                    const string _byLoggedInUserForui = "\"@LoggedInUser";
                    const string _bySelectedUserForObo = "\"@SelectedUser";
                    const string _bySelectedUserObo = "@SelectedUser";
                    const string _byUserKeyOrMemberKeyForOboMember = "\"@SubjectContact";
                    const string _byUserKeyOrMemberKeyOboMember = "@SubjectContact";
                    const string _byMemberKeyForObo = "\"@SelectedID";
                    const string _byMemberKeyObo = "@SelectedID";
                    const string _byValue = "@IQA:";
                    const string _byText = "@bcb";
                    // The filters of every filter set are visited and rewritten on this query
                    // object before its SQL is generated.
                    var iqa = Query.NewQuery(doc);
                    foreach (QueryFilterSet filterSet in iqa.FilterSets)
                        foreach (QueryFilter queryFilter in filterSet.Filters)
                        {
                            var value = string.Empty;
                            // startIndex records which @URL: form matched: 6 skips the quote plus
                            // the prefix, and 5 skips the bare prefix.
                            var startIndex = -1;
                            if (queryFilter.Value.StartsWith("\"" + _codeFromQueryString,
                                                        StringComparison.OrdinalIgnoreCase))
                                startIndex = 6;
                            else if (queryFilter.Value.StartsWith(_codeFromQueryString,
                                                              StringComparison.OrdinalIgnoreCase))
                                startIndex = 5;
                            // The length checks require at least one name character. The quoted
                            // form drops one trailing character. Example: "@URL:id" with quotes
                            // has length 9, and Substring(6, 2) gives id. Bare @URL:id has length
                            // 7, and Substring(5, 2) gives id.
                            if (startIndex != -1 && ((startIndex == 6 && queryFilter.Value.Length > 7) ||
                                                     (startIndex == 5 && queryFilter.Value.Length > 5)))
                            {
                                // Looks the name up in the caller's query string. A missing key
                                // leaves value null and the filter untouched. A key sent twice
                                // comes back as a comma-joined string.
                                value = queryString?.Get(queryFilter.Value.Substring(startIndex,
                                                                                     startIndex == 6
                                                                                         ? queryFilter.Value.Length - 7
                                                                                         : queryFilter.Value.Length - 5));
                                if (!string.IsNullOrEmpty(value))
                                {
                                    // Only a non-empty value is screened. On a hit, the filter
                                    // keeps its @URL: text and the error is recorded.
                                    var containsText = CheckForSqlInjection(value);
                                    if (!string.IsNullOrEmpty(containsText))
                                    {
                                        iqaReturn.Error = true;
                                        iqaReturn.ErrorMessage = "Sql Injection phrase - " + containsText;
                                    }
                                    else
                                        queryFilter.Value = value ?? string.Empty;
                                }
                            }
                            // The @me and @LoggedInUser forms resolve to the logged-in user's
                            // contact key. This happens only when an ID was supplied; otherwise
                            // the placeholder stays as written.
                            if ((queryFilter.Value.StartsWith(_byMemberKeyForui, StringComparison.OrdinalIgnoreCase) ||
                              queryFilter.Value.StartsWith(_byMemberKey, StringComparison.OrdinalIgnoreCase) ||
                              queryFilter.Value.StartsWith(_byLoggedInUserForui,
                                                       StringComparison.OrdinalIgnoreCase) ||
                              queryFilter.Value.StartsWith(_byLoggedInUser, StringComparison.OrdinalIgnoreCase)) &&
                                !string.IsNullOrWhiteSpace(loggedInUserId))
                            {
                                queryFilter.Value = SecurityHelper.GetContactKeyForSelectedImisId(loggedInUserId).ToString();
                                // An empty key is replaced with the fixed RandomString constant
                                // rather than left blank.
                                if (string.IsNullOrEmpty(queryFilter.Value)) queryFilter.Value = RandomString;
                            }
                            // The @SelectedUser and @SubjectContact forms need a non-blank
                            // oboUserId. With OBO allowed, the order is the query-string
                            // contactkey, then the contact key for the query-string id, then the
                            // key for oboUserId. Without OBO, the logged-in user's key is used.
                            if ((queryFilter.Value.StartsWith(_bySelectedUserForObo, StringComparison.OrdinalIgnoreCase)
                            ||
                                 queryFilter.Value.StartsWith(_bySelectedUserObo, StringComparison.OrdinalIgnoreCase)
                            ||
                                 queryFilter.Value.StartsWith(_byUserKeyOrMemberKeyForOboMember,
                                                          StringComparison.OrdinalIgnoreCase)
                            ||
                                 queryFilter.Value.StartsWith(_byUserKeyOrMemberKeyOboMember,
                                                          StringComparison.OrdinalIgnoreCase)) &&
                                !string.IsNullOrWhiteSpace(oboUserId))
                            {
                                if (obo)
                                {
                                    var contactKey = queryString?.Get("contactkey");
                                    var id = queryString?.Get("id");
                                    if (string.IsNullOrEmpty(contactKey) && string.IsNullOrEmpty(id))
                                        queryFilter.Value =
                                            SecurityHelper.GetContactKeyForSelectedImisId(oboUserId).ToString();
                                    else if (!string.IsNullOrEmpty(contactKey))
                                        queryFilter.Value = contactKey;
                                    else
                                        queryFilter.Value = SecurityHelper.GetContactKeyForSelectedImisId(id).ToString();
                                    // Only the OBO branch substitutes RandomString for an empty
                                    // key.
                                    if (string.IsNullOrEmpty(queryFilter.Value)) queryFilter.Value = RandomString;
                                }
                                else
                                {
                                    queryFilter.Value = SecurityHelper.GetContactKeyForSelectedImisId(loggedInUserId).ToString();
                                }
                            }
                            // @SelectedID takes a raw ID rather than a contact key. It uses the
                            // query-string id, or oboUserId when OBO is allowed, and
                            // loggedInUserId otherwise. An empty result becomes RandomString.
                            if ((queryFilter.Value.StartsWith(_byMemberKeyForObo, StringComparison.OrdinalIgnoreCase) ||
                             queryFilter.Value.StartsWith(_byMemberKeyObo, StringComparison.OrdinalIgnoreCase)) &&
                                !string.IsNullOrWhiteSpace(oboUserId))
                            {
                                if (obo)
                                {
                                    var id = queryString?.Get("id");
                                    queryFilter.Value = string.IsNullOrEmpty(id) ? oboUserId : id;
                                }
                                else
                                    queryFilter.Value = loggedInUserId;
                                if (string.IsNullOrEmpty(queryFilter.Value)) queryFilter.Value = RandomString;
                            }
                            // Reset so the @IQA: step uses the same 6/5 offset scheme as @URL:,
                            // for example "@IQA:Name" in quotes giving Name.
                            startIndex = -1;
                            if (queryFilter.Value.StartsWith("\"" + _byValue,
                                                        StringComparison.OrdinalIgnoreCase))
                                startIndex = 6;
                            else if (queryFilter.Value.StartsWith(_byValue, StringComparison.OrdinalIgnoreCase))
                                startIndex = 5;
                            if (startIndex != -1 && ((startIndex == 6 && queryFilter.Value.Length > 7) ||
                                                     (startIndex == 5 && queryFilter.Value.Length > 5)))
                            {
                                // The control name is matched case-sensitively against the
                                // valueList keys. On a miss, FirstOrDefault returns a default pair
                                // whose Value is null.
                                var controlValue = valueList.FirstOrDefault(pair => pair.Key.Equals(queryFilter.Value.Substring(startIndex,
                                                                                                                startIndex ==
                                                                                                                6
                                                                                                                    ? queryFilter.Value.Length -
                                                                                                                      7
                                                                                                                    : queryFilter.Value.Length -
                                                                                                                      5))).Value;
                                // A missing or empty control value becomes the literal zendummy,
                                // which is then screened and written. So this placeholder is
                                // replaced unless screening rejects the value.
                                value = string.IsNullOrEmpty(controlValue) ? "zendummy" : controlValue;
                                var containsText = CheckForSqlInjection(value);
                                if (!string.IsNullOrEmpty(containsText))
                                {
                                    iqaReturn.Error = true;
                                    iqaReturn.ErrorMessage = "Sql Injection phrase - " + containsText;
                                }
                                else
                                    queryFilter.Value = value;
                            }
                            // @bcb takes the caller's text argument. The callers in this class
                            // pass an empty string rather than null.
                            if (queryFilter.Value.StartsWith("\"" + _byText, StringComparison.OrdinalIgnoreCase) ||
                            queryFilter.Value.StartsWith(_byText, StringComparison.OrdinalIgnoreCase))
                            {
                                var containsText = CheckForSqlInjection(text ?? string.Empty);
                                if (!string.IsNullOrEmpty(containsText))
                                {
                                    iqaReturn.Error = true;
                                    iqaReturn.ErrorMessage = "Sql Injection phrase - " + containsText;
                                }
                                else
                                    queryFilter.Value = text;
                            }
                        }
                    // GetSqlCommandInformation is found by reflection as the overload with no
                    // parameters and invoked on the query. Its SqlText and DataParameters
                    // properties are read the same way. A missing method or property surfaces as
                    // an exception that the catch below records.
                    var info = iqa.GetType().GetMethods().FirstOrDefault(method => method.Name == "GetSqlCommandInformation" && !method.GetParameters().Any())?.Invoke(iqa, null);
                    iqaReturn.Sql = info.GetType().GetProperty("SqlText").GetValue(info, null).ToString();
                    iqaReturn.SqlParameters = (DataParameter[])info.GetType().GetProperty("DataParameters").GetValue(info, null);
                    iqaReturn.Sql = iqaReturn.Sql.Replace("1=1", "1=2");
                    iqaReturn.GroupColumns = new List<string>();
                    iqaReturn.LinkColumns = new Dictionary<string, string>();
                    // Columns are scanned in order to collect subtotal aliases and link templates
                    // keyed by alias.
                    foreach (QueryColumn queryColumn in iqa.Columns)
                    {
                        if (queryColumn.Subtotal)
                        {
                            iqaReturn.GroupColumns.Add(queryColumn.Alias);
                        }

                        if (!string.IsNullOrEmpty(queryColumn.Link)) iqaReturn.LinkColumns.Add(queryColumn.Alias, queryColumn.Link);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including the document lookup and the reflection calls, is
                    // returned as data with the query path, message and stack trace rather than
                    // rethrown.
                    iqaReturn.Error = true;
                    iqaReturn.ErrorMessage = "Iqa Query Wrapper " + iqaQuery + ": " + ex.Message + " StackTrace: " +
                                             ex.StackTrace;
                }
                return iqaReturn;
            }

            /// <summary>
            /// Returns true when the ID is the ContactMaster of a user holding one of the two
            /// listed roles, or has a Name_Security row. An empty ID is swapped for RandomString.
            /// Each call opens its own connection, and the using declarations dispose it on return.
            /// </summary>
            private static bool OboAllowed(string id)
            {
                if (string.IsNullOrEmpty(id)) id = RandomString;
                using var conn = new SqlConnection(iboAdmin.ConnectionString);
                using var cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = @"
                        SELECT CASE WHEN EXISTS (
                            SELECT 1
                            FROM UserRole ur
                            INNER JOIN UserMain um ON ur.UserKey = um.UserKey
                            WHERE RoleKey IN (
                                '3DB6074D-7BC4-4D89-93A1-A2B83D972F4C',
                                '8E5C7C1D-170B-4294-B646-2E60D2091DF8')
                                AND ContactMaster = @ID
                        ) OR EXISTS (
                            SELECT 1
                            FROM Name_Security ns
                            WHERE ID = @ID
                        ) THEN 1 ELSE 0 END";
                cmd.Parameters.AddWithValue("@ID", id);
                conn.Open();
                // The CASE expression yields exactly one row holding 0 or 1, so ExecuteScalar has
                // a value to convert.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }

            /// <summary>
            /// Returns a label for the first keyword pair found anywhere in the input, checked in
            /// the order UPDATE, INSERT, SELECT, DROP. It returns an empty string when none match.
            /// Matching is case-insensitive substring search, so the words need not be adjacent:
            /// 'select the best from list' returns SELECT Statement. The input must not be null.
            /// </summary>
            private static string CheckForSqlInjection(string userInput)
            {
                if ((userInput.IndexOf("UPDATE %20", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("UPDATE ", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (userInput.IndexOf("SET", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "UPDATE Statement";
                if ((userInput.IndexOf("INSERT%20", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("INSERT ", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (userInput.IndexOf("INTO", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "INTO Statement";
                if ((userInput.IndexOf("SELECT%20", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (userInput.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "SELECT Statement";
                if ((userInput.IndexOf("DROP%20", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("DROP ", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (userInput.IndexOf("TABLE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("VIEW", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("DATABASE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("FUNCTION", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     userInput.IndexOf("PROCEDURE", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "DROP Statement";

                return string.Empty;
            }

        }

        /// <summary>
        /// Fixed fallback value used wherever a looked-up ID or key would otherwise be empty.
        /// </summary>
        private const string RandomString = "iN#4QZK6P}-NxB+'Rx&8L`9<(By{_{wb";

        /// <summary>
        /// After the secret check, returns the stored key of the document at the given path as a
        /// string. An invalid secret returns a message string in place of the key.
        /// </summary>
        [WebMethod]
        public string GetDocumentKey(string IqaQuery, string Secret)
        {
            if (!WebToolzServiceSecurity.IsValidSharedSecret(Secret))
                return "Secrets do not match";
            CContactUser.LoginByWebLogin("manager");
            var doc = DocumentController.Document(IqaQuery);
            return doc.DocumentKey.ToString();
        }

        /// <summary>
        /// GetSqlStatement sets only Sql or ErrorMessage. LoggedInUserId and OboUserId are never
        /// filled anywhere in this class.
        /// </summary>
        public struct SqlStatementResult
        {
            public string Sql;
            public string LoggedInUserId;
            public string OboUserId;
            public string ErrorMessage;
        }

        /// <summary>
        /// Builds the query SQL without running it. Parameters are attached to an unconnected
        /// SqlCommand, and the CommandAsSql extension produces the returned string. ToDictionary
        /// runs outside any try block here, so a duplicate control key throws to the caller.
        /// </summary>
        [WebMethod]
        public SqlStatementResult GetSqlStatement(string IqaQuery, ZenKeyValuePair[] QueryString,
                                                  ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId)
        {
            if (!WebToolzServiceSecurity.IsValidSharedSecret(Secret))
                return new SqlStatementResult { ErrorMessage = "Secrets do not match;" };
            var iqaDefinition = Subs.GetSqlCommandText(IqaQuery, ToNameValueCollection(QueryString), ToDictionary(ControlsValueDictionary), LoggedInUserId, OboUserId, "");
            if (iqaDefinition.Error)
                return new SqlStatementResult { ErrorMessage = iqaDefinition.ErrorMessage };

            using (var sqlCommand = new SqlCommand(iqaDefinition.Sql))
            {
                sqlCommand.CommandType = CommandType.Text;
                AddSqlParameters(sqlCommand, iqaDefinition.SqlParameters);
                return new SqlStatementResult { Sql = sqlCommand.CommandAsSql() };
            }
        }

        /// <summary>
        /// Runs the query and returns each row as a key/value pair built by AddValuePairs.
        /// CountryRef switches the expected columns from value/text to CountryCode/CountryName. A
        /// definition with no SQL yields one blank pair rather than an empty array.
        /// </summary>
        [WebMethod]
        public IqaResultValuePair ValuePairsFromIqaQuery(string IqaQuery, ZenKeyValuePair[] QueryString, ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId, bool CountryRef)
        {
            if (!WebToolzServiceSecurity.IsValidSharedSecret(Secret))
                return new IqaResultValuePair { ErrorMessage = "Secrets do not match;" };
            var valuePairs = new List<ZenKeyValuePair>();
            var strSql = string.Empty;
            try
            {
                IqaQueryDefinition iqaDefinition = Subs.GetSqlCommandText(IqaQuery, ToNameValueCollection(QueryString), ToDictionary(ControlsValueDictionary), LoggedInUserId, OboUserId, "");

                if (iqaDefinition.Error)
                {
                    // strSql is still empty at this point, so the SQL command part of this message
                    // is blank.
                    return new IqaResultValuePair { ErrorMessage = "Data from Iqa Query " + IqaQuery + "<br>Message: " + iqaDefinition.ErrorMessage + "<br>SQL command: " + strSql };
                }

                strSql = iqaDefinition.Sql;
                if (string.IsNullOrEmpty(strSql))
                {
                    return new IqaResultValuePair { ValuePairs = new[] { new ZenKeyValuePair() { Key = "", Value = "" } } };
                }
                using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    using (var cmd = new SqlCommand(strSql, conn))
                    {
                        cmd.CommandType = CommandType.Text;
                        AddSqlParameters(cmd, iqaDefinition.SqlParameters);
                        conn.Open();
                        using (var reader = cmd.ExecuteReader())
                        {
                            AddValuePairs(reader, iqaDefinition, CountryRef, valuePairs);
                        }
                    }
                }
                return new IqaResultValuePair { ValuePairs = valuePairs.ToArray() };
            }
            catch (Exception ex)
            {
                // Connection errors, reader errors and missing column names end up here, with
                // whatever SQL had been reached.
                return new IqaResultValuePair { ErrorMessage = "Data from Iqa Query " + IqaQuery + "<br>Message: " + ex.Message + "<br>SQL command: " + strSql };
            }
        }

        /// <summary>
        /// Appends one pair per row to valuePairs. Column ordinals are resolved once before the
        /// loop, so a missing column throws before any row is added.
        /// </summary>
        private static void AddValuePairs(SqlDataReader reader, IqaQueryDefinition iqaDefinition, bool countryRef, List<ZenKeyValuePair> valuePairs)
        {
            if (countryRef)
            {
                var countryCodeNo = reader.GetOrdinal("CountryCode");
                var countryNameNo = reader.GetOrdinal("CountryName");
                while (reader.Read())
                {
                    valuePairs.Add(new ZenKeyValuePair() { Key = reader.GetValue(countryCodeNo).ToString(), Value = reader.GetValue(countryNameNo).ToString() });
                }
            }
            else
            {
                var nValueNo = reader.GetOrdinal("value");
                var nTextNo = reader.GetOrdinal("text");
                //ensure this is only done where only a single group column exists
                var nGroupNo = iqaDefinition.GroupColumns.Count == 1 ? reader.GetOrdinal(iqaDefinition.GroupColumns[0]) : -1;
                // A Link template on the text column turns each text value into an HTML anchor
                // that opens a dialog.
                var hasTextLink = iqaDefinition.LinkColumns.TryGetValue("text", out var textLink);
                var strColumnName = string.Empty;
                var nColumnNo = -1;
                if (hasTextLink)
                {
                    // Replaces ~ with the current request's scheme, host and port, so this path
                    // needs an HTTP context.
                    textLink = textLink.Replace("~", System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority));
                    // Only the first [Column] token is located. Example: ~/Page.aspx?ID=[ID] gives
                    // column ID, whose ordinal is resolved here.
                    var nStart = textLink.IndexOf("[", StringComparison.Ordinal);
                    var nEnd = nStart < 0 ? -1 : textLink.IndexOf("]", nStart + 1, StringComparison.Ordinal);
                    if (nStart >= 0 && nEnd > nStart)
                    {
                        strColumnName = textLink.Substring(nStart + 1, nEnd - nStart - 1);
                        nColumnNo = reader.GetOrdinal(strColumnName);
                    }
                }
                while (reader.Read())
                {
                    var text = reader.GetValue(nTextNo).ToString();
                    var strReturnText = text;
                    if (hasTextLink)
                    {
                        // For each row, the column value is JavaScript-string-encoded, each %
                        // becomes %25, and the result is HTML-encoded. That result replaces every
                        // copy of the token. With no token, the template is used unchanged.
                        var linkTarget = nColumnNo < 0 ? textLink : textLink.Replace("[" + strColumnName + "]", System.Net.WebUtility.HtmlEncode(System.Web.HttpUtility.JavaScriptStringEncode(reader.GetValue(nColumnNo).ToString()).Replace("%", "%25")));
                        // The anchor's title and body are the HTML-encoded text. The href calls
                        // ShowDialog_NoReturnValue with 90%25 width and height.
                        strReturnText = "<a title='" + System.Net.WebUtility.HtmlEncode(text) +
                                        "' href=\"javascript:ShowDialog_NoReturnValue('" + linkTarget + "', null, '90%25', '90%25', '', null, 'E', null, false, false, null, null);\">" +
                                        System.Net.WebUtility.HtmlEncode(text) + "</a>";
                    }
                    // With exactly one subtotal column, its value is appended after ||. For
                    // example, text Smith with group East gives Smith||East.
                    if (nGroupNo >= 0) strReturnText += "||" + reader.GetValue(nGroupNo).ToString();
                    valuePairs.Add(new ZenKeyValuePair() { Key = reader.GetValue(nValueNo).ToString(), Value = strReturnText });
                }
            }
        }

        /// <summary>
        /// Returns one cell from the first row of a query named as Name;Column. It calls
        /// DataTableFromIqaQuery with the configured shared secret and no query string or control
        /// values. An error, empty table, missing column or DB null gives an empty string. With
        /// decrypt, the cell is passed through CCrypto.Decrypt. It is not a WebMethod, so it is
        /// reachable only from code.
        /// </summary>
        public string ValueFromIqaQuery(string valuePair, string secret, bool decrypt = false, bool cache = true)
        {
            var crypto = new CCrypto();
            // valuePair is in the format "[IqdName];[ColumnName]"
            var queryAndColumn = valuePair.Split(new[] { ';' }, 2);
            // The split keeps everything after the first semicolon as the column name, so Q;A;B
            // asks for column A;B. Input with no semicolon returns empty.
            if (queryAndColumn.Length < 2)
                return string.Empty;

            var queryResult = DataTableFromIqaQuery(queryAndColumn[0], null, null, WebToolzServiceSecurity.GetRequiredSharedSecret(), "", "", "");
            if (!string.IsNullOrEmpty(queryResult.ErrorMessage) || queryResult.Data == null)
                return string.Empty;

            // The table is disposed once the cell has been read.
            using (var table = queryResult.Data)
            {
                if (table.Rows.Count == 0 || !table.Columns.Contains(queryAndColumn[1]))
                    return string.Empty;
                var value = table.Rows[0][queryAndColumn[1]];
                if (value == null || value == DBNull.Value)
                    return string.Empty;
                var strValueFromQuery = value.ToString();
                if (decrypt)
                    strValueFromQuery = crypto.Decrypt(strValueFromQuery);

                return strValueFromQuery;
            }
        }

        /// <summary>
        /// DataTableFromIqaQuery fills only Data and ErrorMessage, so LinkColumns and GroupColumns
        /// stay null.
        /// </summary>
        public struct IqaResultDataTable
        {
            public System.Data.DataTable Data;
            public string ErrorMessage;
            public ZenKeyValuePair[] LinkColumns;
            public string[] GroupColumns;
        }

        /// <summary>
        /// ErrorMessage is set only on failure, and ValuePairs is null in that case.
        /// </summary>
        public struct IqaResultValuePair
        {
            public ZenKeyValuePair[] ValuePairs;
            public string ErrorMessage;
        }

        [WebMethod]
        public IqaResultDataTable DataTableFromIqaQuery(string iqaQuery, ZenKeyValuePair[] QueryString,
                                                        ZenKeyValuePair[] ControlsValueDictionary, string secret, string LoggedInUserId, string OboUserId, string text)
        {
            if (!WebToolzServiceSecurity.IsValidSharedSecret(secret))
                return new IqaResultDataTable() { Data = null, ErrorMessage = "Secret invalid." };
            var strSql = string.Empty;
            DataTable dt = null;
            try
            {
                IqaQueryDefinition iqaDefinition = Subs.GetSqlCommandText(iqaQuery, ToNameValueCollection(QueryString), ToDictionary(ControlsValueDictionary), LoggedInUserId, OboUserId, text ?? string.Empty);

                if (iqaDefinition.Error) return new IqaResultDataTable { Data = null, ErrorMessage = iqaDefinition.ErrorMessage };

                strSql = iqaDefinition.Sql;

                dt = new DataTable("IqaResult");
                using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    using (var cmd = new SqlCommand(strSql, conn))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            // Parameters are added after the adapter is created. The adapter wraps
                            // this same command, so Fill sees them.
                            AddSqlParameters(cmd, iqaDefinition.SqlParameters);
                            conn.Open();
                            da.Fill(dt);
                        }
                    }
                }

                return new IqaResultDataTable() { Data = dt, ErrorMessage = "" };
            }
            catch (Exception ex)
            {
                dt?.Dispose();
                return new IqaResultDataTable { Data = null, ErrorMessage = "<br>DataTable from Iqa Query " + iqaQuery + "<br>Message: " + ex.Message + "<br>SQL command: " + strSql + "<br>StackTrace: " + ex.StackTrace };
            }
        }

        /// <summary>
        /// A null array adds nothing. Each DataParameter's name and value go in through
        /// AddWithValue, which infers the SQL type from the value.
        /// </summary>
        private static void AddSqlParameters(SqlCommand sqlCommand, DataParameter[] sqlParameters)
        {
            if (sqlParameters == null) return;
            foreach (var param in sqlParameters) sqlCommand.Parameters.AddWithValue(param.ParameterName, param.Value);
        }

        /// <summary>
        /// Null input gives an empty collection. Repeated keys accumulate, so a later Get returns
        /// their values comma-joined.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection ToNameValueCollection(
            IEnumerable<ZenKeyValuePair> values)
        {
            var returnVal = new System.Collections.Specialized.NameValueCollection();
            if (values == null) return returnVal;
            foreach (var pair in values)
                returnVal.Add(pair.Key, pair.Value);
            return returnVal;
        }

        /// <summary>
        /// Null input gives an empty dictionary. A duplicate or null key makes Add throw, and only
        /// the try blocks in ValuePairsFromIqaQuery and DataTableFromIqaQuery catch that.
        /// </summary>
        private static Dictionary<string, string> ToDictionary(IEnumerable<ZenKeyValuePair> values)
        {
            var returnVal = new Dictionary<string, string>();
            if (values == null) return returnVal;
            foreach (var pair in values)
                returnVal.Add(pair.Key, pair.Value);
            return returnVal;
        }

        /// <summary>
        /// Serializable key/value pair used both for request inputs and for result rows.
        /// </summary>
        public struct ZenKeyValuePair
        {
            public string Key;
            public string Value;
        }
    }
}
