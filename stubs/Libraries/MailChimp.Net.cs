// Stand-in for MailChimp.Net (a Mailchimp API client): no Mailchimp service is reachable from
// here, so every call fails with an exception.
using System;
using System.Threading.Tasks;
using MailChimp.Net.Core;
using MailChimp.Net.Models;

namespace MailChimp.Net
{
    public class MailChimpManager
    {
        public MailChimpManager(string apiKey) { }
        public CampaignLogic Campaigns { get; } = new CampaignLogic();
        public ContentLogic Content { get; } = new ContentLogic();

        internal static Task<T> Offline<T>() => Task.FromException<T>(new InvalidOperationException("Mailchimp is not reachable from here."));
    }

    public class CampaignLogic
    {
        public Task<Campaign> AddAsync(Campaign campaign) => MailChimpManager.Offline<Campaign>();
    }

    public class ContentLogic
    {
        public Task<Content> AddOrUpdateAsync(string campaignId, ContentRequest content) => MailChimpManager.Offline<Content>();
    }
}

namespace MailChimp.Net.Core
{
    public enum CampaignType { Regular, Plaintext, Rss, Variate }

    public class ContentRequest
    {
        public string Html { get; set; }
    }
}

namespace MailChimp.Net.Models
{
    public class Content { }

    public class SegmentOptions
    {
        public int SavedSegmentId { get; set; }
    }

    public class Recipient
    {
        public string ListId { get; set; }
        public string SegmentText { get; set; }
        public SegmentOptions SegmentOptions { get; set; } = new SegmentOptions();
    }

    public class Setting
    {
        public string SubjectLine { get; set; }
        public string ReplyTo { get; set; }
        public string FromName { get; set; }
        public string Title { get; set; }
        public string ToName { get; set; }
    }

    public class Campaign
    {
        public string Id { get; set; }
        public string CreateTime { get; set; }
        public string Status { get; set; }
        public CampaignType Type { get; set; }
        public Recipient Recipients { get; set; } = new Recipient();
        public Setting Settings { get; set; } = new Setting();
    }
}
