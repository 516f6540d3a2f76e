// Stand-in for the GoCardless .NET client library: no network; every subscription change is
// answered declined (402 Payment Required). Only a test's own call may set
// GoCardlessClient.AnswerPaid to have it answered 200 OK.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GoCardless.Services;

namespace GoCardless
{
    public class GoCardlessClient
    {
        /// <summary>Set only by a test's own call.</summary>
        public static bool AnswerPaid { get; set; }

        public static GoCardlessClient Create(string accessToken, string baseUrl, object httpClient) => new GoCardlessClient();

        public SubscriptionService Subscriptions { get; } = new SubscriptionService();
    }
}

namespace GoCardless.Services
{
    public class SubscriptionUpdateRequest
    {
        public int? Amount { get; set; }
    }

    public class SubscriptionResponse
    {
        public HttpResponseMessage ResponseMessage { get; set; }
    }

    public class SubscriptionService
    {
        public Task<SubscriptionResponse> UpdateAsync(string identity, SubscriptionUpdateRequest request) =>
            Task.FromResult(new SubscriptionResponse { ResponseMessage = new HttpResponseMessage(GoCardlessClient.AnswerPaid ? HttpStatusCode.OK : HttpStatusCode.PaymentRequired) });
    }
}

namespace GoCardless.Exceptions
{
    public class ApiException : Exception
    {
        public IList<string> Errors { get; } = new List<string>();
    }
}
