namespace Drarator.Library
{
    public static class FormzFunctions
    {
        /// <summary>
        /// The MIME type for a file extension, with or without its leading dot; unknown extensions
        /// give "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string extension)
        {
            return MimeTypes.MimeTypeMap.GetMimeType(extension);
        }
    }
}
