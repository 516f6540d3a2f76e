/*
 * Extension methods that search an ASP.NET Web Forms control tree, upward through Parent links or
 * downward through Controls. FindAncestor returns the nearest matching parent. The two
 * FindDescendants methods lazily yield every match in depth-first pre-order, while
 * FindControlRecursiveById stops at the first match.
 */
using System.Collections.Generic;

namespace Drarator.FlexibleFormz
{
	public static class ControlUtilities
	{
		public static TControl FindAncestor<TControl>(this System.Web.UI.Control control)
			where TControl : System.Web.UI.Control
		{
			if (control == null) throw new System.ArgumentNullException("control");

			var parent = control;

			do
			{
				// The walk starts at the parent, so the control itself is never returned. Past the
				// root, parent is null, the cast yields null and the loop ends.
				parent = parent.Parent;
				var candidate = parent as TControl;
				if (candidate != null)
				{
					return candidate;
				}
			}
			while (parent != null);

			return null;
		}

		public static System.Collections.Generic.IEnumerable<TControl> FindDescendants<TControl>(this System.Web.UI.Control parent)
			where TControl : System.Web.UI.Control 
		{
			// These are iterator methods, so the null check runs only when enumeration begins.
			if (parent == null) throw new System.ArgumentNullException("control");

			if (parent.HasControls())
			{
				foreach (System.Web.UI.Control childControl in parent.Controls)
				{
					var candidate = childControl as TControl;
					if (candidate != null) yield return candidate;

					foreach (TControl nextLevel in childControl.FindDescendants<TControl>())
					{
						yield return nextLevel;
					}
				}
			}
		}

        public static IEnumerable<System.Web.UI.Control> FindDescendantsById(this System.Web.UI.Control parent, string id)
        {
            if (parent == null) throw new System.ArgumentNullException("control");

            if (parent.HasControls())
            {
                foreach (System.Web.UI.Control childControl in parent.Controls)
                {
                    // The ID compare is ordinal and case-sensitive. Controls without an ID are
                    // skipped, but their children are still searched.
                    if (childControl.ID != null && childControl.ID.Equals(id)) yield return childControl;

                    foreach (System.Web.UI.Control nextLevel in childControl.FindDescendantsById(id))
                    {
                        yield return nextLevel;
                    }
                }
            }
        }

        public static System.Web.UI.Control FindControlRecursiveById(this System.Web.UI.Control control, string id)
        {
            if (control == null) return null;

            // Children are searched depth first only when FindControl finds nothing, and the
            // search stops at the first hit.
            System.Web.UI.Control ctrl = control.FindControl(id);

            if (ctrl == null)
            {
                foreach (System.Web.UI.Control item in control.Controls)
                {
                    ctrl = FindControlRecursiveById(item, id);

                    if (ctrl != null) break;
                }
            }

            return ctrl;
        }
    }
}
