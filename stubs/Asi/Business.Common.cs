// Stand-in for the host program's document system (Asi.Business.Common): documents are kept in
// memory for the life of the process, by path, and found from there.
using System;
using System.Collections.Concurrent;

namespace Asi.Business.Common
{
    public class Document
    {
        public Guid DocumentKey { get; set; } = Guid.NewGuid();
        public string Path { get; set; }
        public string DocumentTypeCode { get; set; }
        /// <summary>The document's content; for a query ("IQD") its definition as XML.</summary>
        public string Data { get; set; }
        /// <summary>Set when the query has been published as a group.</summary>
        public bool PublishedAsGroup { get; set; }
    }

    public static class DocumentController
    {
        private static readonly ConcurrentDictionary<string, Document> Documents = new ConcurrentDictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        public static void Save(Document document) => Documents[document.Path] = document;

        public static Document Document(string path)
        {
            Document document;
            if (path != null && Documents.TryGetValue(path, out document)) return document;
            throw new ArgumentException("Document not found: " + path);
        }
    }
}
