using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Drarator.Library
{
    public static class ControlExtensions
    {
        /// <summary>
        /// The ID of the control that caused the postback: the __EVENTTARGET control, or else the
        /// button whose name was posted with the form. Empty when there is none.
        /// </summary>
        public static string GetPostBackControlId(this Page page)
        {
            if (!page.IsPostBack) return string.Empty;

            var target = page.Request.Params["__EVENTTARGET"];
            var control = string.IsNullOrEmpty(target) ? null : page.FindControl(target);
            if (control == null)
                // An image button posts its name with ".x" and ".y" appended.
                control = page.Request.Form.AllKeys
                              .Where(key => key != null)
                              .Select(key => page.FindControl(key.EndsWith(".x") || key.EndsWith(".y") ? key.Substring(0, key.Length - 2) : key))
                              .FirstOrDefault(c => c is IButtonControl);

            return control?.ID ?? string.Empty;
        }

        /// <summary>
        /// The control tree below the collection flattened, parents before their children. The
        /// list is taken before it is returned, so the tree may be changed while it is walked.
        /// </summary>
        public static IEnumerable<Control> All(this ControlCollection controls)
        {
            var all = new List<Control>();
            foreach (Control control in controls)
            {
                all.Add(control);
                all.AddRange(control.Controls.All());
            }

            return all;
        }
    }
}
