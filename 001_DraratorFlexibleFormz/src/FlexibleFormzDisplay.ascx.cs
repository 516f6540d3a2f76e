/*
 * Backs a display control that runs IQA queries through a SOAP web service to decide whether
 * controls are shown and to read single values or key/value lists. ShowControl and
 * ValueFromIqaQuery call DataTableFromIqaQuery, and DataFromIqaQuery calls the service directly;
 * each request gets its client from WebToolzServicesClient. Every request sends the page query
 * string, the ControlsValueDictionary held in Session, a shared secret and the logged-in and
 * selected IDs. Service-reported errors are appended to _errorOutputs instead of being thrown.
 * Per-query results are cached in _showHideControlIqaQueries and _valuesFromIqaQuery, and in
 * content design mode the data methods return empty results without calling the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Asi.Business.ContentManagement;
using Asi.iBO;
using Asi.Security.Utility;
using Asi.Soa.Communications.DataContracts;
using Asi.Web.UI.WebControls;
using Telerik.Web.UI;
using System.Data;
using Asi;
using System.Net;
using Asi.Business;
using Asi.Web;
using System.Web;
using System.Web.Configuration;
using System.Web.UI.HtmlControls;
using QRCoder;
using Drarator.FlexibleFormz.Global;
using WebToolzServiceSecurity = Drarator.FlexibleFormz.WebToolzServices.WebToolzServiceSecurity;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        private System.Web.UI.ScriptManager _scriptManager;
        private string _afdAccountCode;
        private string _afdPassword;
        private int _afdSerialNo;
        private bool _afdWorldWideSearch;
        private string _afdUrl;
        private bool _afdHideAfdControls;
        private bool _afdDoNotUseTls12;
        private string _recaptchaPublicKey;
        private int version;

        /// <summary>
        /// Protected fields whose names match control IDs in the user control's markup are assigned
        /// by ASP.NET when the control is built.
        /// </summary>
        protected Telerik.Web.UI.RadCodeBlock BrainTreeCodeBlock;
        protected System.Web.UI.WebControls.Panel LicScreen;
        protected System.Web.UI.UpdatePanel FormToolzUpPanel;
        protected System.Web.UI.WebControls.PlaceHolder ControlWrapper;
        protected Asi.Web.UI.WebControls.StyledLabel Output;
        protected Asi.Web.UI.WebControls.StyledLabel RecaptchaError;
        protected System.Web.UI.WebControls.Panel ReCaptchaPanel;
        protected Asi.Web.UI.WebControls.StyledLabel ErrorMessage;
        protected Telerik.Web.UI.RadCodeBlock RadCodeBlock1;

        /// <summary>
        /// Returns whether a control tied to an IQA handle should be visible: true for an empty
        /// handle or the literal "false", otherwise true when the query returns at least one row.
        /// When useCache is set, an earlier result for the same handle is reused.
        /// </summary>
        bool ShowControl(string iqaQuery, string controlCaption = "", bool useCache = true)
        {
            var isVisible = true;
            // return true if the iqaQuery handle is empty, because we cant evaluate the empty handle and yet we want it shown
            if (string.IsNullOrEmpty(iqaQuery) || iqaQuery.Equals("false"))
            {
                return isVisible;
            }

            // For example, with useCache true and a handle already evaluated to false, this
            // returns false without calling the service.
            if (useCache && _showHideControlIqaQueries.Any(sh => sh.Key == iqaQuery))
            {
                isVisible = _showHideControlIqaQueries.FirstOrDefault(val => val.Key == iqaQuery).Value;
            }
            else
            {
                // The old entry is dropped first so the Add below never meets an existing key when
                // useCache is false.
                _showHideControlIqaQueries.Remove(iqaQuery);
                // DataTableFromIqaQuery reports service errors by appending to _errorOutputs and
                // returning an empty table, so a larger count afterwards is the only sign this
                // query failed.
                var errorCount = _errorOutputs.Count;
                using (var iqaQueryDataTable = DataTableFromIqaQuery(iqaQuery))
                {
                    isVisible = false;
                    // cant continue with an error of this query, return false
                    if (_errorOutputs.Count > errorCount)
                    {
                        // On a failed query nothing is cached, so the next call queries the
                        // service again.
                        return isVisible;
                    }

                    // shown when the query returns any rows
                    isVisible = iqaQueryDataTable.Rows.Count > 0;
                    // For example, a query returning 3 rows stores true for this handle.
                    _showHideControlIqaQueries.Add(iqaQuery, isVisible);
                }
            }

            return isVisible;
        }

        /// <summary>
        /// Expects valuePair as "query;field" and returns the named field of the first row as a
        /// string, decrypted with CCrypto when decrypt is true. Tables are cached per query name,
        /// so several fields of one query cost one service call.
        /// </summary>
        string ValueFromIqaQuery(string valuePair, bool decrypt = false, bool cache = true)
        {
            // In design mode no query runs and the value is empty.
            if (IsContentDesignMode) return string.Empty;
            
            var ccrypt = new CCrypto();
            // default output value for string
            var resultValue = string.Empty;

            try
            {
                // split the pair by iqa name and value name
                var iqaQuery = valuePair.Split(';')[0];
                var field = valuePair.Split(';')[1];

                // default output value for string
                var iqaValue = string.Empty;

                // remove the cache to query again
                if (!cache)
                {
                    // With cache false the stored table is removed so the check below fetches it
                    // again.
                    _valuesFromIqaQuery.Remove(iqaQuery);
                }

                // An empty table returned after a service error is cached too, so later calls with
                // cache true return empty without retrying.
                if (!_valuesFromIqaQuery.Any(v => v.Key == iqaQuery))
                {
                    _valuesFromIqaQuery.Add(iqaQuery, DataTableFromIqaQuery(iqaQuery));
                }

                // Returns empty when the query has no rows, or when the first row holds null in
                // the field.
                if (!_valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().Any() ||
                    _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().First().Field<object>(field) == null)

                {
                    return string.Empty;
                }

                // The column's CLR type name picks the typed read. For example, an Int32 column
                // holding 42 goes through Convert.ToInt64 and yields "42", so all signed integer
                // widths format alike. DateTime, decimal and floating values use ToString with the
                // current culture.
                switch (_valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.Columns[field].DataType.Name)
                {

                    case "Boolean":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<bool>(field).ToString();
                        break;

                    case "Byte":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<byte>(field).ToString();
                        break;

                    case "Char":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<char>(field).ToString();
                        break;

                    case "DateTime":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<DateTime>(field).ToString();
                        break;

                    case "Decimal":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<decimal>(field).ToString();
                        break;

                    case "Double":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<double>(field).ToString();
                        break;

                    case "Int16":
                    case "Int32":
                    case "Int64":
                        iqaValue = Convert.ToInt64(_valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<object>(field)).ToString();
                        break;

                    case "SByte":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<sbyte>(field).ToString();
                        break;

                    case "Single":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<Single>(field).ToString();
                        break;

                    case "String":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<string>(field);
                        break;

                    case "TimeSpan":
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<TimeSpan>(field).ToString();
                        break;

                    case "UInt16":
                    case "UInt32":
                    case "UInt64":
                        iqaValue = Convert.ToUInt64(_valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<object>(field)).ToString();
                        break;

                    default:
                        //else object/anonymous type, get field as string
                        iqaValue = _valuesFromIqaQuery.FirstOrDefault(v => v.Key == iqaQuery).Value.AsEnumerable().FirstOrDefault().Field<object>(field).ToString();
                        break;

                }

                // if decrypt is true then decrypt the string
                resultValue = decrypt ?
                    ccrypt.Decrypt(iqaValue) :
                    iqaValue;

            }
            catch (Exception e)
            {
                // The message joins the pair and the exception text with an HTML line break,
                // because it is returned as the value and shown in the page.
                var message = "Value from Iqa Query: " + string.Join(",", valuePair) + " <br>" + e.Message;
                // With HideErrorMessage on, callers get an empty string and cannot tell a failure
                // from an empty field.
                resultValue = HideErrorMessage ? string.Empty : message;
            }

            return resultValue;
        }
        /// <summary>
        /// Builds a SOAP client for services.asmx under the ImisWebServerUrl app setting, accepting
        /// responses up to 20,000,000 bytes. Callers dispose it through using.
        /// </summary>
        internal static Drarator.FlexibleFormz.WebToolzServices.ServicesSoapClient WebToolzServicesClient()
        {

            var url = WebConfigurationManager.AppSettings["ImisWebServerUrl"];
            // The HTTPS binding is chosen when "https" appears anywhere in the URL; otherwise a
            // plain HTTP binding is used.
            if (url.Contains("https"))
            {
                return new Drarator.FlexibleFormz.WebToolzServices.ServicesSoapClient(
                    new System.ServiceModel.BasicHttpsBinding { MaxReceivedMessageSize = 20000000 },
                    new System.ServiceModel.EndpointAddress(url + "/iParts/Drarator/Flexible%20Formz/WebServices/services.asmx")
                    );
            }
            else
            { 
            return new Drarator.FlexibleFormz.WebToolzServices.ServicesSoapClient(
                new System.ServiceModel.BasicHttpBinding { MaxReceivedMessageSize = 20000000 },
                new System.ServiceModel.EndpointAddress(url + "/iParts/Drarator/Flexible%20Formz/WebServices/services.asmx")
                );

            }
        }


        bool IqaAccessible(string iqaQuery)
        {
          
                return false;
          
        }
        /// <summary>
        /// Fetches a query's rows as a DataTable, sending the page and control context plus the
        /// optional text. Service-reported errors give an empty table and an entry in
        /// _errorOutputs. Exceptions from the client itself are not caught here.
        /// </summary>
        DataTable DataTableFromIqaQuery(string iqaQuery, string text = "")
        {
            if (IsContentDesignMode) return new DataTable();
            using (var client = WebToolzServicesClient())
            {
                var result = client.DataTableFromIqaQuery(
                    iqaQuery,
                    Request.QueryString.ToZenKeyValuePair(),
                    ControlsValueDictionary.ToZenKeyValuePair(),
                    WebToolzServiceSecurity.GetRequiredSharedSecret(),
                    SecurityHelper.LoggedInImisId,
                    SecurityHelper.GetSelectedImisId(),
                text
                   );

                // A whitespace-only error message counts as success.
                if (string.IsNullOrWhiteSpace(result.ErrorMessage)) return result.Data;

                _errorOutputs.Add(result.ErrorMessage);
                return new DataTable();
            }
        }
        /// <summary>
        /// Fetches a query's results as ordered key/value pairs, passing countryRef through to the
        /// service. Service errors and exceptions are recorded in _errorOutputs, exceptions only
        /// when HideErrorMessage is off, and an empty or partial list is returned.
        /// </summary>
        List<KeyValuePair<string, string>> DataFromIqaQuery(string iqaQuery, bool countryRef = false)
        {
            if (IsContentDesignMode) return new List<KeyValuePair<string, string>>();
            var keyValuePairs = new List<KeyValuePair<string, string>>();


            try
            {
                using (var client = WebToolzServicesClient())
                {
                    var result = client.ValuePairsFromIqaQuery(
                        iqaQuery,
                        Request.QueryString.ToZenKeyValuePair(),
                        ControlsValueDictionary.ToZenKeyValuePair(),
                        WebToolzServiceSecurity.GetRequiredSharedSecret(),
                        SecurityHelper.LoggedInImisId,
                        SecurityHelper.GetSelectedImisId(),
                            countryRef
                        );

                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        _errorOutputs.Add(result.ErrorMessage);
                        return new List<KeyValuePair<string, string>>();
                    }

                    // Pairs are copied in service order and duplicate keys are kept. If copying
                    // throws, the pairs copied so far are still returned.
                    for (var i = 0; i < result.ValuePairs.Count(); i++)
                        keyValuePairs.Add(new KeyValuePair<string, string>(result.ValuePairs[i].Key, result.ValuePairs[i].Value));
                }

            }
            catch (Exception e)
            {
                if (!HideErrorMessage)
                {
                    _errorOutputs.Add("Data from Iqa Query " + iqaQuery + "<br>Message: " + e.Message);
                }
            }

            return keyValuePairs;
        }
        /// <summary>
        /// Stored as set in ViewState, initialised to empty on first read, and URL-decoded on every
        /// read.
        /// </summary>
        public string ListControlCollection { get { if (ViewState["ListControlCollection"] == null) ViewState["ListControlCollection"] = string.Empty; return WebUtility.UrlDecode((string)ViewState["ListControlCollection"]); } set { this.ViewState["ListControlCollection"] = value; } }

        /// <summary>
        /// The getter rebuilds the list on every read by splitting the stored text on "},{", so a
        /// value given to the setter is replaced at the next read. For example, "a},{b" yields
        /// items built from "a" and "b", and empty text yields one item built from an empty string.
        /// </summary>
        public List<CoDefinition.ControlCollection> ListControlCollectionDeSerialized
        {
            get
            {
                var controlCollection = new List<CoDefinition.ControlCollection>();
                foreach (var serializedControl in Regex.Split(ListControlCollection, "},{"))
                {
                    controlCollection.Add(new CoDefinition.ControlCollection(serializedControl));
                }
                ViewState["ListControlCollectionDeSerialized"] = controlCollection;
                return (List<CoDefinition.ControlCollection>)ViewState["ListControlCollectionDeSerialized"];
            }
            set
            {
                this.ViewState["ListControlCollectionDeSerialized"] = value;
            }

        }

        private const string SingleItemName = "ZenWtSingleItem";

        /// <summary>
        /// The stored value is parsed through ToString, so an int or a numeric string both work.
        /// Unset means 0, and non-numeric text throws a FormatException.
        /// </summary>
        public int ActionSwitch { get { return ViewState["ActionSwitch"] == null ? 0 : int.Parse(ViewState["ActionSwitch"].ToString()); } set { this.ViewState["ActionSwitch"] = value; } }

        /// <summary>
        /// These settings live in ViewState, so they survive postbacks, and read as empty or false
        /// until set.
        /// </summary>
        public string Css { get { return ViewState["Css"] == null ? string.Empty :(string)ViewState["Css"]; } set { this.ViewState["Css"] = value; } }
        public bool DisableViewstate { get { return ViewState["DisableViewstate"] == null ? false : (bool)ViewState["DisableViewstate"]; } set { this.ViewState["DisableViewstate"] = value; } }
        public bool DisableCache { get { return ViewState["DisableCache"] == null ? false : (bool)ViewState["DisableCache"]; } set { this.ViewState["DisableCache"] = value; } }
        public bool EnableRecaptcha { get { return ViewState["EnableRecaptcha"] == null ? false : (bool)ViewState["EnableRecaptcha"]; } set { this.ViewState["EnableRecaptcha"] = value; } }
        /// <summary>
        /// The Google Maps settings are plain auto-properties, not ViewState, so they must be set
        /// again on every request.
        /// </summary>
        public string GoogleMapsApiKey { get; set; }
        public int GoogleMapsZoom { get; set; }
        public string GoogleMapsCenter { get; set; }
        public bool GoogleMapsMarkerClustering { get; set; }
        public string GoogleMapsMarkerDefinition { get; set; }
        public string RecaptchaErrorText { get { return ViewState["RecaptchaErrorText"] == null ? string.Empty : (string)ViewState["RecaptchaErrorText"]; } set { this.ViewState["RecaptchaErrorText"] = value; } }
        public bool WholePageRefresh { get { return ViewState["WholePageRefresh"] == null ? false : (bool)ViewState["WholePageRefresh"]; } set { this.ViewState["WholePageRefresh"] = value; } }
        /// <summary>
        /// Controls whether ValueFromIqaQuery and DataFromIqaQuery expose exception text or swallow
        /// it.
        /// </summary>
        public bool HideErrorMessage { get { return ViewState["HideErrorMessage"] == null ? false : (bool)ViewState["HideErrorMessage"]; } set { this.ViewState["HideErrorMessage"] = value; } }



        /// <summary>
        /// Kept in Session under a key that includes ContentItemKey, so each content item has its
        /// own dictionary. When nothing is stored the getter returns a new empty dictionary without
        /// saving it, so changes to it are lost unless assigned back through the setter.
        /// </summary>
        public Dictionary<string, string> ControlsValueDictionary
        {
            get
            {
                object controlsValueDictionary = HttpContext.Current.Session["ControlsValueDictionary" + this.ContentItemKey.ToString()];
                return controlsValueDictionary == null
                    ? new Dictionary<string, string>()
                    : (Dictionary<string, string>)controlsValueDictionary;
            }
            set
            {
                HttpContext.Current.Session["ControlsValueDictionary" + this.ContentItemKey.ToString()] = value;
            }
        }
    }
}
