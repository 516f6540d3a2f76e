// Stand-in for the host program's content items, settings objects and content folders
// (namespace Asi.Business.ContentManagement).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Asi.Atom;
using Asi.Business.Common;
using Asi.Web.UI.WebControls;

namespace Asi.Business.ContentManagement
{
    [DataContract]
    public class ContentItem
    {
        public Guid ContentItemKey { get; set; }
    }

    /// <summary>Base of an iPart's settings ("common") object: its settings are its public properties.</summary>
    [DataContract]
    public abstract class iPartCommonBase : ContentItem
    {
        protected iPartCommonBase() { }
        protected iPartCommonBase(Guid contentKey) { ContentKey = contentKey; }

        public Guid ContentKey { get; set; }
        public abstract Guid ContentTypeKey { get; }
        public abstract bool IsNew { get; }
        protected ResourceManager ResourceManager { get; } = new ResourceManager();

        /// <summary>The settings as name/value pairs, which the host hands to the display part's properties of the same name.</summary>
        public virtual ContentParameterCollection GetCurrentParameterValues()
        {
            var parms = new ContentParameterCollection();
            foreach (var p in GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.DeclaringType.IsSubclassOf(typeof(iPartCommonBase))))
                parms.Add(p.Name, p.GetValue(this));
            return parms;
        }

        public virtual void ConfigureAtomProperty(AtomProperty ap) { }
    }

    public class ContentParameter
    {
        public string Name { get; set; }
        public object CurrentValue { get; set; }
    }

    /// <summary>Name/value pairs; adding a name already there replaces its value.</summary>
    public class ContentParameterCollection : List<ContentParameter>
    {
        public void Add(string name, object value)
        {
            RemoveAll(p => p.Name == name);
            Add(new ContentParameter { Name = name, CurrentValue = value });
        }
    }

    /// <summary>A folder of the document system; its key is its document's key.</summary>
    public class ContentFolder
    {
        public Guid HierarchyKey { get; private set; }
        public static ContentFolder GetFromDocument(Document document) { return document == null ? null : new ContentFolder { HierarchyKey = document.DocumentKey }; }
    }

    /// <summary>A content page held in a document: its data is &lt;Content Title=".."&gt; with one
    /// &lt;ContentHtml ContainerName=".."&gt;body&lt;/ContentHtml&gt; per item.</summary>
    public class Content
    {
        private Document _document;
        public string Title { get; set; }
        public ContentItemCollection Items { get; set; } = new ContentItemCollection();

        public static Content GetFromDocument(Document document)
        {
            var content = new Content { _document = document };
            if (string.IsNullOrEmpty(document.Data)) return content;
            var root = XElement.Parse(document.Data);
            content.Title = (string)root.Attribute("Title");
            foreach (var item in root.Elements("ContentHtml"))
                content.Items.Add(new ContentHtml { ContainerName = (string)item.Attribute("ContainerName"), Body = item.Value });
            return content;
        }

        public void UpdateDocument()
        {
            _document.Data = new XElement("Content", new XAttribute("Title", Title ?? string.Empty),
                Items.OfType<ContentHtml>().Select(i => new XElement("ContentHtml", new XAttribute("ContainerName", i.ContainerName ?? string.Empty), i.Body))).ToString();
        }
    }

    public class ContentItemCollection : List<ContentItem> { }

    /// <summary>An HTML item of a content page; it is kept by its page (Content.UpdateDocument).</summary>
    public class ContentHtml : ContentItem
    {
        public string ContainerName { get; set; }
        public string Body { get; set; }
        public void Execute() { }
        public void Save() { }
    }
}
