// Stand-in for the host program's web controls and iPart display base (namespace Asi.Web.UI.WebControls):
// the controls derive from the System.Web controls they stand for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Asi.Business.ContentManagement;
using Telerik.Web.UI;

namespace Asi.Web.UI.WebControls
{
    /// <summary>Base of an iPart's display part: a user control the host places on a page.</summary>
    public abstract class iPartDisplayBase : UserControl
    {
        private ContentItem _contentItem;

        public bool IsContentDesignMode { get; set; }
        public bool DoNotRenderInDesignMode { get; set; }
        public Guid ContentItemKey { get; set; }
        public string CssClass { get; set; } = string.Empty;
        public Asi.Soa.ClientServices.EntityManager EntityManager { get; } = new Asi.Soa.ClientServices.EntityManager();
        public Asi.Business.BusinessContainer Container { get; } = new Asi.Business.BusinessContainer();
        protected ResourceManager ResourceManager { get; } = new ResourceManager();

        /// <summary>The part's settings, made by the part when first asked for.</summary>
        public ContentItem ContentItem => _contentItem ?? (_contentItem = CreateContentItem());

        public virtual void PreCommit(PreCommitArgs e) { }
        protected virtual void OnCommandButtonClick(object sender, CommandButtonEventArgs e) { }
        public virtual ContentItem CreateContentItem() { return null; }
        public virtual void SetObjectProviderData(object providerObject) { }
        public virtual object GetObjectProviderData() { return null; }
    }

    /// <summary>Phrases in the site's language: the stand-in keeps no phrases, so each is its fallback text.</summary>
    public class ResourceManager
    {
        public string GetPhrase(string key, string fallback) { return fallback; }
    }

    public class PreCommitArgs : EventArgs
    {
        public bool CancellationRequest { get; set; }
        public string CancellationMessage { get; set; }
    }

    public enum CommandButtonType { Save, CancelOrBack }

    public class CommandButtonEventArgs : EventArgs
    {
        public CommandButtonType ButtonType { get; set; }
        public bool CancellationRequest { get; set; }
    }

    /// <summary>Layout types of the smart (captioned) controls.</summary>
    public static class SmartControl
    {
        /// <summary>Where a control's caption goes; the name is written as a CSS class of the field.</summary>
        public enum ControlPosition { Top = 1, Bottom = 2, Left = 3, Right = 4 }
    }

    /// <summary>Writes a control with its caption, inside a "PanelField" block when asked.</summary>
    internal static class SmartField
    {
        public static void Render(HtmlTextWriter writer, Control control, string caption, bool displayCaption, SmartControl.ControlPosition position, bool panelField, Action<HtmlTextWriter> render)
        {
            if (panelField) writer.Write("<div class=\"PanelField " + position + "\">");
            if (displayCaption && !string.IsNullOrEmpty(caption)) writer.Write("<label for=\"" + control.ClientID + "\">" + caption + "</label>");
            if (panelField) writer.Write("<div class=\"PanelFieldValue\">");
            render(writer);
            if (panelField) writer.Write("</div></div>");
        }
    }

    public class StyledLabel : System.Web.UI.WebControls.Label
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class StyledButton : Button
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool AutoPostBack { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class StyledImage : System.Web.UI.WebControls.Image { }
    public class StyledHyperlink : HyperLink { }
    public class Label : System.Web.UI.WebControls.Label { }
    public class Image : System.Web.UI.WebControls.Image { }
    public class DetailsView : System.Web.UI.WebControls.DetailsView { }

    public class BusinessTextBox : TextBox
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class NumberBox : TextBox
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    /// <summary>A date and/or time picker: its value is the text of the picker inside it, as posted.</summary>
    public class BusinessCalendar2 : CompositeControl
    {
        public enum CalendarControlType { DatePicker, DateTimePicker, TimePicker }

        private RadDatePicker Picker { get { EnsureChildControls(); return (RadDatePicker)Controls[0]; } }

        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        public bool UseSqlDateTimeMinValue { get; set; }
        public CalendarControlType ControlType { get; set; }

        public string Text { get { return Picker.Text; } set { Picker.Text = value; } }

        public DateTime? Value
        {
            get
            {
                DateTime date;
                return DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
            }
            set { Text = value?.ToString(ControlType == CalendarControlType.DatePicker ? "d" : ControlType == CalendarControlType.TimePicker ? "t" : "g", CultureInfo.CurrentCulture) ?? string.Empty; }
        }

        protected override void CreateChildControls() { Controls.Add(new RadDatePicker { ID = "Picker" }); }

        protected override void Render(HtmlTextWriter writer)
        {
            Picker.Enabled = Enabled;
            Picker.CssClass = CssClass;
            foreach (string key in Attributes.Keys) Picker.Attributes[key] = Attributes[key];
            SmartField.Render(writer, Picker, Caption, DisplayCaption, PositionCaption, RenderPanelField, Picker.RenderControl);
        }
    }

    /// <summary>The HTML editor; Content is its HTML text.</summary>
    public class BusinessHtmlEditor : RadEditor
    {
        public string Content { get { return Text; } set { Text = value; } }
    }

    public class BusinessHtmlEditorSafeContent : BusinessHtmlEditor
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessDropDownList : DropDownList
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        public string Value { get { return SelectedValue; } }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessComboBox : RadComboBox
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool Required { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessCheckBox : CheckBox
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessCheckBoxList : CheckBoxList
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessRadioButtonList : RadioButtonList
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public class BusinessListBox : ListBox
    {
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    /// <summary>A multiple-selection list; DataList (text to value) gives its items on DataBind.</summary>
    public class MultiselectListbox : ListBox
    {
        public MultiselectListbox() { SelectionMode = ListSelectionMode.Multiple; }
        public string Caption { get; set; }
        public bool DisplayCaption { get; set; }
        public SmartControl.ControlPosition PositionCaption { get; set; }
        public bool RenderPanelField { get; set; }
        public bool IsRequired { get; set; }
        public bool ListSearchEnabled { get; set; }
        public Dictionary<string, string> DataList { get; set; }
        public object SelectedDataSource { get; set; }

        public IEnumerable<string> GetSelectedValues() { return GetSelectedIndices().Select(i => Items[i].Value); }

        protected override void OnDataBinding(EventArgs e)
        {
            if (DataList != null)
            {
                Items.Clear();
                foreach (var item in DataList) Items.Add(new ListItem(item.Key, item.Value));
            }
            else base.OnDataBinding(e);
        }

        protected override void Render(HtmlTextWriter writer) { SmartField.Render(writer, this, Caption, DisplayCaption, PositionCaption, RenderPanelField, base.Render); }
    }

    public enum LinkTargetType { Self, Blank }
    public enum ListerColumnLocation { AfterDataColumns }

    /// <summary>A grid of a query's results; the selection is kept as the keys of the selected rows.</summary>
    public class Lister2 : GridView
    {
        public string Title { get; set; }
        public string DataSourceDocumentPath { get; set; }
        public ButtonType SelectColumnButtonType { get; set; }
        public ListerColumnLocation SelectColumnLocation { get; set; }
        public LinkTargetType LinkTargetBehavior { get; set; }
        public bool AllowRowSelecting { get; set; }
        public bool SelectMode { get; set; }
        public bool SelectMultipleEnabled { get; set; }
        public bool TrackItemSelectionAcrossPostbacks { get; set; }
        public bool ReloadOnRefresh { get; set; }
        public string NoRecordsText { get { return EmptyDataText; } set { EmptyDataText = value; } }
        public bool PagingEnabled { get { return AllowPaging; } set { AllowPaging = value; } }
        public bool SelectAllItemsByDefault { get { return (bool?)ViewState["SelectAll"] ?? false; } set { ViewState["SelectAll"] = value; } }

        /// <summary>The keys whose selection differs from the default (all or none).</summary>
        public List<string> ItemSelectionDeltas { get { return (List<string>)ViewState["Deltas"] ?? (List<string>)(ViewState["Deltas"] = new List<string>()); } }

        public void ClearItemSelectionDeltas() { ViewState["Deltas"] = new List<string>(); }

        public List<string> GetSelectedItemKeys()
        {
            var keys = DataKeys.Cast<DataKey>().Select(k => Convert.ToString(k.Value, CultureInfo.InvariantCulture));
            return (SelectAllItemsByDefault ? keys.Except(ItemSelectionDeltas) : keys.Intersect(ItemSelectionDeltas)).ToList();
        }

        public void Refresh() { DataBind(); }
    }

    public class AsiRequiredFieldValidator : RequiredFieldValidator { }
    public class AsiRegularExpressionValidator : RegularExpressionValidator { }

    public static class WebAid
    {
        /// <summary>Adds one item per object of the source, its text and value read from the named fields.</summary>
        public static void AddItemsToListItemCollection(IEnumerable source, ListItemCollection items, string dataTextField, string dataValueField)
        {
            foreach (var item in source)
                items.Add(new ListItem(DataBinder.GetPropertyValue(item, dataTextField, null), DataBinder.GetPropertyValue(item, dataValueField, null)));
        }
    }
}
