/*
 * Declares the plain data types nested in the FlexibleFormzDisplay iPart: an email log line, a
 * licence result, a nested object graph for query results, a reCAPTCHA reply and two empty
 * classes. None of them has constructors or logic, so every property starts at its type's default
 * (null, false or zero) until something sets it. The query types nest as Rootobject to Items to an
 * array of Values, each holding Properties with an array of Values1 name and value pairs.
 */
namespace Drarator.FlexibleFormz
{
    using Asi;
    using log4net;
    using Asi.Business.ContentManagement;
    using Asi.iBO;
    using Asi.Soa.Communications.DataContracts;
    using Asi.Soa.Core.DataContracts;
    using Asi.Soa.Membership.DataContracts;
    using Asi.Web;
    using Asi.Web.UI.WebControls;
    using Microsoft.Web.Administration;
    using Newtonsoft.Json;
    using RestSharp;
    using SelectPdf;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Net;
    using System.Net.Http;
    using System.Web;
    using System.Web.UI.WebControls;
    using Telerik.Web.UI;
    using static System.Net.WebRequestMethods;
    using System.Web.UI;
    using QRCoder;
    using System.Drawing.Imaging;
    using Asi.Security.Utility;
    using Opayo.IntegrationKit.Standard;
    using StackExchange.Redis;
    using Asi.Soa.Events.DataContracts;
    using System.ServiceModel.Channels;
    using System.Web.Services.Description;
    using System.Security.Policy;
    using System.Web.UI.WebControls.WebParts;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using Microsoft.IdentityModel.Tokens;
    using System.ComponentModel.Design;
    using QRCoder.Exceptions;
    using Braintree;
    using System.Reflection.Emit;

    /// <summary>
    /// Flexible formz iPart
    /// </summary>
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        #region Log Email Tracking
        private partial class SendEmailLogLine
        {
            public String Attachments { get; set; }
            /// <summary>
            /// The three message timestamps are nullable, so each can stay unset on its own without
            /// forcing a placeholder date.
            /// </summary>
            public DateTime? MessageCreatedOn { get; set; }
            public DateTime? MessageSentOn { get; set; }
            public DateTime? MessageReadOn { get; set; }
            /// <summary>
            /// This flag, ExceptionMessage and ExceptionOn are independent properties; nothing here
            /// keeps them consistent, so a reader must check each.
            /// </summary>
            public Boolean Exception { get; set; }
            public String ExceptionMessage { get; set; }
            public DateTime? ExceptionOn { get; set; }
        }

        #endregion

        #region Drarator Licensing
        /// <summary>
        /// With no constructor, a new instance has Valid false and ErrorMessage null until
        /// assigned.
        /// </summary>
        private class DraratorLicense
        {
            public Boolean Valid { get; set; }
            public String ErrorMessage { get; set; }
        }

        #endregion

        public class RestIqaQueryResult
        {
            public class Rootobject
            {
                public string type { get; set; }
                public Items Items { get; set; }
                /// <summary>
                /// Offset, Limit, Count, TotalCount, HasNext and NextOffset are stored values only;
                /// no code here derives one from another.
                /// </summary>
                public int Offset { get; set; }
                public int Limit { get; set; }
                public int Count { get; set; }
                public Syncroot SyncRoot { get; set; }
                public bool IsSynchronized { get; set; }
                public int TotalCount { get; set; }
                /// <summary>
                /// Typed as object, so any value, including null, can be assigned.
                /// </summary>
                public object NextPageLink { get; set; }
                public bool HasNext { get; set; }
                public int NextOffset { get; set; }
            }

            public class Items
            {
                public string type { get; set; }
                public Values[] values { get; set; }
            }

            public class Values
            {
                public string type { get; set; }
                public string EntityTypeName { get; set; }
                public string PrimaryParentEntityTypeName { get; set; }
                /// <summary>
                /// Primaryparentidentity holds the parent's identity as a string array under
                /// IdentityElements.
                /// </summary>
                public Primaryparentidentity PrimaryParentIdentity { get; set; }
                public Properties Properties { get; set; }
            }

            public class Primaryparentidentity
            {
                public string type { get; set; }
                public string EntityTypeName { get; set; }
                public Identityelements IdentityElements { get; set; }
            }

            public class Identityelements
            {
                public string type { get; set; }
                public string[] values { get; set; }
            }

            public class Properties
            {
                public string type { get; set; }
                public Values1[] values { get; set; }
            }

            /// <summary>
            /// Each Values1 is one column of a row, with Name and Value both strings, so finding a
            /// column means scanning the array by Name and converting Value as needed.
            /// </summary>
            public class Values1
            {
                public string type { get; set; }
                public string Name { get; set; }
                public string Value { get; set; }
            }

            public class Syncroot
            {
                public string type { get; set; }
            }
        }

        public class TokenVerification
        {
        }

        public class ReCaptchaResponse
        {
            /// <summary>
            /// Held as a string rather than a bool, so callers must compare text to test the
            /// result.
            /// </summary>
            public string success { get; set; }
        }

        /// <summary>
        /// Having two type parameters, this class does not hide the one-parameter
        /// System.Collections.Generic List, because C# lookup matches generic names by arity.
        /// </summary>
        private class List<T1, T2>
        {
        }
    }
}
