// Replacement for Telerik.Web.UI (Telerik's ASP.NET AJAX controls): small working controls built on
// the System.Web controls, with only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public class RadCodeBlock : PlaceHolder { }

    public class RadScriptManager : ScriptManager { }

    public class RadFileExplorer : Panel { }

    public class WebServiceSettings
    {
        public string Method { get; set; }
        public string Path { get; set; }
    }

    public enum RadComboBoxFilter { None, StartsWith, Contains }

    public class RadComboBoxItem
    {
        private readonly ListItem _item;
        public RadComboBoxItem() : this(new ListItem()) { }
        internal RadComboBoxItem(ListItem item) { _item = item; }
        public string Text { get => _item.Text; set => _item.Text = value; }
        public string Value { get => _item.Value; set => _item.Value = value; }
    }

    /// <summary>An item that a combo box loading on demand gets from its web service.</summary>
    public class RadComboBoxItemData
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }

    /// <summary>What a combo box's web service answers: a page of items, whether they are the last, and the message of the "more results" box.</summary>
    public class RadComboBoxData
    {
        public RadComboBoxItemData[] Items { get; set; }
        public bool EndOfItems { get; set; }
        public string Message { get; set; }
    }

    public class RadComboBoxSelectedIndexChangedEventArgs : EventArgs { }

    public delegate void RadComboBoxSelectedIndexChangedEventHandler(object sender, RadComboBoxSelectedIndexChangedEventArgs e);

    /// <summary>A drop-down list; with DefaultItem set, that item heads the list.</summary>
    public class RadComboBox : DropDownList
    {
        public bool EnableTextSelection { get; set; }
        public bool MarkFirstMatch { get; set; }
        public string EmptyMessage { get; set; }
        public bool AllowCustomText { get; set; }
        public RadComboBoxFilter Filter { get; set; }
        /// <summary>
        /// The OnClient properties are only stored and never written to the page, unlike Telerik,
        /// where they name client-side script handlers.
        /// </summary>
        public string OnClientLoad { get; set; }
        public string OnClientItemsRequesting { get; set; }
        public string OnClientFocus { get; set; }
        public string OnClientBlur { get; set; }
        /// <summary>
        /// EnableLoadOnDemand, ShowMoreResultsBox, ItemsPerRequest and WebServiceSettings are only
        /// stored: this stub never asks a web service for items, unlike Telerik, which requests
        /// them as the user types.
        /// </summary>
        public bool EnableLoadOnDemand { get; set; }
        public bool EnableAutomaticLoadOnDemand { get; set; }
        public bool ShowMoreResultsBox { get; set; }
        public bool ShowWhileLoading { get; set; }
        public int ItemsPerRequest { get; set; }
        public bool EnableVirtualScrolling { get; set; }
        public bool ShowDropDownOnTextboxClick { get; set; }
        public WebServiceSettings WebServiceSettings { get; } = new WebServiceSettings();
        public RadComboBoxItem DefaultItem { get; } = new RadComboBoxItem();

        /// <summary>
        /// Each read wraps the current list items in new objects, so adding to or removing from the
        /// returned list leaves the control's items unchanged, unlike Telerik's RadComboBox, whose
        /// Items collection holds the control's own items; setting Text or Value on a returned item
        /// does change the wrapped item.
        /// </summary>
        public new IList<RadComboBoxItem> Items => base.Items.Cast<ListItem>().Select(i => new RadComboBoxItem(i)).ToList();

        public RadComboBoxItem FindItemByValue(string value) => Items.FirstOrDefault(i => i.Value == value);

        public override string Text
        {
            get => (string)ViewState["Text"] ?? SelectedItem?.Text ?? string.Empty;
            set => ViewState["Text"] = value;
        }

        public new event RadComboBoxSelectedIndexChangedEventHandler SelectedIndexChanged;

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            SelectedIndexChanged?.Invoke(this, new RadComboBoxSelectedIndexChangedEventArgs());
        }

        protected override void OnDataBound(EventArgs e)
        {
            if (!string.IsNullOrEmpty(DefaultItem.Text) && base.Items.FindByValue(DefaultItem.Value ?? string.Empty) == null)
                base.Items.Insert(0, new ListItem(DefaultItem.Text, DefaultItem.Value));
            base.OnDataBound(e);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(EmptyMessage)) writer.AddAttribute("title", EmptyMessage);
            base.AddAttributesToRender(writer);
        }
    }

    /// <summary>A text box offering its bound items (DataTextField) as suggestions through a datalist.</summary>
    public abstract class RadListTextBox : TextBox
    {
        public object DataSource { get; set; }
        public string DataTextField { get; set; }
        public string DataValueField { get; set; }

        // Text and value of each bound item, kept across postbacks.
        protected List<Pair> ListItems => (List<Pair>)ViewState["ListItems"] ?? new List<Pair>();

        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
            if (DataSource == null) return;
            ViewState["ListItems"] = ((IEnumerable)DataSource).Cast<object>()
                .Select(item => new Pair(DataBinder.GetPropertyValue(item, DataTextField, null), DataBinder.GetPropertyValue(item, DataValueField, null))).ToList();
            ViewState.SetItemDirty("ListItems", true);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute("list", ClientID + "_list");
            base.AddAttributesToRender(writer);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            writer.Write("<datalist id=\"" + ClientID + "_list\">");
            foreach (var item in ListItems)
                writer.Write("<option value=\"" + HttpUtility.HtmlAttributeEncode((string)item.First) + "\"></option>");
            writer.Write("</datalist>");
        }
    }

    public class RadSearchBox : RadListTextBox { }

    public enum RadAutoCompleteSelectionMode { Single, Multiple }

    public class AutoCompleteTextSettings
    {
        public RadAutoCompleteSelectionMode SelectionMode { get; set; }
    }

    public class AutoCompleteBoxEntry
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }

    /// <summary>An item that an auto-complete box gets from its web service.</summary>
    public class AutoCompleteBoxItemData
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }

    /// <summary>What an auto-complete box's web service answers.</summary>
    public class AutoCompleteBoxData
    {
        public AutoCompleteBoxItemData[] Items { get; set; }
    }

    /// <summary>The entries typed in the box; clearing it clears the box.</summary>
    public class AutoCompleteBoxEntryCollection : Collection<AutoCompleteBoxEntry>
    {
        private readonly TextBox _owner;
        internal AutoCompleteBoxEntryCollection(TextBox owner, IList<AutoCompleteBoxEntry> entries) : base(entries) { _owner = owner; }
        protected override void ClearItems() { base.ClearItems(); _owner.Text = string.Empty; }
    }

    /// <summary>Entries are the ';'-separated texts posted: a bound item's text gives its value, other
    /// text is kept (as text and value) only when AllowCustomEntry is set.</summary>
    public class RadAutoCompleteBox : RadListTextBox
    {
        public bool AllowCustomEntry { get; set; }
        public Unit DropDownWidth { get; set; }
        public int MaxResultCount { get; set; }
        public int MinFilterLength { get; set; }
        public bool ShowLoadingIcon { get; set; }
        public bool HighlightFirstMatch { get; set; }
        public bool EnableClientFiltering { get; set; }
        /// <summary>
        /// These client handler names and WebServiceSettings are only stored, never rendered or
        /// called, unlike Telerik, where the box runs the handlers and fetches suggestions from the
        /// web service.
        /// </summary>
        public string OnClientEntryAdding { get; set; }
        public string OnClientEntryAdded { get; set; }
        public string OnClientRequesting { get; set; }
        public string OnClientLoad { get; set; }
        public AutoCompleteTextSettings TextSettings { get; } = new AutoCompleteTextSettings();
        public WebServiceSettings WebServiceSettings { get; } = new WebServiceSettings();

        public AutoCompleteBoxEntryCollection Entries
        {
            get
            {
                var entries = new List<AutoCompleteBoxEntry>();
                foreach (var text in Text.Split(';').Select(t => t.Trim()).Where(t => t.Length > 0))
                {
                    var item = ListItems.FirstOrDefault(i => (string)i.First == text);
                    if (item != null) entries.Add(new AutoCompleteBoxEntry { Text = text, Value = (string)item.Second });
                    else if (AllowCustomEntry) entries.Add(new AutoCompleteBoxEntry { Text = text, Value = text });
                }
                if (TextSettings.SelectionMode == RadAutoCompleteSelectionMode.Single && entries.Count > 1) entries.RemoveRange(1, entries.Count - 1);
                return new AutoCompleteBoxEntryCollection(this, entries);
            }
        }
    }

    /// <summary>A file posted through this control, read from the request's files.</summary>
    public class UploadedFile
    {
        private readonly HttpPostedFile _file;
        internal UploadedFile(HttpPostedFile file) { _file = file; }
        public int ContentLength => _file.ContentLength;
        public System.IO.Stream InputStream => _file.InputStream;
        public string ContentType => _file.ContentType;
        public string GetName() => System.IO.Path.GetFileName(_file.FileName.Replace('\\', '/'));
        public string GetExtension() => System.IO.Path.GetExtension(GetName());
    }

    /// <summary>A file input; UploadedFiles are the files posted under its name that are non-empty,
    /// within MaxFileSize (when set) and of an allowed extension (when set).</summary>
    public class RadAsyncUpload : FileUpload
    {
        public int MaxFileInputsCount { get; set; }
        public int MaxFileSize { get; set; }
        public string[] AllowedFileExtensions { get; set; }

        /// <summary>
        /// Only the files posted with this request's form are read here, unlike Telerik's
        /// RadAsyncUpload, which uploads files in the background before the postback.
        /// </summary>
        public IList<UploadedFile> UploadedFiles
        {
            get
            {
                var files = new List<UploadedFile>();
                var posted = Page.Request.Files;
                for (int i = 0; i < posted.Count; i++)
                {
                    var file = new UploadedFile(posted[i]);
                    if (posted.AllKeys[i] != UniqueID || file.ContentLength == 0 || (MaxFileSize > 0 && file.ContentLength > MaxFileSize)) continue;
                    if (AllowedFileExtensions != null && AllowedFileExtensions.Length > 0 && !AllowedFileExtensions.Any(x => string.Equals(x.Trim().TrimStart('.'), file.GetExtension().TrimStart('.'), StringComparison.OrdinalIgnoreCase))) continue;
                    files.Add(file);
                }
                return MaxFileInputsCount > 0 ? files.Take(MaxFileInputsCount).ToList() : files;
            }
        }
    }

    public class RadDateInput
    {
        private readonly TextBox _owner;
        internal RadDateInput(TextBox owner) { _owner = owner; }
        public void Clear() => _owner.Text = string.Empty;
    }

    /// <summary>A text box whose SelectedDate is parsed from the posted text.</summary>
    public class RadDatePicker : TextBox
    {
        public RadDateInput DateInput => new RadDateInput(this);

        public DateTime? SelectedDate
        {
            get => DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) ? date : (DateTime?)null;
            set => Text = value?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;
        }

        public void Clear() => Text = string.Empty;
    }

    [Flags]
    public enum EditorFilters { None = 0, ConvertToStrong = 1, ConvertToEm = 2, DefaultFilters = 4 }

    public class EditorTool
    {
        public string Name { get; set; }
    }

    public class EditorToolGroup
    {
        public List<EditorTool> Tools { get; } = new List<EditorTool>();
    }

    /// <summary>A multi-line text box holding the HTML text.</summary>
    public class RadEditor : TextBox
    {
        public RadEditor() { TextMode = TextBoxMode.MultiLine; }
        public string ToolsFile { get; set; }
        /// <summary>
        /// ContentFilters, ToolsFile and Tools are only stored: the text stays exactly as posted,
        /// with no filter applied and no toolbar rendered, unlike Telerik's RadEditor.
        /// </summary>
        public EditorFilters ContentFilters { get; set; }
        public List<EditorToolGroup> Tools { get; } = new List<EditorToolGroup>();
    }
}
