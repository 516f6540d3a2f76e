// Stand-in for the host program's page classes (namespace Asi.Web.UI).
using System;
using System.Collections.Specialized;

namespace Asi.Web.UI
{
    public class DisplayPageBase : System.Web.UI.Page
    {
        /// <summary>Tells the page's parts that the selected contact changed: the stand-in page has no parts that follow it.</summary>
        public void HandleOnBehalfOfChanged(object sender, OnBehalfOfChangedEventArgs e) { }
    }

    /// <summary>A page showing one record, whose key comes from the query string ("ContentRecordKey").</summary>
    public class ContentRecordPage : DisplayPageBase
    {
        public Guid ContentRecordKey
        {
            get
            {
                Guid key;
                return Guid.TryParse(Request.QueryString["ContentRecordKey"], out key) ? key : Guid.Empty;
            }
        }
    }

    public class OnBehalfOfChangedEventArgs : EventArgs
    {
        public OnBehalfOfChangedEventArgs(NameValueCollection queryString) { }
    }
}
