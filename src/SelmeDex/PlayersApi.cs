/*
 * Wraps the account and licensing HTTP endpoints on a shared RestClient. Login posts credentials
 * and returns the token taken from the FS-Authorization-Token response header. The other calls
 * send that token back in an Authorization header with a "FS-Authorization-Token " prefix, so
 * Login has to succeed first. Every method builds a POST request that serializes with
 * NewtonsoftJsonSerializer.Default and awaits ExecuteTaskAsync with ConfigureAwait(false). On a
 * non-success response, Logout returns the body and the other methods throw.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SelmeDex
{
    /// <summary>
    /// The type parameters only type the FsxLivePlayer argument of GetInfo and the internal
    /// CheckFSXLicense overload.
    /// </summary>
    public class PlayersApi<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        private RestClient client;

        public PlayersApi(RestClient client)
        {
            this.client = client;
        }

        public async Task<LoginResponse> Login(string login, string password, string callerApplication, string connectionChannel, string softwareVersion)
        {
            // Only the three client-identifying arguments are checked before any network call;
            // login and password may be null and are sent as-is.
            if (callerApplication == null)
            {
                throw new CallerApplicationMissingException("");
            }
            if (connectionChannel == null)
            {
                throw new ConnectionChannelMissingException("");
            }
            if (softwareVersion == null)
            {
                throw new SoftwareVersionMissingException("");
            }

            var request = new RestRequest("api/account/login", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            var jsonBody = new LoginBody
            {
                Login = login,
                Password = password,
                CallerApplication = callerApplication,
                ConnectionChannel = connectionChannel,
                SoftwareVersion = softwareVersion
            };

            request.AddJsonBody(jsonBody);

            // RestSharp will return a 401 if the username password is incorrect.
            // It won't throw an error so don't wrap in try catch
            IRestResponse response = await client.ExecuteTaskAsync(request).ConfigureAwait(false);
            // Writes the outcome to the console on every login attempt.
            System.Console.WriteLine("Login2 success = {0}", response.IsSuccessful());
            if (response.IsSuccessful())
            {
                // The token arrives in a response header, not in the body.
                var authHeader = response.Headers.FirstOrDefault(t => t.Name == "FS-Authorization-Token");
                String authToken = authHeader.Value.ToString();
                // The body carries the username as a JSON string, so its quotes are stripped: a
                // body of "jdoe" with quotes becomes jdoe.
                return new LoginResponse()
                {
                    AuthToken = authToken,
                    Username = response.Content.Replace("\"", "")
                };
            }
            else
            {
                // A non-null body always wins, so the ErrorMessage branches below run only when
                // Content is null.
                var apiMessage = response.Content;
                if (apiMessage != null)
                {
                    throw new Exception(apiMessage);
                }
                var message = response.ErrorMessage;
                if (message != null)
                {
                    // Known server validation texts are mapped to typed exceptions; any other
                    // transport message becomes a plain Exception.
                    if (message.Contains("The CallerApplication field is required."))
                    {
                        throw new CallerApplicationMissingException(message);
                    }
                    else if (message.Contains("The ConnectionChannel field is required."))
                    {
                        throw new ConnectionChannelMissingException(message);
                    }
                    else
                    {
                        throw new Exception(response.ErrorMessage.ToString());
                    }
                }
                else
                {
                    // Reached when both Content and ErrorMessage are null, giving an exception
                    // with no message.
                    throw new Exception();

                }
            }

        }


        /// <summary>
        /// Sends the player's FSXLiveUsername and token, and returns the deserialized
        /// GetInfoResponse on success.
        /// </summary>
        public async Task<GetInfoResponse> GetInfo(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            var request = new RestRequest("api/account/getuserinfo", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + player.AuthToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            var jsonBody = new GetInfoRequest
            {
                username = player.FSXLiveUsername
            };

            request.AddJsonBody(jsonBody);

            IRestResponse<GetInfoResponse> response = await client.ExecuteTaskAsync<GetInfoResponse>(request).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                return response.Data;
            }
            else
            {
                // The transport error text is preferred, with the response body as the fallback.
                throw new Exception(response.ErrorMessage ?? response.Content);
            }
        }

        /// <summary>
        /// This overload invokes OnError without a null check, so callers must pass a delegate; the
        /// public overload takes a raw token and makes OnError optional.
        /// </summary>
        internal async Task<List<string>> CheckFSXLicense(FsxLivePlayer<TSessionModel, TShotModel> player, Action<IRestResponse> OnError)
        {
            var request = new RestRequest("api/licensing/checklicenses", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + player.AuthToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            // No body is sent; the token alone identifies whose licenses are listed.
            IRestResponse<List<string>> response = await client.ExecuteTaskAsync<List<string>>(request).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                return response.Data;
            }
            else
            {
                OnError(response);
                throw new Exception(response.Content);
            }
        }

        public async Task<List<String>> CheckFSXLicense(String authToken, Action<IRestResponse> OnError = null)
        {
            var request = new RestRequest("api/licensing/checklicenses", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            IRestResponse<List<string>> response = await client.ExecuteTaskAsync<List<string>>(request).ConfigureAwait(false);

            if (response.IsSuccessful())
            {
                return response.Data;
            }
            else
            {
                OnError?.Invoke(response);
                throw new Exception(response.Content);
            }
        }

        /// <summary>
        /// Unlike the other calls, Logout reports failure mostly through its return value rather
        /// than by throwing.
        /// </summary>
        internal async Task<String> Logout(String authToken)
        {
            // Rejects a null token before building the request.
            if (authToken == null)
            {
                throw new Exception("auth token is not null");
            }

            var request = new RestRequest("api/account/logout", Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "FS-Authorization-Token " + authToken);
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;

            IRestResponse<String> respsonse = await client.ExecuteTaskAsync<string>(request).ConfigureAwait(false);
            if (respsonse.IsSuccessful())
            {
                return respsonse.Content;
            }
            else if (respsonse.Content != null)
            {
                return respsonse.Content;
            }
            else
            {
                // Throws only when the call failed and there is no body at all.
                throw new Exception(respsonse.ErrorMessage);
            }
        }

        /// <summary>
        /// Result of Login: the header token plus the quote-stripped username.
        /// </summary>
        public class LoginResponse
        {
            public string AuthToken;
            public string Username;
        }

        /// <summary>
        /// Serialized as the login request body; any null field is omitted by the default
        /// serializer.
        /// </summary>
        public class LoginBody
        {
            public string Login;
            public string Password;
            public string CallerApplication;
            public string ConnectionChannel;
            public string SoftwareVersion;
        };

        /// <summary>
        /// The lowercase field name becomes the JSON key "username".
        /// </summary>
        public class GetInfoRequest
        {
            public string username;
        };

    }

}
