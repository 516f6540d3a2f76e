// Stand-in for SelectPdf (Select.HtmlToPdf, an HTML-to-PDF renderer): renders no layout; it writes
// a minimal valid PDF holding the HTML's text, wrapped and cut into pages of the chosen size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SelectPdf
{
    public enum PdfPageSize { Letter, A4 }
    public enum PdfPageOrientation { Portrait, Landscape }
    public enum HtmlToPdfPageFitMode { AutoFit, NoAdjustment, ShrinkOnly }

    public class HtmlToPdfOptions
    {
        public int WebPageWidth { get; set; }
        public int WebPageHeight { get; set; }
        public bool WebPageFixedSize { get; set; }
        public HtmlToPdfPageFitMode AutoFitWidth { get; set; }
        public HtmlToPdfPageFitMode AutoFitHeight { get; set; }
        public bool DisplayHeader { get; set; }
        public bool DisplayFooter { get; set; }
        public PdfPageSize PdfPageSize { get; set; }
        public PdfPageOrientation PdfPageOrientation { get; set; }
        public int MarginTop { get; set; }
        public int MarginBottom { get; set; }
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
    }

    public class HtmlToPdf
    {
        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();

        public PdfDocument ConvertHtmlString(string html)
        {
            var o = Options;
            float w = o.PdfPageSize == PdfPageSize.A4 ? 595 : 612, h = o.PdfPageSize == PdfPageSize.A4 ? 842 : 792;
            if (o.PdfPageOrientation == PdfPageOrientation.Landscape) { var t = w; w = h; h = t; }
            string text = Regex.Replace(html ?? string.Empty, @"<(script|style)[^>]*>.*?</\1>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/tr|/h\d|/li)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
            int perLine = Math.Max(10, (int)((w - o.MarginLeft - o.MarginRight - 72) / 5.5f));
            int perPage = Math.Max(1, (int)((h - o.MarginTop - o.MarginBottom - 72) / 14));
            var lines = new List<string>();
            foreach (var line in text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0))
                for (int i = 0; i < line.Length; i += perLine) lines.Add(line.Substring(i, Math.Min(perLine, line.Length - i)));
            var doc = new PdfDocument(w, h, 36 + o.MarginLeft, h - 36 - o.MarginTop - 10);
            for (int i = 0; i == 0 || i < lines.Count; i += perPage)
                doc.Pages.Add(new PdfPage(lines.Skip(i).Take(perPage).ToList()));
            return doc;
        }
    }

    public class PdfPage
    {
        internal PdfPage(List<string> lines) { Lines = lines; }
        internal List<string> Lines { get; }
    }

    /// <summary>Removing a page that is not there does nothing.</summary>
    public class PdfPageCollection : List<PdfPage>
    {
        public new void RemoveAt(int index) { if (index < Count) base.RemoveAt(index); }
    }

    public class PdfDocument
    {
        private readonly float _width, _height, _left, _top;
        internal PdfDocument(float width, float height, float left, float top) { _width = width; _height = height; _left = left; _top = top; }

        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        public void Save(string fileName)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            foreach (var page in Pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 14 TL " + Num(_left) + " " + Num(_top) + " Td\n");
                foreach (var line in page.Lines)
                    content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Length " + Latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(_width) + " " + Num(_height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            using (var stream = new MemoryStream())
            {
                var offsets = new List<long>();
                Write(stream, "%PDF-1.4\n");
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(stream.Position);
                    Write(stream, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = stream.Position;
                Write(stream, "xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(x => x.ToString("D10") + " 00000 n \n")));
                Write(stream, "trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(fileName, stream.ToArray());
            }
        }

        public void Close() { }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(1252);
        private static string Num(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        private static void Write(Stream stream, string text) { var bytes = Latin1.GetBytes(text); stream.Write(bytes, 0, bytes.Length); }
    }
}
