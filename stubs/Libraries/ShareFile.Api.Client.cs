// Stand-in for ShareFile.Api.Client (Citrix ShareFile's .NET SDK): no ShareFile service is
// reachable from here, so signing in and every request fail with an exception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ShareFile.Api.Client.Models;

namespace ShareFile.Api.Client
{
    internal static class Offline
    {
        internal static Exception Error() => new InvalidOperationException("ShareFile is not reachable from here.");
    }

    public class ShareFileClient
    {
        public ShareFileClient(string baseUri) { BaseUri = new Uri(baseUri); }
        public Uri BaseUri { get; set; }
        public ItemsEntity Items { get; } = new ItemsEntity();
        public void AddOAuthCredentials(OAuthToken token) { }
        public FileUploader GetFileUploader(UploadSpecificationRequest request, Stream stream) => new FileUploader();
    }

    public class OAuthToken
    {
        public Uri GetUri() => throw Offline.Error();
    }

    public class OAuthService
    {
        public OAuthService(ShareFileClient client, string clientId, string clientSecret) { }
        public Task<OAuthToken> PasswordGrantAsync(string username, string password, string subdomain, string applicationControlPlane) =>
            Task.FromException<OAuthToken>(Offline.Error());
    }

    public class Query<T>
    {
        public Query<T> Expand(string property) => this;
        public T Execute() => throw Offline.Error();
    }

    public class ItemsEntity
    {
        public Query<Item> ByPath(string path) => new Query<Item>();
        public Query<Item> Get(Uri url) => new Query<Item>();
        public Query<Folder> CreateFolder(Uri parentUrl, Folder folder) => new Query<Folder>();
        public Uri GetEntityUriFromId(string id) => throw Offline.Error();
    }

    public class UploadSpecificationRequest
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Details { get; set; }
        public Uri Parent { get; set; }
        public bool Overwrite { get; set; }
    }

    public class UploadResult
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Filename { get; set; }
        public string DisplayName { get; set; }
    }

    public class FileUploader
    {
        public IList<UploadResult> Upload() => throw Offline.Error();
    }
}

namespace ShareFile.Api.Client.Models
{
    public class Principal
    {
        public string Id { get; set; }
    }

    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Item Parent { get; set; }
        public Principal Creator { get; set; }
        public DateTime? CreationDate { get; set; }
        public Uri url { get; set; }
    }

    public class Folder : Item { }
}
