/*
 * Turns a stored IQA query document into SQL text, parameters and column metadata. It first walks
 * every filter of every filter set, replacing @URL: tokens from the query string, @IQA: tokens
 * from valueList and @bcb filters with text. Each substitute must pass CheckForSQLInjection; a
 * match sets Error and leaves that filter unchanged, yet the loop and SQL generation continue. The
 * generation call depends on the installed Asi.dll file version, and exceptions inside the try
 * land in the same error fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Asi.Business.Common;
using Asi.QueryBuilder;
using System.Diagnostics;
using Asi.Data;
using Drarator.Iqa.Wrapper;
using System.Reflection;

namespace Drarator.Iqa.Wrapper
{
    public static class Subs
    {
        #region GetSQLCommandText

        /// <summary>
        /// Returns SQLCommand Text from the Iqa query passed in
        /// </summary>
        public static IqaQueryDefinition GetSqlCommandText(string iqaQuery, NameValueCollection queryString, string appPath, Dictionary<string, string> valueList = null,string text="")
        {
            // Reads the file version of bin\Asi.dll under appPath; this runs before the try, so a
            // missing file reaches the caller as an exception instead of an ErrorMessage.
            var asiAssemblyVersion = FileVersionInfo.GetVersionInfo(appPath + @"\bin\Asi.dll").FileVersion;

            // SqlParameters starts as an empty array so the pre-20.2.40 path, which never sets it,
            // still returns a non-null array.
            IqaQueryDefinition iqaDefinition = new IqaQueryDefinition() { SqlParameters = new DataParameter[0] };

            try
            {
                Document document = DocumentController.Document(iqaQuery);

                // A document whose type code is not IQD gets a fresh definition: Error is false
                // and Sql, SqlParameters and both column collections are null.
                if (!document.DocumentTypeCode.Equals("IQD"))
                {
                    return new IqaQueryDefinition();
                }

                Query query = Query.NewQuery(document);

                foreach (QueryFilterSet queryFilterSet in query.FilterSets)
                {
                    foreach (QueryFilter queryFilter in queryFilterSet.Filters)
                    {
                        string replacementValue = string.Empty;
                        int index = -1;

                        #region CheckForPersonKeyReplacment

                        if (queryFilter.Value.StartsWith("\"@URL:", StringComparison.OrdinalIgnoreCase))
                        {
                            index = 6;
                        }
                        else if (queryFilter.Value.StartsWith("@URL:", StringComparison.OrdinalIgnoreCase))
                        {
                            index = 5;
                        }
                        if ((index != -1 && index == 6 && queryFilter.Value.Length > 7) || (index == 5 && queryFilter.Value.Length > 5))
                        {
                            // Strips the prefix and, for the quoted form, the last character: a
                            // quoted "@URL:ID" of length 9 gives Substring(6, 2) = ID, and @URL:ID
                            // of length 7 gives Substring(5, 2) = ID; the length tests above
                            // require at least one key character. A key absent from the query
                            // string yields null, so the filter keeps its token.
                            replacementValue = queryString.Get(queryFilter.Value.Substring(index, index == 6 ? queryFilter.Value.Length - 7 : queryFilter.Value.Length - 5));

                            if (!string.IsNullOrEmpty(replacementValue))
                            {
                                string containsSqlInjection = CheckForSQLInjection(replacementValue);

                                if (!string.IsNullOrEmpty(containsSqlInjection))
                                {
                                    // On a match the filter keeps its @URL: token; a later match
                                    // in any filter overwrites ErrorMessage.
                                    iqaDefinition.Error = true;
                                    iqaDefinition.ErrorMessage = string.Format("Sql Injection phrase - {0}", containsSqlInjection);
                                }
                                else
                                {
                                    queryFilter.Value = replacementValue ?? string.Empty;
                                }
                            }
                        }

                        #endregion

                        #region CheckForSelectedValuesReplacment

                        // Resets index because the @URL: step may have set it; this step tests the
                        // filter value as that step left it.
                        index = -1;
                        if (queryFilter.Value.StartsWith("\"@IQA:", StringComparison.OrdinalIgnoreCase))
                        {
                            index = 6;
                        }
                        else if (queryFilter.Value.StartsWith("@IQA:", StringComparison.OrdinalIgnoreCase))
                        {
                            index = 5;
                        }

                        if ((index != -1 && index == 6 && queryFilter.Value.Length > 7) || (index == 5 && queryFilter.Value.Length > 5))
                        {
                            // Same key extraction as above, matched case-sensitively against
                            // valueList keys; a null valueList or an unmatched key gives a null
                            // value.
                            replacementValue = valueList?.FirstOrDefault(v => v.Key.Equals(queryFilter.Value.Substring(index, index == 6 ? queryFilter.Value.Length - 7 : queryFilter.Value.Length - 5))).Value;

                            // Missing or empty values become the literal zenDummy, so every @IQA:
                            // filter is replaced and the injection check never gets null.
                            replacementValue = string.IsNullOrEmpty(replacementValue) ? "zenDummy" : replacementValue;

                            #region Check For Sql Injection

                            string containsSqlInjection = CheckForSQLInjection(replacementValue);

                            if (!string.IsNullOrEmpty(containsSqlInjection))
                            {
                                iqaDefinition.Error = true;
                                iqaDefinition.ErrorMessage = string.Format("Sql Injection phrase - {0}", containsSqlInjection);
                            }
                            else
                            {
                                queryFilter.Value = replacementValue;
                            }

                            #endregion
                        }

                        #endregion

                        #region CheckForBCB

                        // Any value starting with @bcb, quoted or not and in any case, is replaced
                        // whole by text; no key follows the prefix.
                        if (queryFilter.Value.StartsWith("\"@bcb", StringComparison.OrdinalIgnoreCase) || queryFilter.Value.StartsWith("@bcb", StringComparison.OrdinalIgnoreCase))
                        {
                            // A null text is checked as an empty string, which matches no pattern.
                            string containsSqlInjection = CheckForSQLInjection(text ?? string.Empty);

                            if (!string.IsNullOrEmpty(containsSqlInjection))
                            {
                                iqaDefinition.Error = true;
                                iqaDefinition.ErrorMessage = string.Format("Sql Injection phrase - {0}", containsSqlInjection);
                            }
                            else
                            {
                                queryFilter.Value = text;
                            }
                        }

                        #endregion
                    }
                }

                // Versions below 20.2.40 call the parameterless SqlCommandText; later ones call
                // GetSqlCommandInformation and read its SqlText and DataParameters. Both are found
                // by name at runtime, so a missing method ends in the catch.
                if (new Version(asiAssemblyVersion) < new Version(20, 2, 40))
                {
                    iqaDefinition.Sql = query.GetType().GetMethods().Where(method => method.Name == "SqlCommandText" && method.GetParameters().Count() == 0).FirstOrDefault().Invoke(query, null).ToString();
                }
                else
                {
                    object sqlCommand = query.GetType().GetMethods().Where(method => method.Name == "GetSqlCommandInformation" && method.GetParameters().Count() == 0).FirstOrDefault().Invoke(query, null);
                    iqaDefinition.Sql = (sqlCommand.GetType().GetProperty("SqlText").GetValue(sqlCommand, null)).ToString();
                    iqaDefinition.SqlParameters = (DataParameter[])sqlCommand.GetType().GetProperty("DataParameters").GetValue(sqlCommand, null);
                }

                // Every literal 1=1 in the generated text becomes 1=2, a condition that is never
                // true.
                iqaDefinition.Sql = iqaDefinition.Sql.Replace("1=1", "1=2");

                iqaDefinition.GroupColumns = new List<string>();
                iqaDefinition.LinkColumns = new Dictionary<string, string>();

                #region Add GroupBy and linkcolumns

                // Subtotal columns are listed by alias in GroupColumns; columns with a link map
                // alias to link in LinkColumns. Two linked columns with the same alias make Add
                // throw, which the catch reports as an error.
                foreach (QueryColumn queryColumn in query.Columns)
                {
                    if (queryColumn.Subtotal)
                    {
                        iqaDefinition.GroupColumns.Add(queryColumn.Alias);
                    }
                    if(!string.IsNullOrEmpty(queryColumn.Link))
                    iqaDefinition.LinkColumns.Add(queryColumn.Alias,queryColumn.Link);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The message names the query; fields already filled before the failure, such as
                // Sql, are kept.
                iqaDefinition.Error = true;
                iqaDefinition.ErrorMessage = string.Format("Iqa Query Wrapper {0}: {1}", iqaQuery, ex.Message);
            }
            return iqaDefinition;
        }

        /// <summary>
        /// Returns a label for the first statement pattern found, or an empty string when none
        /// matches. Each pattern needs a keyword followed by a space or its URL-encoded form %20,
        /// plus a second keyword anywhere in the input, all ignoring case: "select name from t"
        /// returns SELECT Statement, while "selection from" matches nothing. Callers always pass a
        /// non-null string.
        /// </summary>
        private static string CheckForSQLInjection(string userInput)
        {
            ////Check for UPDATE statement   
            if ((userInput.IndexOf("UPDATE%20", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("UPDATE ", StringComparison.OrdinalIgnoreCase) >= 0) && userInput.IndexOf("SET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "UPDATE Statement";
            }
            ////Check for INSERT INTO statement  
            else if ((userInput.IndexOf("INSERT%20", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("INSERT ", StringComparison.OrdinalIgnoreCase) >= 0) && userInput.IndexOf("INTO", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "INTO Statement";
            }
            ////Check for SELECT statement  
            else if ((userInput.IndexOf("SELECT%20", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase) >= 0) && (userInput.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return "SELECT Statement";
            }
            ////Check for DROP statement  
            else if ((userInput.IndexOf("DROP%20", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("DROP ", StringComparison.OrdinalIgnoreCase) >= 0) && (userInput.IndexOf("TABLE", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("VIEW", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("DATABASE", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("PROCEDURE", StringComparison.OrdinalIgnoreCase) >= 0 || userInput.IndexOf("FUNCTION", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return "DROP Statement";
            }
            return string.Empty;
        }
        #endregion
    }
}
