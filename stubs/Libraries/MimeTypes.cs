// Replacement for MimeTypes.MimeTypeMap: hands on to System.Web.MimeMapping.
namespace MimeTypes
{
    public static class MimeTypeMap
    {
        public static string GetMimeType(string extension) =>
            System.Web.MimeMapping.GetMimeMapping("file" + (extension.StartsWith(".") ? extension : "." + extension));
    }
}
