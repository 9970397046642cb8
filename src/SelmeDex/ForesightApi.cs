/*
 * Builds a REST client for the sessions and players endpoints of one deployment environment. The
 * four static factories differ only in base URL. Each one creates an instance, points the
 * instance's RestClient at the environment, and installs an error handler. That handler's callback
 * passes a player id to the same instance's AuthenticationCenter through NotifyPlayerNeedsAuth. An
 * instance built with the public constructor gets JSON handling but has no base URL and a null
 * errorHandler.
 */
using SelmeDex.Apis;
using SelmeDex.Models;
using SelmeDex.Notification;
using RestSharp;
using System;

namespace SelmeDex
{
    public class ForesightApi<TSessionModel, TShotModel> where TSessionModel : Session<TSessionModel, TShotModel>, new()
                                                         where TShotModel : Shot<TSessionModel, TShotModel>, new() {
        private const string TEST_BASE_URL = "https://test.sessions-api.example/";
        private const string DEV_BASE_URL = "https://dev.sessions-api.example/";
        private const string STAGING_BASE_URL = "https://staging.sessions-api.example/";
        private const string PRODUCTION_BASE_URL = "https://api.sessions-api.example/";
        public ForesightAPIErrorHandler errorHandler;

        public static ForesightApi<TSessionModel, TShotModel> Test() {
            ForesightApi<TSessionModel, TShotModel> api = new ForesightApi<TSessionModel, TShotModel>();
            api.client.BaseUrl = new Uri(TEST_BASE_URL);
            // The lambda captures api, so it uses whatever authenticationCenter the instance holds
            // when the handler fires, not the one present when the lambda was created.
            api.errorHandler = new ForesightAPIErrorHandler((playerId) => {
                api.authenticationCenter.NotifyPlayerNeedsAuth(playerId);
            });
            return api;
        }

        public static ForesightApi<TSessionModel, TShotModel> Dev() {
            ForesightApi<TSessionModel, TShotModel> api = new ForesightApi<TSessionModel, TShotModel>();
            api.client.BaseUrl = new UriBuilder(DEV_BASE_URL).Uri;
            api.errorHandler = new ForesightAPIErrorHandler((playerId) => {
                api.authenticationCenter.NotifyPlayerNeedsAuth(playerId);
            });
            return api;
        }

        public static ForesightApi<TSessionModel, TShotModel> Staging() {
            ForesightApi<TSessionModel, TShotModel> api = new ForesightApi<TSessionModel, TShotModel>();
            api.client.BaseUrl = new UriBuilder(STAGING_BASE_URL).Uri;
            api.errorHandler = new ForesightAPIErrorHandler((playerId) => {
                api.authenticationCenter.NotifyPlayerNeedsAuth(playerId);
            });
            return api;
        }

        public static ForesightApi<TSessionModel, TShotModel> Production() {
            ForesightApi<TSessionModel, TShotModel> api = new ForesightApi<TSessionModel, TShotModel>();
            api.client.BaseUrl = new Uri(PRODUCTION_BASE_URL);
            api.errorHandler = new ForesightAPIErrorHandler((playerId) => {
                api.authenticationCenter.NotifyPlayerNeedsAuth(playerId);
            });
            return api;
        }

        public RestClient client = new RestClient();        
        public AuthenticationCenter authenticationCenter = new AuthenticationCenter();

        public ForesightApi() {
            // Field initializers run before the constructor body, so client already exists at this
            // point. Responses with the application/json content type are deserialized with the
            // shared Newtonsoft-based serializer.
            client.AddHandler("application/json", () => NewtonsoftJsonSerializer.Default);
        }

        /// <summary>
        /// Both hand on this client; sessionsApi reports failed calls to errorHandler.
        /// </summary>
        public ISessionsWithAuthCenter<TSessionModel, TShotModel> sessionsApi => new SessionsWithAuthCenter<TSessionModel, TShotModel>(new SessionsApi<TSessionModel, TShotModel>(client), errorHandler);
        /// <summary>
        /// Every read of playersApi or sessionsApi builds a new wrapper around the same client, so
        /// the wrappers share its base URL and handlers. Unlike sessionsApi, playersApi receives no
        /// error handler.
        /// </summary>
        public PlayersApi<TSessionModel, TShotModel> playersApi => new PlayersApi<TSessionModel, TShotModel>(client);
    }
}
