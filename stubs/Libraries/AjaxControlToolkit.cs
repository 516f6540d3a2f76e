// Replacement for AjaxControlToolkit (the ASP.NET AJAX Control Toolkit): the filtered text box
// extender, as a control that writes a small script removing the characters its filter refuses.
using System;
using System.Text;
using System.Web.UI;

namespace AjaxControlToolkit
{
    [Flags]
    public enum FilterTypes { Custom = 1, Numbers = 2, UppercaseLetters = 4, LowercaseLetters = 8 }

    public class FilteredTextBoxExtender : Control
    {
        public string TargetControlID { get; set; }
        public FilterTypes FilterType { get; set; }
        public string ValidChars { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            var target = NamingContainer?.FindControl(TargetControlID);
            if (target == null) return;
            var chars = new StringBuilder();
            if ((FilterType & FilterTypes.Numbers) != 0) chars.Append("0-9");
            if ((FilterType & FilterTypes.UppercaseLetters) != 0) chars.Append("A-Z");
            if ((FilterType & FilterTypes.LowercaseLetters) != 0) chars.Append("a-z");
            if ((FilterType & FilterTypes.Custom) != 0)
                foreach (var c in ValidChars ?? string.Empty) chars.Append("\\u" + ((int)c).ToString("x4"));
            writer.Write("<script type=\"text/javascript\">(function(){var e=document.getElementById('" + target.ClientID
                + "');if(e)e.addEventListener('input',function(){var v=e.value.replace(/[^" + chars + "]/g,'');if(v!==e.value)e.value=v;});})();</script>");
        }
    }
}
