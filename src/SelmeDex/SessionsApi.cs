/*
 * HTTP client for the remote session endpoints, followed by the request and response types it
 * exchanges. Each method checks its arguments and sends the auth token in an Authorization header.
 * On failure each method calls onError and then throws; DeleteSession instead returns the body
 * when there is one. onError is invoked without a null check, so callers must supply it.
 * StartSessionAsync returns the server's session id from a response header, and GetSessions and
 * GetSessionByGuid return deserialized bodies.
 */
using SelmeDex.Models;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeDex
{
    public class SessionsApi<TSessionModel, TShotModel> : ISessionsApi<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        private RestClient client;
        /// <summary>
        /// The private constructor keeps instances from being made without a RestClient.
        /// </summary>
        private SessionsApi() { }

        public SessionsApi(RestClient client)
        {
            this.client = client;
        }

        public async Task<string> StartSessionAsync(TSessionModel session, string authToken, string location, CancellationToken cancellationToken, Action<IRestResponse> onError)
        {

            // The request is built before validation, so a null argument still throws before
            // anything is sent.
            RestRequest request = new RestRequest("api/session/start", Method.POST);

            if (session == null)
            {
                throw new Exception("session cannot be null");
            }
            if (location == null)
            {
                throw new Exception("location cannot be null");
            }
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            // Only location and name are sent; Comment stays null and is omitted by the default
            // serializer.
            SessionStartRequest start = new SessionStartRequest(location, session.Name);

            request.AddJsonBody(start);

            // This await has no ConfigureAwait(false), unlike the other calls, so it resumes on
            // the captured context.
            IRestResponse<string> response = await client.ExecuteTaskAsync<string>(request, cancellationToken);

            if (response.IsSuccessful())
            {
                // The new id comes from the FS-SessionID header; First throws if a successful
                // response lacks that header.
                var sessionID = response.Headers
                     .Where(x => x.Name == "FS-SessionID")
                     .Select(x => (string)x.Value)
                     .First();
                return sessionID;
            }
            else
            {
                onError(response);
                throw new Exception(response.Content);
            }
        }


        public async Task<List<SessionResultItem>> GetSessions(String authToken, DateTime startDate, Action<IRestResponse> onError)
        {
            RestRequest request = new RestRequest("api/session/user", Method.GET);

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;
            // DateTime.ToString() uses the current culture's format, so the query value depends on
            // the device locale.
            request.AddQueryParameter("startDate", startDate.ToString());

            IRestResponse<SessionsGetUsersResponse> response = await client.ExecuteTaskAsync<SessionsGetUsersResponse>(request).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                // Sessions has no initializer, so this is null when the body omits the list.
                return response.Data.Sessions;
            }
            else
            {
                onError(response);
                throw new Exception(response.ErrorMessage ?? response.Content);
            }
        }

        public async Task<GetSessionByGuidResponse> GetSessionByGuid(String authToken, String guid, Action<IRestResponse> onError)
        {

            if (guid == null)
            {
                // ArgumentNullException's string constructor takes a parameter name, so this text
                // ends up in ParamName.
                throw new ArgumentNullException(" session guid cannot be null");
            }
            if (authToken == null)
            {
                throw new ArgumentNullException(" auth token cannot be null");
            }

            RestRequest request = new RestRequest("api/session", Method.GET);

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);

            var meme = JsonConvert.SerializeObject(new GetSessionRequest(guid));

            // On this GET the GUID travels only as the sessionGuid query parameter.
            request.AddQueryParameter("sessionGuid", guid);

            IRestResponse<GetSessionByGuidResponse> response = await client.ExecuteTaskAsync<GetSessionByGuidResponse>(request).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                return response.Data;
            }
            else
            {
                onError(response);
                throw new Exception(response.ErrorMessage ?? response.Content);
            }
        }

        public async Task<string> DeleteSession(String guid, String authToken, CancellationToken cancellationToken, Action<IRestResponse> onError)
        {

            if (guid == null)
            {
                throw new ArgumentNullException(" session guid cannot be null");
            }
            if (authToken == null)
            {
                throw new ArgumentNullException(" auth token cannot be null");
            }
            
            // The GUID is sent in a JSON body on the DELETE, not in the URL.
            RestRequest request = new RestRequest("api/session", Method.DELETE);

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            DeleteSessionByGuidRequest jsonBody = new DeleteSessionByGuidRequest(guid);
            request.AddJsonBody(jsonBody);

            IRestResponse<String> response = await client.ExecuteTaskAsync<string>(request, cancellationToken).ConfigureAwait(false);

            // A non-success response that has a body returns that body without calling onError, so
            // callers must compare against "Success".
            if (response.IsSuccessful())
            {
                return "Success";
            }
            else if (response.Content != null)
            {
                return response.Content;
            }
            else
            {
                // onError and the throw happen only when the failed response has no body.
                onError(response);
                throw new Exception(response.ErrorMessage.ToString());
            }
        }

        public async Task UpdateSession(String sessionGuid, String name, String notes, String authToken, CancellationToken cancellationToken, Action<IRestResponse> onError)
        {
            if (sessionGuid == null)
            {
                throw new ArgumentNullException(" session guid cannot be null");
            }
            if (authToken == null)
            {
                throw new ArgumentNullException(" auth token cannot be null");
            }

            RestRequest request = new RestRequest("api/session/update", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            // notes is sent as the Comment field; a null name or notes is omitted from the JSON.
            UpdateSessionRequest jsonBody = new UpdateSessionRequest(sessionGuid, name, notes);
            request.AddJsonBody(jsonBody);

            IRestResponse<String> response = await client.ExecuteTaskAsync<string>(request, cancellationToken).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                return;
            }
            else
            {
                onError(response);
                throw new Exception(response.ErrorMessage ?? response.Content);
            }
        }
    }

    /// <summary>
    /// Holds a delete response body as a string.
    /// </summary>
    public class DeleteSessionByGuidResponse
    {
        public String Content { get; set; }
    }

    /// <summary>
    /// The lowercase property becomes the JSON key "sessionGuid".
    /// </summary>
    public class DeleteSessionByGuidRequest
    {
        public String sessionGuid { get; set; }

        public DeleteSessionByGuidRequest(String guid)
        {
            this.sessionGuid = guid;
        }
    }

    public class UpdateSessionRequest
    {
        public String SessionGuid { get; set; }
        public String Name { get; set; }
        public String Comment { get; set; }

        public UpdateSessionRequest(String guid, String name, String comment)
        {
            this.SessionGuid = guid;
            this.Name = name;
            this.Comment = comment;
        }
    }

    public class GetSessionRequest
    {
        public String SessionGuid { get; set; }

        public GetSessionRequest(String guid)
        {
            this.SessionGuid = guid;

        }
    }

    public class GetSessionByGuidRequest
    {
        public String SessionGuid { get; set; }

        public GetSessionByGuidRequest(String guid)
        {
            this.SessionGuid = guid;
        }
    }

    /// <summary>
    /// Body of GetSessionByGuid; Shots starts empty so it is not null when the server omits it.
    /// </summary>
    public class GetSessionByGuidResponse
    {
        public String Guid { get; set; }
        public String Name { get; set; }
        public String Comment { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Ended is not nullable here, unlike in SessionResultItem, so a missing value deserializes
        /// to DateTime.MinValue.
        /// </summary>
        public DateTime Ended { get; set; }
        public int AppModuleID { get; set; }
        public String AppModuleName { get; set; }
        public List<FSXShotDetails> Shots { get; set; } = new List<FSXShotDetails>();

    }

    /// <summary>
    /// One shot from the server, with ball, club and putt measurements held in nested objects.
    /// </summary>
    public class FSXShotDetails
    {
        public int ShotID { get; set; }
        public int UserID { get; set; }
        public String Username { get; set; }
        public String ClubType { get; set; }
        public String ClubName { get; set; }
        public String BallType { get; set; }
        public String BallName { get; set; }
        public String ShotType { get; set; }
        public DateTime Created { get; set; }
        public BallData ShotData { get; set; }
        public ClubData ClubData { get; set; }
        public PuttBallData PuttData { get; set; }
    }


    /// <summary>
    /// One summary row from the user's session list; Ended is null for a session that has no end
    /// time.
    /// </summary>
    public class SessionResultItem
    {
        public String Guid { get; set; }
        public String Name { get; set; }
        public String Comment { get; set; }
        public int ShotsPlayedCount { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Ended { get; set; }
        public int AppModuleID { get; set; }
        public String AppModuleName { get; set; }
    }

    /// <summary>
    /// Envelope returned by api/session/user, holding the count and the summary list.
    /// </summary>
    public class SessionsGetUsersResponse
    {
        public int Count { get; set; }
        public List<SessionResultItem> Sessions { get; set; }
    }

    internal class SessionGetUsersRequest
    {
        public string startDate { get; set; }

        public SessionGetUsersRequest(string startDate)
        {
            this.startDate = startDate;
        }
    }

    /// <summary>
    /// Body sent to api/session/start; Comment is never set by the constructor.
    /// </summary>
    internal class SessionStartRequest
    {
        public string Location { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }

        public SessionStartRequest(string Location, string name)
        {
            this.Location = Location;
            Name = name;
        }
    }

}
