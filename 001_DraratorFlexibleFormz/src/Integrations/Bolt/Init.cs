/*
 * Synchronises users, organisational units, training items and personal allocations between the
 * local SQL database and a remote LMS REST API. Init reads the API token and base address from
 * system parameters in its constructor. Each later API call builds a fresh RestClient and
 * RestRequest and calls BoltRateLimit.Check first, so all instances in the application domain
 * share one request window kept in the ASP.NET cache. Pull methods page through API results by
 * following each response's next link and write rows into local tables. Push methods take XML from
 * database functions, or pending rows from a view, call POST or PATCH endpoints and record the
 * returned identifiers locally. A failing item does not stop its batch: the message is appended to
 * ErrorMessage, usually with Error set, and both keep accumulating for the life of the instance.
 */
using Asi;
using Asi.iBO;
using log4net;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Drarator.FlexibleFormz.Integrations.Bolt
{
    /// <summary>
    /// WebTolz / FlexibleFormz integration with BoltLms.
    /// </summary>
    public class Init : IDisposable
    {
        /* Bolt Rate Limit per environment 
         * Sandbox : 60 seconds / 30 requests
         * Production : 60 seconds / 30 requests
         * 
         * static properties are to permit the static class to hold and store important information from the cache 
         * which is the only way to retrieve data across different asi/flexibleformz requests 
         */
        private static class BoltRateLimit
        {
            /// <summary>
            /// Length of the shared window in seconds. Check compares the time since LastRequest
            /// with it, and it also sets the full 60 s wait used when the computed wait is not
            /// positive.
            /// </summary>
            private static readonly int _span = 60;
            /// <summary>
            /// The call count that triggers a pause. Check compares with ==, so the pause fires on
            /// exactly the 29th counted call inside one window, one below the 30-per-minute figure
            /// noted above.
            /// </summary>
            private static readonly int _numberOfRequests = 29;

            private static DateTime _lastRequest { get; set; }
            private static int _requests { get; set; }

            /// <summary>
            /// Start of the current window, kept in HttpRuntime.Cache so every Init instance and
            /// every web request in the application domain reads and writes the same value.
            /// </summary>
            public static DateTime LastRequest 
            {
                get
                {
                    // When the entry is missing, on first use or after the cache has dropped it,
                    // the getter starts a new window at the current time and stores it, so that
                    // call sees a span close to zero.
                    if (HttpRuntime.Cache["Beltalia.BoltLms.LastRequest"] == null)
                    {
                        DateTime now = DateTime.Now;
                        LastRequest = now;
                        return now;
                    }
                    // The stored value is read back by formatting the object as text and parsing
                    // it, so sub-second precision is lost. If parsing fails, lastRequest stays
                    // DateTime.MinValue, the span then exceeds 60 s, and Check starts a fresh
                    // window.
                    DateTime.TryParse(HttpRuntime.Cache.Get("Beltalia.BoltLms.LastRequest")?.ToString(), out DateTime lastRequest);
                    return lastRequest;
                }
                // Stores the boxed DateTime under the same key the getter reads; the indexer
                // replaces any earlier entry.
                set => HttpRuntime.Cache["Beltalia.BoltLms.LastRequest"] = value;
            }
            
            public static int Requests 
            { 
                // A missing entry reads as 0, so a dropped cache entry restarts the count from
                // zero.
                get => int.Parse(HttpRuntime.Cache.Get("Beltalia.BoltLms.Requests")?.ToString() ?? "0"); 
                // Stores the count as a boxed int; the getter converts it back through its text
                // form.
                set => HttpRuntime.Cache["Beltalia.BoltLms.Requests"] = value; 
            }

            /// <summary>
            /// Synchronized on a static method locks on the type, so only one thread in the
            /// application domain runs Check at a time. A thread sleeping inside Check therefore
            /// makes every other caller wait too, which keeps their requests out of the paused
            /// window.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            public static void Check()
            {
                // Captured once, before any sleep, so the window reset after a pause stores the
                // time this call started rather than the time it woke.
                var currentTime = DateTime.Now;
                // Counts this call before the limit test: the getter reads the cached count, ++
                // adds one and the setter writes it back, all while the lock is held.
                Requests++;
                // Age of the current window. Reading LastRequest here can itself start a new
                // window if its cache entry is missing.
                var spanSince = currentTime.Subtract(LastRequest);

                // Pause only when this is exactly the 29th call and the window is still open.
                // Example: a window started at 10:00:00 and a 29th call at 10:00:20 give a span of
                // 20 s, so this call sleeps before its request goes out.
                if(Requests == _numberOfRequests && spanSince.TotalSeconds <= _span)
                {
                    // Waits until about one second past the end of the window. The cast truncates
                    // before the multiply: a span of 20 s gives (int)(60 - 20 + 1) * 1000 = 41000
                    // ms, and a span of 20.4 s gives (int)40.6 * 1000 = 40000 ms.
                    int sleep = (int)(_span - ((currentTime - LastRequest).TotalSeconds) + 1) * 1000;
                    // A non-positive result is replaced by a full 60 s wait so Thread.Sleep never
                    // gets zero or a negative value.
                    if (sleep <= 0) sleep = _span * 1000;
                    // Blocks the calling thread, which in a web request holds that request open
                    // for up to about a minute.
                    Thread.Sleep(sleep);
                    // After the pause a new window starts with a count of zero, so the next 29
                    // calls run before the next pause.
                    LastRequest = currentTime;
                    Requests = 0;
                }
                else if(spanSince.TotalSeconds > _span)
                {
                    // More than 60 s since the window began: a new window starts at this call and
                    // the count goes back to zero without sleeping. Example: window at 10:00:00
                    // and a call at 10:01:05 reset both values.
                    LastRequest = currentTime;
                    Requests = 0;
                }
            }
        }

        /// <summary>
        /// One pending row from the sync view. A null PaDId means no detail row exists yet, which
        /// sends the row down the POST branch of CreateUpdatePersonalAllocations; a value sends it
        /// down the PATCH branch.
        /// </summary>
        private class PersonalAllocation
        {
            public int PaId { get; set; }
            public string iMisId { get; set; }
            public string UserIdentifier { get; set; }
            public int TrainingItemId { get; set; }
            /// <summary>
            /// For events, enrol/ is appended to this value to form the enrol address, so it must
            /// be an address ending with a slash; for other types it is sent as the training_item
            /// of the POST.
            /// </summary>
            public string TrainingItemIdentifier { get; set; }
            public string TrainingItemType { get; set; }
            /// <summary>
            /// Sent as training_item when the type is event; in the PATCH branch, when it is not
            /// empty, unenrol/ is appended to it to form the unenrol address.
            /// </summary>
            public string EventGroup { get; set; }
            public string Status { get; set; }
            public int? PaDId { get; set; }
            /// <summary>
            /// Used as the whole request address of the PATCH and as the allocation field of the
            /// unenrol call.
            /// </summary>
            public string PaDIdentifier { get; set; }    
        }

        /// <summary>
        /// Assigned in the constructor; the constructor, PullTrainingItemsFromBoltRecursive and
        /// StoreTrainingItems write errors through it.
        /// </summary>
        private ILog _logger;
        /// <summary>
        /// Replaced by a new client before every request, since the target address is set on the
        /// client; it only ever holds the one used last.
        /// </summary>
        private RestClient client;
        /// <summary>
        /// Also replaced before every request, so headers and parameters from one call never carry
        /// into the next.
        /// </summary>
        private RestRequest request;

        /// <summary>
        /// Set to true by most failure paths and never reset, so it reports whether anything has
        /// failed since the instance was built, not whether the last call failed.
        /// </summary>
        public bool Error
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Bearer Token for Bolt based on the environment.
        /// </summary>
        public string AccessToken { get; } = string.Empty;

        /// <summary>
        /// Url for Bolt based on the environment.
        /// </summary>
        public string EnvironmentUrl { get; } = string.Empty;

        /// <summary>
        /// If errors found, contains a list of string of any error messages received.
        /// </summary>
        public List<string> ErrorMessage { get; } = new List<string>();

        private bool _bLmsInitiated = false; 
        /// <summary>
        /// Each entry, with s/ appended, forms a collection path: module becomes EnvironmentUrl +
        /// /modules/. The same string is stored as TrainingItemIdentifier for every item of that
        /// type.
        /// </summary>
        private readonly List<string> trainingItemTypes = new List<string> { "module", "article", "document", "signable_document", "event", "assignment", "web_link" };

        /// <summary>
        /// Loads the access token and base URL from System_Params. If either lookup fails, the
        /// error is recorded and the values not yet read stay empty. Callers should check Error
        /// before making API calls.
        /// </summary>
        public Init()
        {
            if (_bLmsInitiated) { return; }

            _logger = AsiLogger.GetLogger("Beltalia.WebToolz.BoltLMS");

            // One connection serves both lookups and is disposed when the block ends, including
            // after an exception.
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                try
                {
                    // ExecuteScalar returns null when a parameter row is missing, and the ToString
                    // that follows then throws into the catch. A missing token row leaves both
                    // values empty; a missing URL row leaves only the address empty.
                    conn.Open();

                    //get access token
                    AccessToken = new CCrypto().Decrypt(new SqlCommand(
                            "SELECT ShortValue FROM System_Params WHERE ParameterName = 'Beltalia.WebToolz.BoltLMS.AccessToken'"
                            , conn).ExecuteScalar().ToString()
                        );
                    //get url
                    EnvironmentUrl = "https://" +
                        new SqlCommand(
                            "SELECT ShortValue FROM System_Params WHERE ParameterName = 'Beltalia.WebToolz.BoltLMS.URL'"
                            , conn).ExecuteScalar().ToString();
                }
                catch (Exception ex)
                {
                    // The instance is still built after a failure, so later calls go out with the
                    // values not yet read left empty: the base URL, and the token too if its lookup
                    // failed.
                    Error = true;
                    ErrorMessage.Add(ex.Message);
                    _logger.Error(ex.Message);
                }
            }

            // Every API method replaces both objects before sending, so these first instances
            // never reach the network; they are built even after a failed lookup.
            client = new RestClient();
            request = new RestRequest();
            // The header is the word token followed by the decrypted value. Each request below
            // adds this header again because each builds its own RestRequest.
            request.AddHeader("Authorization", "token " + AccessToken);

            _bLmsInitiated = true;
        }

        /// <summary>
        /// Query Bolt for Personal Allocation status` that have been modified from a specific date time and store in WebToolz database.
        /// </summary>
        /// <param name="lastModifiedOnGte">Required last modified date time from data pulled from Bolt.</param>
        /// <param name="status">Filter by Personal Allocations status.</param>
        public void GetPersonalAllocationsStatus(string lastModifiedOnGte, string status)
        {
            // Address of the first page. Later pages come from the next field of each response,
            // and a null or empty next ends the loop.
            var next = EnvironmentUrl + "/personal_allocations/";
            // due to the BoltLMS max of 100 records per request, we need to keep track of this API request for pagination
            while (!string.IsNullOrEmpty(next))
            {
                // A new client per page, because each page address, with its query string, becomes
                // the client's base address.
                client = new RestClient(next);
                // Counted against the shared window before the request is built, so a pause here
                // delays this page rather than the next one.
                BoltRateLimit.Check();
                request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "token " + AccessToken);
                request.AddHeader("Content-Type", "application/json");

                // A null or unparseable date falls back to the current time, which asks only for
                // allocations modified from now on. The value is sent in the round-trip o format.
                if (lastModifiedOnGte != null && DateTime.TryParse(lastModifiedOnGte, out DateTime dtLastModifiedOnGte))
                    request.AddParameter("last_modified_on__gte", dtLastModifiedOnGte.ToString("o"));
                else
                    request.AddParameter("last_modified_on__gte", DateTime.Now.ToString("o"));

                // The status filter is added only when a value is given; otherwise no status
                // parameter is sent.
                if (!string.IsNullOrEmpty(status)) request.AddParameter("status", status);

                IRestResponse response = client.Execute(request);
                // Only 200 counts as success; any other code, a rate-limit reply included, ends
                // the pull with an error entry.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The paged wrapper supplies results for this page and next for the loop.
                    var personalAllocations = JsonConvert.DeserializeObject<JsonClasses.PersonalAllocations>(response.Content.ToString());

                    foreach (var pa in personalAllocations.results)
                    {
                        // padId 0 is not null, so with a non-empty identifier
                        // UpdatePersonalAllocation takes its UPDATE branch and matches detail rows
                        // by PADId 0 or by Identifier; its first statement marks the header row
                        // with PAId 0. The dates and status come from the remote allocation.
                        UpdatePersonalAllocation(
                            0, 
                            0, 
                            0, 
                            pa.identifier, 
                            pa.created_on, 
                            pa.last_modified_on, 
                            pa.training_item_type, 
                            pa.status, 
                            pa.due_on, 
                            pa.expires_on, 
                            pa.completed_on, 
                            pa.suppress_trainee_notifications);
                    }

                    // A null next means the page just processed was the last one.
                    next = personalAllocations.next;
                }
                else
                {
                    // On a non-OK response the pull stops at this page.
                    ErrorMessage.Add("BoltLMS Personal Allocations GET API: " + response.Content.ToString());
                    Error = true;
                    // Ends the loop; rows written from earlier pages stay in the database.
                    next = null;
                }
            }
        }

        /// <summary>
        /// Query WebToolz database to find personal allocations that need syncing.
        /// </summary>
        /// <param name="paId">Optional personal allocation id</param>
        /// <returns>database records that need syncing.</returns>
        private List<PersonalAllocation> GetPersonalAllocation(string paId = null)
        {
            List<PersonalAllocation> personalAllocations = new List<PersonalAllocation>();
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // The view decides which allocations are pending; no filter is applied here,
                    // so every row it returns is processed.
                    cmd.CommandText = @"
                        SELECT [PAId]
                          ,[iMISID]
                          ,[UserIdentifier]
                          ,[TrainingItemId]
                          ,[TrainingItemIdentifier]
                          ,[TrainingItemType]
                          ,[EventGroup]
                          ,[Status]
                          ,[Sync]
                          ,[PADId]
                          ,[Identifier] 
                        FROM vZen_BoltLMS_PersonalAllocationsToSync";
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The (int) cast needs PAId to be a non-null int and throws otherwise.
                            // TrainingItemId is parsed from text, so a NULL (an empty string)
                            // throws a FormatException. NULL text columns become empty strings
                            // through DBNull.ToString, while PADId uses as int?, so NULL becomes
                            // null.
                            personalAllocations.Add(new PersonalAllocation()
                            {
                                PaId = (int)reader["PAId"],
                                UserIdentifier = reader["UserIdentifier"].ToString(),
                                TrainingItemId = int.Parse(reader["TrainingItemId"].ToString()),                                
                                TrainingItemIdentifier = reader["TrainingItemIdentifier"].ToString(),
                                EventGroup = reader["EventGroup"].ToString(),
                                TrainingItemType = reader["TrainingItemType"].ToString(),
                                Status = reader["Status"].ToString(),
                                PaDId = reader["PADId"] as int?,                                
                                PaDIdentifier = reader["Identifier"].ToString(),
                                iMisId = reader["iMISID"].ToString()
                            });
                        }
                    }
                }
            }
            // An empty list, when nothing is pending, makes CreateUpdatePersonalAllocations do
            // nothing.
            return personalAllocations;
        }

        private void UpdatePersonalAllocationsEventEnrolment(int padId, string eventEnrolment)
        {

        }

        /// <summary>
        /// Update WebTolz personal allocation database record
        /// </summary>
        /// <param name="paId">WebToolz personal allocation database identifier</param>
        /// <param name="padId">Bolt personal allocation database identifier. Used to know if a validated new record created in Bolt</param>
        /// <param name="trainingItemId">WebToolz training item database identifier</param>
        /// <param name="identifier">Bolt database identifier for the persona allocation corresponding table</param>
        /// <param name="createdOn">Create date time from Bolt</param>
        /// <param name="lastModifiedOn">Last modified date time from Bolt</param>
        /// <param name="trainingItemType">Type of Bolt training item</param>
        /// <param name="status">Bolt training item status</param>
        /// <param name="dueOn">Bolt training item validated due on date time</param>
        /// <param name="expiresOn">Bolt training item validated expires on date time</param>
        /// <param name="completedOn">Bolt training item validated completed on date time</param>
        /// <param name="suppressTraineeNotification">Bolt validated flag if trainee notifications suppressed within Bolt notification workflows</param>
        private void UpdatePersonalAllocation(int paId, int? padId, int trainingItemId, string identifier, DateTime createdOn, DateTime lastModifiedOn, string trainingItemType, string status, DateTime? dueOn, DateTime? expiresOn, DateTime? completedOn, bool? suppressTraineeNotification, string eventEnrolment = null)
        {
            // Both statements share one connection and run without a transaction, so the header
            // row is already marked synced if the detail write that follows throws.
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // Marks the header row identified by paId as synced, stamped with the database
                    // server's current time.
                    cmd.CommandText = @"
                         UPDATE [dbo].[tblZen_BoltLMS_PersonalAllocations]
                           SET [Sync] = 1, [LastSynced] = GETDATE()
                         WHERE PAId = @PAId";

                    cmd.Parameters.AddWithValue("@PAId", paId);

                    cmd.ExecuteNonQuery();
                }
                // A non-null padId with an identifier updates the existing detail row. Otherwise a
                // new detail row is inserted. The POST in CreateUpdatePersonalAllocations passes
                // null, so it inserts; the PATCH passes the existing detail id, so it updates. The
                // status pull passes 0, so it always updates.
                if (padId != null && !String.IsNullOrEmpty(identifier))
                {
                    // Matching on either the local detail id or the remote identifier lets the
                    // status pull, which has no local id, still find its row by identifier alone.
                    using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                    {
                        cmd.CommandText = @"
                         UPDATE [dbo].[tblZen_BoltLMS_PersonalAllocations_Detail]
                           SET [CreatedOn] = @CreatedOn
                              ,[LastModifiedOn] = @LastModifiedOn
                              ,[TrainingItemType] = @TrainingItemType
                              ,[Status] = @Status
                              ,[DueOn] = @DueOn
                              ,[ExpiresOn] = @ExpiresOn
                              ,[CompletedOn] = @CompletedOn
                              ,[SupressTraineeNotification] = @SupressTraineeNotification
                              ,[EventEnrolmentId] = @EventEnrolmentId
                         WHERE PADId = @PADId OR Identifier = @Identifier";

                        // padId cannot be null inside this branch, so the ?? 0 never changes the
                        // value.
                        cmd.Parameters.AddWithValue("@PADId", padId ?? 0);
                        cmd.Parameters.AddWithValue("@Identifier", identifier);
                        cmd.Parameters.AddWithValue("@CreatedOn", createdOn);
                        cmd.Parameters.AddWithValue("@LastModifiedOn", lastModifiedOn);
                        cmd.Parameters.AddWithValue("@TrainingItemType", trainingItemType);
                        cmd.Parameters.AddWithValue("@Status", status);
                        // Nullable dates become DBNull so the columns are set to NULL rather than
                        // to a default date; ExpiresOn, CompletedOn and the enrolment id below
                        // follow the same pattern.
                        cmd.Parameters.AddWithValue("@DueOn", dueOn ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ExpiresOn", expiresOn ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CompletedOn", completedOn ?? (object)DBNull.Value);
                        // A missing notification flag is stored as false.
                        cmd.Parameters.AddWithValue("@SupressTraineeNotification", suppressTraineeNotification ?? false);
                        // Only the POST branch passes an enrolment id. The PATCH branch and the
                        // status pull leave it null, so their updates set any stored enrolment id
                        // to NULL.
                        cmd.Parameters.AddWithValue("@EventEnrolmentId", eventEnrolment ?? (object)DBNull.Value);

                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                    {
                        // A new detail row links the local header paId and training item to the
                        // identifier and values returned by the POST.
                        cmd.CommandText = @"
                        INSERT INTO [dbo].[tblZen_BoltLMS_PersonalAllocations_Detail]
                               ([PAId]
                               ,[TrainingItemId]
                               ,[Identifier]
                               ,[CreatedOn]
                               ,[LastModifiedOn]
                               ,[TrainingItemType]
                               ,[Status]
                               ,[DueOn]
                               ,[ExpiresOn]
                               ,[CompletedOn]
                               ,[SupressTraineeNotification]
                               ,[EventEnrolmentId])
                         VALUES
                               (@PAId
                               ,@TrainingItemId
                               ,@Identifier
                               ,@CreatedOn
                               ,@LastModifiedOn
                               ,@TrainingItemType
                               ,@Status
                               ,@DueOn
                               ,@ExpiresOn
                               ,@CompletedOn
                               ,@SupressTraineeNotification
                               ,@EventEnrolmentId)";

                        cmd.Parameters.AddWithValue("@PAId", paId);
                        cmd.Parameters.AddWithValue("@TrainingItemId", trainingItemId);
                        cmd.Parameters.AddWithValue("@Identifier", identifier);
                        cmd.Parameters.AddWithValue("@CreatedOn", createdOn);
                        cmd.Parameters.AddWithValue("@LastModifiedOn", lastModifiedOn);
                        cmd.Parameters.AddWithValue("@TrainingItemType", trainingItemType);
                        cmd.Parameters.AddWithValue("@Status", status);
                        cmd.Parameters.AddWithValue("@DueOn", dueOn ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ExpiresOn", expiresOn ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CompletedOn", completedOn ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@SupressTraineeNotification", suppressTraineeNotification ?? false);
                        cmd.Parameters.AddWithValue("@EventEnrolmentId", eventEnrolment ?? (object)DBNull.Value);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Create new personal allocations in Bolt and corresponding eventenrolments depending on items property description. 
        /// Calls POST API for Personal Allocation and POST API for Event Enrolments 
        /// </summary>
        /// <param name="paXmlString"></param>
        public void CreateUpdatePersonalAllocations(string paXmlString = null)
        {
            //Local database personal allocations to sync
            var pas = GetPersonalAllocation();

            // Each pending row is handled on its own; an exception inside the try is recorded and
            // the loop moves on to the next row.
            foreach (var pa in pas)
            {
                // Tracks which API stage was reached, so the error entries and the catch below
                // name the call that failed.
                string apiName = string.Empty;

                try
                {
                    //If no bolt user identifier then create user, then issue the training for them.
                    if (string.IsNullOrEmpty(pa.UserIdentifier))
                    {
                        // Reuses an existing linkage and creates a user only when the lookup
                        // returns null. A linkage row with a NULL identifier yields an empty
                        // string rather than null, so no user is created then. CreateUsers with
                        // singleUser true returns the new identifier, or an empty string if
                        // creation fails.
                        pa.UserIdentifier = GetUserIdentifierByImisId(pa.iMisId) ?? CreateUsers(GetUserXml(pa.iMisId), true);
                    }

                    // No local detail row means the allocation does not yet exist remotely, so it
                    // is created; otherwise the existing one is patched.
                    if (pa.PaDId == null)
                    {
                        //POST API
                        apiName = "BoltLMS Personal Allocations POST API: ";
                        client = new RestClient(EnvironmentUrl + "/personal_allocations/");
                        BoltRateLimit.Check();
                        request = new RestRequest(Method.POST);
                        request.AddHeader("Authorization", "token " + AccessToken);
                        request.AddHeader("Content-Type", "multipart/form-data");
                        // Forces a multipart body so trainee and training_item are sent as form
                        // fields.
                        request.AlwaysMultipartFormData = true;
                        request.AddParameter("trainee", pa.UserIdentifier);
                        // Events are allocated through their event group; every other type uses
                        // its own training item identifier. Equals is case sensitive, so only the
                        // exact text event takes the event path, and a null type throws into the
                        // catch.
                        request.AddParameter("training_item", pa.TrainingItemType.Equals("event") ? pa.EventGroup : pa.TrainingItemIdentifier);
                        IRestResponse response = client.Execute(request);
                        
                        //Success
                        if (response.StatusCode == HttpStatusCode.Created)
                        {
                            // Only 201 counts as created; the returned allocation supplies the
                            // identifier, dates and status stored locally.
                            var personalAllocation = JsonConvert.DeserializeObject<JsonClasses.PersonalAllocations.PersonalAllocation>(response.Content.ToString());
                            // Stays empty unless an event enrolment succeeds; an empty value is
                            // passed on as null.
                            string enrolmentIdentifier = string.Empty;

                            //If Event type then enroll.
                            if (pa.TrainingItemType.Equals("event"))
                            {
                                apiName = "BoltLMS Enrol Event POST API: ";
                                // The training item identifier is used as an address here, with
                                // enrol/ appended.
                                client = new RestClient(pa.TrainingItemIdentifier + "enrol/");
                                BoltRateLimit.Check();
                                request = new RestRequest(Method.POST);
                                request.AddHeader("Authorization", "token " + AccessToken);
                                request.AddHeader("Content-Type", "multipart/form-data");
                                request.AlwaysMultipartFormData = true;
                                // The new allocation's identifier ties the enrolment to it.
                                request.AddParameter("allocation", personalAllocation.identifier);
                                response = client.Execute(request);
                                if (response.StatusCode == HttpStatusCode.Created)
                                {
                                    var enroll = JsonConvert.DeserializeObject<JsonClasses.PersonalAllocations.Enrolment>(response.Content.ToString());
                                    enrolmentIdentifier = enroll.identifier;
                                }
                                else
                                {
                                    // A failed enrolment is recorded but does not stop the local
                                    // insert below, so the allocation is stored with no enrolment
                                    // id.
                                    ErrorMessage.Add(apiName + " " + response.Content.ToString());
                                    Error = true;
                                }
                            }

                            //update the WebToolz sql database
                            UpdatePersonalAllocation(
                                pa.PaId
                                , null
                                , pa.TrainingItemId
                                , personalAllocation.identifier
                                , personalAllocation.created_on
                                , personalAllocation.last_modified_on
                                , personalAllocation.training_item_type
                                , personalAllocation.status
                                , personalAllocation.due_on
                                , personalAllocation.expires_on
                                , personalAllocation.completed_on
                                , personalAllocation.suppress_trainee_notifications
                                , string.IsNullOrEmpty(enrolmentIdentifier) ? null : enrolmentIdentifier
                                );
                        }
                        else //POST API
                        {
                            // A failed POST writes nothing locally, so the header is not marked
                            // synced. The entry names the trainee, the status code and the
                            // training item that was sent.
                            ErrorMessage.Add(apiName + " Trainee: " + pa.UserIdentifier + " " + String.Format("ResponseStatusCode: {0} ", response.StatusCode) + "TrainingItem: " + (pa.TrainingItemType.Equals("event") ? pa.EventGroup : pa.TrainingItemIdentifier) + " Details: " + response.Content);
                            Error = true;
                        }
                    }
                    else
                    {
                        // PATCH the existing personal allocation's expiry
                        apiName = "BoltLMS Personal Allocations PATCH API: ";
                        // The detail identifier is used as the whole request address; a null one
                        // gives the client an empty address.
                        client = new RestClient(pa.PaDIdentifier ?? "");
                        BoltRateLimit.Check();
                        request = new RestRequest(Method.PATCH);
                        request.AddHeader("Authorization", "token " + AccessToken);
                        request.AddHeader("Content-Type", "multipart/form-data");
                        request.AlwaysMultipartFormData = true;
                        //set the expires_on into the past, or far into the future when the status is "A"
                        request.AddParameter("expires_on", !pa.Status.Equals("A", StringComparison.InvariantCultureIgnoreCase) ? DateTime.Now.AddDays(-7).ToString("o") : DateTime.Now.AddYears(100).ToString("o"));
                        IRestResponse response = client.Execute(request);

                        //Success
                        if (response.StatusCode == HttpStatusCode.OK) //PATCH API
                        {
                            // The patched allocation returned with 200 supplies the values written
                            // to the existing detail row.
                            var personalAllocation = JsonConvert.DeserializeObject<JsonClasses.PersonalAllocations.PersonalAllocation>(response.Content.ToString());

                            //Unenroll from event group
                            if (!string.IsNullOrEmpty(pa.EventGroup))
                            {
                                // Unenrolment runs whenever the row has an event group, whatever
                                // its status, and names the allocation by its detail identifier.
                                apiName = "BoltLMS Unenrol Event POST API: ";
                                //Unregister user
                                client = new RestClient(pa.EventGroup + "unenrol/");
                                BoltRateLimit.Check();
                                request = new RestRequest(Method.POST);
                                request.AddHeader("Authorization", "token " + AccessToken);
                                request.AddHeader("Content-Type", "multipart/form-data");
                                request.AlwaysMultipartFormData = true;
                                request.AddParameter("allocation", pa.PaDIdentifier);
                                response = client.Execute(request);
                                // Anything but 204 No Content counts as failure; continue then
                                // skips the local update, so the header stays unsynced although
                                // the PATCH above already succeeded.
                                if (response.StatusCode != HttpStatusCode.NoContent)
                                {
                                    ErrorMessage.Add(apiName + " " + response.Content.ToString());
                                    Error = true;
                                    continue;
                                }
                            }

                            //Update WebToolz database
                            UpdatePersonalAllocation(
                                pa.PaId
                                , pa.PaDId
                                , pa.TrainingItemId
                                , personalAllocation.identifier
                                , personalAllocation.created_on
                                , personalAllocation.last_modified_on
                                , personalAllocation.training_item_type
                                , personalAllocation.status
                                , personalAllocation.due_on
                                , personalAllocation.expires_on
                                , personalAllocation.completed_on
                                , personalAllocation.suppress_trainee_notifications
                                , null
                                );
                        }
                        else
                        {
                            // A failed PATCH leaves both local rows untouched.
                            ErrorMessage.Add(apiName + ": " + response.Content.ToString());
                            Error = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Records the stage and the detail id but leaves Error as it was. The
                    // exception may come after remote calls for this row have already succeeded.
                    ErrorMessage.Add(String.Format("{0} - PadId: {1} errored. Exception: {2}", apiName, pa.PaDId, ex.Message));
                }
            }
        }

        /// <summary>
        /// Create new organisations in Bolt, calls Bolt organisation POST API
        /// </summary>
        /// <param name="orgsXmlString"> Xml string for validated organisation structure that can be used to create new organisations.</param>
        /// <param name="singleOrg">Indicator if single organisation is to be created and returned</param>
        /// <returns>Identifier of created record</returns>
        public string CreateOrganisation(string orgsXmlString, bool singleOrg = false)
        {
            // Null or empty input returns an empty string without recording an error.
            if (string.IsNullOrEmpty(orgsXmlString)) return string.Empty;
            // Stays empty unless singleOrg is set and at least one POST succeeds.
            string orgId = string.Empty;

            XDocument doc;
            try
            {
                doc = XDocument.Parse(orgsXmlString);
            }
            catch(Exception ex)
            {
                ErrorMessage.Add("BoltLMS Create Orgs XML: " + ex.Message);
                Error = true;
                return orgId;
            }
            

            // A document with no iMISID element anywhere is rejected as a whole; individual Org
            // elements are not checked here.
            if (!doc.Descendants("iMISID").Any()) //valid XML message
            {
                ErrorMessage.Add("BoltLMS Create Org XML not valid.");
                Error = true;
                return orgId;
            }

            // Each Org element becomes one POST. CompanyName, and after a success iMISID and Size,
            // are read through .Value with no null check, so an Org missing one of them throws out
            // of the method.
            foreach (var organisation in doc.Descendants("Org"))
            {
                // A missing ParentIdentifier is sent as an empty parent; notes and tags are always
                // sent empty.
                var org = new JsonClasses.Organisations.Organisation()
                {
                    name = organisation.Element("CompanyName").Value,
                    parent = organisation.Element("ParentIdentifier")?.Value ?? string.Empty,
                    notes = "",
                    tags = new string[] { }
                };

                // Counted before the client is built; nothing is sent until Execute, so the order
                // within these lines does not change the timing.
                BoltRateLimit.Check();
                client = new RestClient(EnvironmentUrl + "/organisational_units/");
                request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "token " + AccessToken);
                request.AddHeader("Content-Type", "application/json");
                // The organisation is sent as a JSON request body rather than as form fields.
                request.AddParameter("application/json", JsonConvert.SerializeObject(org), ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    var rsp = JsonConvert.DeserializeObject<JsonClasses.Organisations.Organisation>(response.Content.ToString());
                    // With several Org elements and singleOrg set, each success overwrites orgId,
                    // so the identifier of the last one created is returned.
                    if (singleOrg) orgId = rsp.identifier;
                    // Records the new link through an insert, since newOrg keeps its default of
                    // true; the cease date is not written on creation.
                    StoreOrganisation(organisation.Element("iMISID").Value, rsp.identifier, organisation.Element("CompanyName").Value, organisation.Element("Size").Value, string.Empty, organisation.Element("ParentIdentifier")?.Value ?? string.Empty);
                }
                else
                {
                    // The serialised request is appended so the rejected body appears in the
                    // error.
                    ErrorMessage.Add("BoltLMS Create Org API: " + response.Content.ToString() + " Request: " + JsonConvert.SerializeObject(org));
                    Error = true;
                }
            }
            return orgId;
        }

        /// <summary>
        /// Store Bolt organisation identifier in WebToolz database
        /// </summary>
        /// <param name="iMisId">iMIS company identifier</param>
        /// <param name="identifier">Bolt organisation unit identifier</param>
        /// <param name="name">Bolt organisation unit name</param>
        /// <param name="size">Organisational unit estimated size</param>
        /// <param name="ceaseDate">Date of cease applicable for members</param>
        /// <param name="parentIdentifier">Id of parent in Bolt</param>
        /// <param name="newOrg">Indicator for creating a new record or updating on exists.</param>
        private void StoreOrganisation(string iMisId, string identifier, string name, string size, string ceaseDate, string parentIdentifier, bool newOrg = true)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // newOrg picks an INSERT of a new link or an UPDATE of the row matched by both
                    // iMIS id and remote identifier; an update that matches nothing changes no
                    // rows and raises no error.
                    if (newOrg)
                    {
                        cmd.CommandText = @"
                         INSERT INTO [dbo].[tblZen_BoltLMS_Organisations]
                               ([iMISId]
                               ,[BoltOrgIdentifier]
                               ,[Size]
                               ,[Name]
                               ,[BoltParentIdentifier])
                         VALUES
                               (@iMISID
                               ,@identifier
                               ,@Size
                               ,@Name
                               ,@BoltParentIdentifier)
                                    ";

                        cmd.Parameters.AddWithValue("@iMISID", iMisId);
                        cmd.Parameters.AddWithValue("@identifier", identifier);
                        // A null size is stored as the text 0.
                        cmd.Parameters.AddWithValue("@Size", size ?? "0");
                        cmd.Parameters.AddWithValue("@Name", name);
                        // A null parent becomes NULL, but both callers pass an empty string
                        // instead, so an empty string is what they store.
                        cmd.Parameters.AddWithValue("@BoltParentIdentifier", parentIdentifier ?? (object)DBNull.Value);
                    }
                    else
                    {
                        cmd.CommandText = @"
                        UPDATE [dbo].[tblZen_BoltLMS_Organisations]
                           SET [Size] = @Size
                              ,[CeaseDate] = @CeaseDate
                              ,[Name] = @Name
                              ,[BoltParentIdentifier] = @BoltParentIdentifier
                         WHERE [iMISId] = @iMISID AND [BoltOrgIdentifier] = @identifier";

                        cmd.Parameters.AddWithValue("@iMISID", iMisId);
                        cmd.Parameters.AddWithValue("@identifier", identifier);
                        cmd.Parameters.AddWithValue("@Size", size ?? "0");
                        // Only the update path writes CeaseDate; a missing CeaseDate element
                        // arrives as null and becomes NULL.
                        cmd.Parameters.AddWithValue("@CeaseDate", ceaseDate ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@BoltParentIdentifier", parentIdentifier ?? (object)DBNull.Value);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Search WebToolz sql database for organisation unit identifier for existing organisation.
        /// </summary>
        /// <param name="iMisId">iMIS company identifier</param>
        /// <returns>Organisational unit identifier</returns>
        private string GetOrganisationalUnitByImisID(string iMisId)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // nolock reads without waiting on locks, so a row from an uncommitted
                    // transaction can be returned.
                    cmd.CommandText = @"
                         SELECT BoltOrgIdentifier FROM [dbo].[tblZen_BoltLMS_Organisations] (nolock)
                         WHERE [iMISId] = @iMISID";

                    cmd.Parameters.AddWithValue("@iMISID", iMisId);

                    // Null when no row matches; with several rows only the first value is used; a
                    // NULL column gives an empty string. Both callers treat null and blank alike
                    // as no link.
                    return cmd.ExecuteScalar()?.ToString();
                }
            }
        }

        /// <summary>
        /// Generate Organisation unit XML for validated new/updated rows in the ffb_company database view
        /// </summary>
        /// <param name="iMisId">iMIS company identifier</param>
        /// <returns>XML for organisation unit hierarchy required to create a new or update an organisation unit in Bolt LMS API</returns>
        private string GetOrgXml(string iMisId)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // A scalar database function builds the organisation XML that
                    // CreateOrganisation parses.
                    cmd.CommandText = @"
                    SELECT dbo.fnZen_BoltLMS_OrgXml(@iMISID)";

                    cmd.Parameters.AddWithValue("@iMISID", iMisId);

                    // NULL from the function becomes an empty string, which CreateOrganisation
                    // returns on at once.
                    return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Update existing organisations in Bolt, calls Bolt organisation PATCH API
        /// </summary>
        /// <param name="orgsXmlString"> Xml string for validated organisation structure that can be used to update existing organisations.</param>
        public void UpdateOrganisation(string orgsXmlString)
        {
            // Null or empty input returns at once, with no error recorded.
            if (string.IsNullOrEmpty(orgsXmlString)) return;

            XDocument doc;
            try
            {
                doc = XDocument.Parse(orgsXmlString);
            }
            catch (Exception ex)
            {
                ErrorMessage.Add("BoltLMS Update Orgs XML: " + ex.Message);
                Error = true;
                return;
            }

            // As with creation, the whole document is rejected only when it has no iMISID element
            // anywhere.
            if (!doc.Descendants("iMISID").Any()) //valid XML message
            {
                ErrorMessage.Add("BoltLMS Update Org XML not valid.");
                Error = true;
                return;
            }

            // Each Org is patched at the address in its Identifier element. Identifier, iMISID,
            // CompanyName and Size are read with no null check, so a missing one throws out of the
            // method.
            foreach (var organisation in doc.Descendants("Org"))
            {
                var org = new JsonClasses.Organisations.Organisation()
                {
                    name = organisation.Element("CompanyName").Value,
                    parent = organisation.Element("ParentIdentifier")?.Value ?? string.Empty,
                    notes = "",
                    tags = new string[] { }
                };

                //Issuing API to Bolt quite frequently, look out for 429).
                BoltRateLimit.Check();
                // The stored organisation identifier is used as the whole PATCH address.
                client = new RestClient(organisation.Element("Identifier").Value);
                request = new RestRequest(Method.PATCH);
                request.AddHeader("Authorization", "token " + AccessToken);
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", JsonConvert.SerializeObject(org), ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Only 200 counts as success; the identifier echoed back is the one passed to
                // StoreOrganisation, where it is part of the row match.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var rsp = JsonConvert.DeserializeObject<JsonClasses.Organisations.Organisation>(response.Content.ToString());
                    // newOrg false makes StoreOrganisation update the existing link rather than
                    // insert a new one.
                    StoreOrganisation(organisation.Element("iMISID").Value, rsp.identifier, organisation.Element("CompanyName").Value, organisation.Element("Size").Value, organisation.Element("CeaseDate")?.Value, organisation.Element("ParentIdentifier")?.Value ?? string.Empty, false);
                }
                else
                {
                    ErrorMessage.Add("BoltLMS Update Org API - iMIS ID " + organisation.Element("iMISID").Value + ": " + response.Content.ToString());
                    Error = true;
                }
            }
        }

        /// <summary>
        /// Update existing users to be in line with validated iMIS users from the ffb_ contact view
        /// </summary>
        /// <param name="usersXmlString">XML string for user details to match iMIS and Bolt users</param>
        public void UpdateUsers(string usersXmlString)
        {
            // Null or empty input returns at once, with no error recorded.
            if (string.IsNullOrEmpty(usersXmlString)) return;
            
            XDocument doc = new XDocument();
            try
            {
                doc = XDocument.Parse(usersXmlString);
            }
            catch (Exception ex)
            {
                ErrorMessage.Add("BoltLMS Update User XML: " + ex.Message);
                Error = true;
                return;
            }

            // Only the presence of some iMISID element is checked; the fields sent are read per
            // user below.
            if (!doc.Descendants("iMISID").Any()) //validate XML
            {
                ErrorMessage.Add("BoltLMS Update User XML not valid.");
                Error = true;
                return;
            }

            // Each User is handled on its own; a failure on one adds an error and moves on to the
            // next.
            foreach (var user in doc.Descendants("User"))
            {
                bool.TryParse(user.Element("IsActive")?.Value, out bool isActive);
                //Check if an identifier has been created for the iMISID within the WebToolz sql databse
                string userIdentifier = GetUserIdentifierByImisId(user.Element("iMISID").Value);
                // Only users already linked locally are patched; an unlinked user is not created
                // here but reported after this block.
                if (!string.IsNullOrEmpty(userIdentifier)) //Record exists
                {
                    string orgVal = string.Empty;
                    //Ensure organisation unit is valid
                    if (!String.IsNullOrWhiteSpace(user.Element("CompanyId")?.Value))
                    {
                        // An existing organisation link is reused; otherwise CreateOrganisation
                        // builds the unit from the database XML and returns its identifier, or an
                        // empty string if creation fails.
                        orgVal = GetOrganisationalUnitByImisID(user.Element("CompanyId")?.Value);
                        if (String.IsNullOrWhiteSpace(orgVal)) //Organisation unit does not exist, create new.
                            orgVal = CreateOrganisation(GetOrgXml(user.Element("CompanyId")?.Value), singleOrg: true);
                    }

                    // The stored user identifier is used as the whole PATCH address.
                    client = new RestClient(userIdentifier);
                    BoltRateLimit.Check();
                    request = new RestRequest(Method.PATCH);
                    request.AddHeader("Authorization", "token " + AccessToken);
                    request.AddHeader("Content-Type", "multipart/form-data");
                    request.AlwaysMultipartFormData = true;
                    // Only elements present in the XML are sent, so the remote values of absent
                    // fields are left as they were.
                    if (user.Element("FirstName") != null) request.AddParameter("first_name", user.Element("FirstName").Value);
                    if (user.Element("LastName") != null) request.AddParameter("last_name", user.Element("LastName").Value);
                    if (user.Element("Email") != null) request.AddParameter("email", user.Element("Email").Value);
                    // A CompanyId element that is present but blank skips the lookup above and
                    // sends an empty organisational_unit.
                    if (user.Element("CompanyId") != null) request.AddParameter("organisational_unit", orgVal);
                    // is_active is sent as the raw element text.
                    if (user.Element("IsActive") != null) request.AddParameter("is_active", user.Element("IsActive").Value);

                    IRestResponse response = client.Execute(request);
                    // Anything but 200 skips the local update for this user.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        ErrorMessage.Add("BoltLMS Update User API - iMIS ID " + user.Element("iMISID").Value + ": " + response.Content.ToString());
                        Error = true;
                        continue;
                    }

                    // Refreshes the local linkage with newUser false. Absent elements are stored
                    // as empty strings, so the local columns are blanked even for fields that were
                    // not sent remotely.
                    StoreUserIdentifier(user.Element("iMISID").Value, userIdentifier, user.Element("FirstName")?.Value ?? string.Empty, user.Element("LastName")?.Value ?? string.Empty, user.Element("CompanyId")?.Value ?? string.Empty, user.Element("Email")?.Value ?? string.Empty, user.Element("MemberType")?.Value ?? string.Empty, user.Element("Position")?.Value ?? string.Empty, false);
                    continue;
                }

                // Reached only when no linkage row, or only an empty identifier, exists for this
                // iMIS id.
                Error = true;
                ErrorMessage.Add("iMIS ID " + user.Element("iMISID").Value + " does not exist in Bolt");
            }
        }

        /// <summary>
        /// Search user identifier in the WebToolz database for existing Bolt users
        /// </summary>
        /// <param name="iMisId">iMIS user identifier</param>
        /// <returns>Bolt user identifier</returns>
        private string GetUserIdentifierByImisId(string iMisId)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // Returns the remote identifier linked to one iMIS id, read from the local
                    // linkage table.
                    cmd.CommandText = @"
                         SELECT BoltUserIdentifier FROM [dbo].[tblZen_BoltLMS_User_Linkage]
                         WHERE [iMISId] = @iMISID";

                    cmd.Parameters.AddWithValue("@iMISID", iMisId);

                    // Null when no linkage row exists; CreateUpdatePersonalAllocations relies on
                    // that null to decide to create a user.
                    return cmd.ExecuteScalar()?.ToString();
                }
            }
        }

        /// <summary>
        /// Generate user XML for existing user to create new user in Bolt
        /// </summary>
        /// <param name="iMisId">iMIS user identifier</param>
        /// <returns>Users XML string to create new user in Bolt</returns>
        private string GetUserXml(string iMisId)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // A scalar database function builds the user XML that CreateUsers parses.
                    cmd.CommandText = @"
                    SELECT dbo.fnZen_BoltLMS_UsersXml(@iMISID)";

                    cmd.Parameters.AddWithValue("@iMISID", iMisId);

                    // NULL from the function becomes an empty string, which CreateUsers returns on
                    // at once.
                    return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Create new users in Bolt, calls Bolt users POST API. Organisation units that do not exist yet are created first.
        /// </summary>
        /// <param name="usersXmlString">Valid XML including ffb iMIS user details to create validated users in Bolt</param>
        /// <param name="singleUser">Returns if creating a single new user</param>
        /// <returns>Identifier of the created user when singleUser is set, otherwise empty</returns>
        public string CreateUsers(string usersXmlString, bool singleUser = false)
        {
            string userId = string.Empty;

            // Null or empty input returns an empty string with no error recorded.
            if (string.IsNullOrEmpty(usersXmlString)) return userId;

            XDocument doc = new XDocument();
            try
            {
                doc = XDocument.Parse(usersXmlString);
            }
            catch (Exception ex)
            {
                ErrorMessage.Add("BoltLMS Create User XML: " + ex.Message);
                Error = true;
                return userId;
            }

            // Each of the four element names must appear somewhere in the document; individual
            // User elements are not checked, so one complete user lets incomplete ones through to
            // the loop.
            if (!doc.Descendants("iMISID").Any() || !doc.Descendants("FirstName").Any() || !doc.Descendants("LastName").Any() || !doc.Descendants("Email").Any()) //validate XML
            {
                ErrorMessage.Add("BoltLMS Create User XML not valid.");
                Error = true;
                return userId;
            }

            // Each User becomes one POST; a failure adds an error and the loop continues.
            foreach (var user in doc.Descendants("User"))
            {
                //Ensure organisation unit is valid
                string orgVal = string.Empty;
                // A missing or blank CompanyId leaves the user without an organisational unit;
                // otherwise an existing link is reused or a unit is created first.
                if (!string.IsNullOrWhiteSpace(user.Element("CompanyId")?.Value))
                {
                    orgVal = GetOrganisationalUnitByImisID(user.Element("CompanyId")?.Value);
                    if (string.IsNullOrWhiteSpace(orgVal)) //Organisation unit does not exist, create new.
                        orgVal = CreateOrganisation(GetOrgXml(user.Element("CompanyId")?.Value), singleOrg: true);
                }

                // username is the iMIS id, read with no null check. Every new user is sent as an
                // active trainee, with the three policy fields set to default.
                JsonClasses.Users.User newUser = new JsonClasses.Users.User()
                {
                    username = user.Element("iMISID").Value,
                    first_name = user.Element("FirstName")?.Value ?? string.Empty,
                    last_name = user.Element("LastName")?.Value ?? string.Empty,
                    email = user.Element("Email")?.Value ?? string.Empty,
                    organisational_unit = orgVal,
                    is_active = true,
                    user_type = "trainee",
                    can_be_issued_training = "default",
                    can_be_sent_notifications = "default",
                    is_visible = "default",
                    extra = new JsonClasses.Users.Extra()
                    {
                        membertype = user.Element("MemberType")?.Value ?? string.Empty,
                        position = user.Element("Position")?.Value ?? string.Empty

                    }
                };

                // Counted before the client is built; nothing is sent until Execute.
                BoltRateLimit.Check();
                client = new RestClient(EnvironmentUrl + "/users/");
                request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "token " + AccessToken);
                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", JsonConvert.SerializeObject(newUser), ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    var rsp = JsonConvert.DeserializeObject<JsonClasses.Users.User>(response.Content.ToString());
                    // With several users and singleUser set, the identifier of the last one
                    // created is returned.
                    if (singleUser) userId = rsp.identifier;
                    // newUser keeps its default of true, so a new linkage row is inserted for the
                    // returned identifier.
                    StoreUserIdentifier(user.Element("iMISID").Value, rsp.identifier, user.Element("FirstName")?.Value ?? string.Empty, user.Element("LastName")?.Value ?? string.Empty, user.Element("CompanyId")?.Value ?? string.Empty, user.Element("Email")?.Value ?? string.Empty, user.Element("MemberType")?.Value ?? string.Empty, user.Element("Position")?.Value ?? string.Empty);
                }
                else
                {
                    // A failed POST stores no linkage, so later lookups for this iMIS id still
                    // return null.
                    ErrorMessage.Add("BoltLMS Create User API - iMIS ID " + user.Element("iMISID").Value + ": " + response.Content.ToString());
                    Error = true;
                }
            }

            // Empty when singleUser is false or every POST failed.
            return userId;
        }

        /// <summary>
        /// Store bolt user identifier in the WebToolz database
        /// </summary>
        /// <param name="iMISID">iMIS user identifier</param>
        /// <param name="identifier">Bolt user identifier</param>
        /// <param name="firstName">iMIS user firstname</param>
        /// <param name="lastName">iMIS user lastname</param>
        /// <param name="companyId">iMIS company identifier</param>
        /// <param name="email">iMIS user email</param>
        /// <param name="memberType">iMIS user memberships</param>
        /// <param name="position">iMIS user position</param>
        /// <param name="newUser">Indicator for new user or updating existing user</param>
        private void StoreUserIdentifier(string iMISID, string identifier, string firstName, string lastName, string companyId, string email, string memberType, string position, bool newUser = true)
        {
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                {
                    // newUser picks an insert, or an update keyed on iMISId alone; the update
                    // leaves BoltUserIdentifier as it was.
                    if(newUser)
                    {
                        cmd.CommandText = @"
                         INSERT INTO [dbo].[tblZen_BoltLMS_User_Linkage]
                               ([iMISId]
                               ,[BoltUserIdentifier]
                               ,[FirstName]
                               ,[LastName]
                               ,[Email]
                               ,[MemberType]
                               ,[Position]
                               ,[CompanyID])
                         VALUES
                               (@iMISID
                               ,@identifier
                               ,@firstname
                               ,@lastname
                               ,@email
                               ,@membertype
                               ,@position
                               ,@companyId)";

                        cmd.Parameters.AddWithValue("@iMISID", iMISID);
                        cmd.Parameters.AddWithValue("@identifier", identifier);
                        // The null checks turn null into NULL, though both callers pass empty
                        // strings, which are stored as they are.
                        cmd.Parameters.AddWithValue("@firstname", firstName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@lastname", lastName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@email", email ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@membertype", memberType ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@position", position ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@companyId", companyId ?? (object)DBNull.Value);
                    }
                    else
                    {
                        cmd.CommandText = @"
                            UPDATE [dbo].[tblZen_BoltLMS_User_Linkage]
                               SET [FirstName] = @firstname
                                  ,[LastName] = @lastname
                                  ,[Email] = @email
                                  ,[MemberType] = @membertype
                                  ,[Position] = @position
                                  ,[CompanyID] = @companyId
                             WHERE [iMISId] = @iMISID
                            ";
                        // Updates every linkage row for the iMIS id; an id with no row changes
                        // nothing and raises no error.
                        cmd.Parameters.AddWithValue("@iMISID", iMISID);
                        cmd.Parameters.AddWithValue("@firstname", firstName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@lastname", lastName ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@email", email ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@membertype", memberType ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@position", position ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@companyId", companyId ?? (object)DBNull.Value);
                    }

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Pulls every configured training item type from Bolt and stores it in tblZen_BoltLMS_TrainingItems,
        /// inserting items that don't exist yet and updating those that do.
        /// Since the results are paged, each type is followed until there is no 'next' page.
        /// </summary>
        public void PullTrainingItemsFromBolt()
        {
            // Types are pulled one after another; a non-OK reply for one type is logged and the
            // next type still runs.
            foreach (string trainingItemType in trainingItemTypes)
            {
                PullTrainingItemsFromBoltRecursive(trainingItemType);
            }
        }

        /// <summary>
        /// Pull all training items from the Bolt API.
        /// </summary>
        /// <param name="trainingItemType">Type of training item`</param>
        /// <param name="next">Next link for paginated results</param>
        private void PullTrainingItemsFromBoltRecursive(string trainingItemType, string next = null)
        {
            // Checked before either address is chosen, so every page request counts against the
            // shared window.
            BoltRateLimit.Check();
            // The first call builds the collection address from the type, for example module gives
            // EnvironmentUrl + /modules/; later calls use the next address returned by the API.
            if(next == null) 
                client = new RestClient(EnvironmentUrl + "/" + trainingItemType + "s/");
            else
                client = new RestClient(next);
            request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "token " + AccessToken);
            IRestResponse response = client.Execute(request);
            // A non-OK reply is only logged: Error and ErrorMessage stay unchanged, and the
            // remaining pages of this type are skipped.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var trainingItems = JsonConvert.DeserializeObject<JsonClasses.TrainingItems.Items>(response.Content.ToString());
                StoreTrainingItems(trainingItems, trainingItemType);
                // Each page adds one level of recursion, so a type with N pages nests N calls.
                if (trainingItems.next != null) PullTrainingItemsFromBoltRecursive(trainingItemType, trainingItems.next);
            }
            else
                _logger.Error("TrainingItems: " + trainingItemType + " - " + response.StatusCode.ToString());
        }

        /// <summary>
        /// Store all valid training items in the WebToolz SQL database
        /// </summary>
        /// <param name="trainingItems">Valid training item list from Bolt</param>
        /// <param name="trainingItemType">Type of single training item</param>
        private void StoreTrainingItems(JsonClasses.TrainingItems.Items trainingItems, string trainingItemType)
        {
            // One connection serves the whole page of items.
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                // The try wraps the whole loop, so an exception on one item logs its message and
                // abandons the rest of that page with no change to Error; the caller still fetches
                // the next page.
                try
                {
                    foreach(var trainingItem in trainingItems.results)
                    {
                        // Nullable because ExecuteScalar returns null when no row matches, which
                        // turns the ?. chain below into null; exists ?? false treats that as not
                        // found.
                        bool? exists = false;
                        using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                        {
                            cmd.CommandText = @"SELECT 1 FROM tblZen_BoltLMS_TrainingItems WHERE Identifier = @identifier";

                            cmd.Parameters.AddWithValue("@identifier", trainingItem.identifier);

                            // True only when a row with this identifier exists.
                            exists = cmd.ExecuteScalar()?.ToString().Equals("1");
                        }

                        // no need to check for trainingItem.status. Bolt API doesn't return any collection item that's an event type that is 'placeholder' or 'complete'
                        if (exists ?? false)
                        {
                            using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                            {
                                // Overwrites name, status, dates, folder and event group, but
                                // never the stored type.
                                cmd.CommandText = @"
                                        UPDATE [dbo].[tblZen_BoltLMS_TrainingItems]
                                           SET [Name] = @name
                                              ,[Status] = @status
                                              ,[CreatedOn] = @createdOn
                                              ,[LastModifiedOn] = @lastModifiedOn
                                              ,[Folder] = @folder
                                              ,[EventGroup] = @eventGroup
                                         WHERE Identifier = @identifier
                                    ";

                                cmd.Parameters.AddWithValue("@identifier", trainingItem.identifier);
                                cmd.Parameters.AddWithValue("@name", trainingItem.name ?? string.Empty);
                                cmd.Parameters.AddWithValue("@status", trainingItem.status ?? string.Empty);
                                // Missing dates become NULL; a missing folder or event group is
                                // stored as the text n/a, so n/a in those columns means absent.
                                cmd.Parameters.AddWithValue("@createdOn", trainingItem.created_on ?? (object)DBNull.Value);
                                cmd.Parameters.AddWithValue("@lastModifiedOn", trainingItem.last_modified_on ?? (object)DBNull.Value);
                                cmd.Parameters.AddWithValue("@folder", trainingItem.folder ?? "n/a");
                                cmd.Parameters.AddWithValue("@eventGroup", trainingItem.event_group ?? "n/a");

                                cmd.ExecuteNonQuery();
                            }
                            // Skips the insert for an item just updated.
                            continue;
                        }

                        using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                        {
                            cmd.CommandText = @"
                                        INSERT INTO [dbo].[tblZen_BoltLMS_TrainingItems]
                                               ([Identifier]
                                               ,[TrainingItemIdentifier]
                                               ,[Name]
                                               ,[Status]
                                               ,[CreatedOn]
                                               ,[LastModifiedOn]
                                               ,[Folder]
                                               ,[EventGroup])
                                         VALUES
                                               (@identifier
                                               ,@trainingItemIdentifier
                                               ,@name
                                               ,@status
                                               ,@createdOn
                                               ,@lastModifiedOn
                                               ,@folder
                                               ,@eventgroup)
                                    ";

                            cmd.Parameters.AddWithValue("@identifier", trainingItem.identifier);
                            // The type string from trainingItemTypes goes into
                            // TrainingItemIdentifier, so every item of one type shares that value.
                            cmd.Parameters.AddWithValue("@trainingItemIdentifier", trainingItemType);
                            cmd.Parameters.AddWithValue("@name", trainingItem.name ?? string.Empty);
                            cmd.Parameters.AddWithValue("@status", trainingItem.status ?? string.Empty);
                            cmd.Parameters.AddWithValue("@createdOn", trainingItem.created_on ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@lastModifiedOn", trainingItem.last_modified_on ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@folder", trainingItem.folder ?? "n/a");
                            cmd.Parameters.AddWithValue("@eventGroup", trainingItem.event_group ?? "n/a");

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                }
            }

        }

        /// <summary>
        /// Connections are opened and disposed inside each method, so there is nothing left to
        /// release here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
