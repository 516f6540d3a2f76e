/*
 * Types that Newtonsoft.Json fills from the SharePoint REST replies and the token service reply.
 * Sharepoint reads an upload reply as FileUploadResponse. When its d member comes back null, it
 * parses the same text again as FileUploadResponseError to get error.message.value. Each wrapper
 * such as Author or Versions holds one __deferred object with a uri, the OData verbose form of a
 * link the service left unexpanded. OAuthResponse carries the client-credentials token reply.
 */
namespace Drarator.FlexibleFormz.Integrations.Sharepoint.JsonClasses
{
    /// <summary>
    /// Parsed only after a failed upload; FileUpload reads error.message.value straight through, so
    /// it relies on every level being present.
    /// </summary>
    public class FileUploadResponseError
    {
        public Error error { get; set; }
    }

    public class Error
    {
        public string code { get; set; }
        public Message message { get; set; }
    }

    public class Message
    {
        public string lang { get; set; }
        /// <summary>
        /// This is the text FileUpload returns to its caller when an upload is rejected.
        /// </summary>
        public string value { get; set; }
    }

    /// <summary>
    /// Success is judged by d deserializing non-null; FileUpload then reads UniqueId, TimeCreated
    /// and TimeLastModified from it.
    /// </summary>
    public class FileUploadResponse
    {
        public D d { get; set; }
    }

    public class Author
    {
        public __Deferred __deferred { get; set; }
    }

    /// <summary>
    /// Each numbered __DeferredN copy has the same single uri property, so they differ only in
    /// name.
    /// </summary>
    public class __Deferred
    {
        public string uri { get; set; }
    }

    public class Checkedoutbyuser
    {
        public __Deferred1 __deferred { get; set; }
    }

    public class __Deferred1
    {
        public string uri { get; set; }
    }

    public class Effectiveinformationrightsmanagementsettings
    {
        public __Deferred2 __deferred { get; set; }
    }

    public class __Deferred2
    {
        public string uri { get; set; }
    }

    public class Informationrightsmanagementsettings
    {
        public __Deferred3 __deferred { get; set; }
    }

    public class __Deferred3
    {
        public string uri { get; set; }
    }

    public class Listitemallfields
    {
        public __Deferred4 __deferred { get; set; }
    }

    public class __Deferred4
    {
        public string uri { get; set; }
    }

    public class Lockedbyuser
    {
        public __Deferred5 __deferred { get; set; }
    }

    public class __Deferred5
    {
        public string uri { get; set; }
    }

    public class Modifiedby
    {
        public __Deferred6 __deferred { get; set; }
    }

    public class __Deferred6
    {
        public string uri { get; set; }
    }

    public class Properties
    {
        public __Deferred7 __deferred { get; set; }
    }

    public class __Deferred7
    {
        public string uri { get; set; }
    }

    public class Versionevents
    {
        public __Deferred8 __deferred { get; set; }
    }

    public class __Deferred8
    {
        public string uri { get; set; }
    }

    public class Versions
    {
        public __Deferred9 __deferred { get; set; }
    }

    public class __Deferred9
    {
        public string uri { get; set; }
    }
    /// <summary>
    /// Sharepoint reads only access_token and expires_on. The token is stored encrypted, and the
    /// epoch value in expires_on becomes the stored expiry time.
    /// </summary>
    public class OAuthResponse
    {
        public string token_type { get; set; }
        public long expires_in { get; set; }
        public long not_before { get; set; }
        public long expires_on { get; set; }
        public string resource { get; set; }
        public string access_token { get; set; }
    }
}
