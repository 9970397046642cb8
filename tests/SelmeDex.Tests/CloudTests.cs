/*
 * Runs the Foresight cloud client against an in-process SessionsServer, with a test ForesightApi
 * pointed at it and a new local SelmeDex store using that API's sessions client, so store calls
 * that reach the cloud land on the local server. Tests cover sign-in and token use, required
 * caller fields, creating, renaming, deleting, listing and downloading sessions, unknown tokens,
 * offline players, and the shared error handling and JSON helpers.
 */
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Api = SelmeDex.ForesightApi<SelmeDex.Tests.TestSession, SelmeDex.Tests.TestShot>;
using Player = SelmeDex.FsxLivePlayer<SelmeDex.Tests.TestSession, SelmeDex.Tests.TestShot>;

namespace SelmeDex.Tests
{
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server, API and
        /// database; Dispose stops the server afterwards.
        /// </summary>
        readonly SessionsServer.SessionsServer server = new SessionsServer.SessionsServer();
        readonly Api api = Api.Test();
        readonly SelmeDex<TestSession, TestShot> dex = Store.Open(addDefaultPlayer: false);

        public CloudTests()
        {
            // Both steps must happen before any request: the client must target the local server,
            // and the store must send its session calls through this same client.
            api.client.BaseUrl = new Uri(server.BaseUrl);
            dex.sessionsApi = api.sessionsApi;
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Logs in with the store's own caller fields, then stores the returned user as an online
        /// player holding the issued token; passing true makes that player active, which the
        /// session tests rely on.
        /// </summary>
        async Task<Player> SignIn()
        {
            var login = await api.playersApi.Login("ann", "secret", dex.callerApplication, dex.connectionChannel, dex.softwareVersion);
            return await dex.AddPlayer(new Player { PlayerName = login.Username, FSXLiveUsername = login.Username, AuthToken = login.AuthToken, IsOnlineAccount = true }, true);
        }

        async Task<string[]> ServerNames() => (await dex.FetchSessionsOfActivePlayer()).Select(s => s.Name).ToArray();

        [Fact]
        public async Task Login_and_GetInfo_use_the_issued_token()
        {
            var player = await SignIn();

            Assert.Equal("ann", player.FSXLiveUsername);
            Assert.Equal("ann", (await api.playersApi.GetInfo(player)).Username);
            // A token the server never issued is answered with an error whose message asks the
            // user to sign in again.
            player.AuthToken = "not-issued";
            var unknown = await Assert.ThrowsAsync<Exception>(() => api.playersApi.GetInfo(player));
            Assert.Contains("sign in again", unknown.Message);
            // An empty password is turned down with the server's message text.
            var refused = await Assert.ThrowsAsync<Exception>(() => api.playersApi.Login("ann", "", "app", "mobile", "1.0"));
            Assert.Contains("Login and Password are required.", refused.Message);
        }

        [Fact]
        public async Task A_missing_caller_field_is_refused_before_any_request()
        {
            var players = api.playersApi;
            // Each null among caller application, channel and software version raises its own
            // exception type.
            await Assert.ThrowsAsync<CallerApplicationMissingException>(() => players.Login("ann", "secret", null, "mobile", "1.0"));
            await Assert.ThrowsAsync<ConnectionChannelMissingException>(() => players.Login("ann", "secret", "app", null, "1.0"));
            await Assert.ThrowsAsync<SoftwareVersionMissingException>(() => players.Login("ann", "secret", "app", "mobile", null));
        }

        [Fact]
        public async Task The_licence_check_is_refused()
        {
            var player = await SignIn();
            IRestResponse seen = null;

            // The callback receives the raw response, so the test can check that the refusal is a
            // 403 and that the thrown message is the response body.
            var refused = await Assert.ThrowsAsync<Exception>(() => api.playersApi.CheckFSXLicense(player.AuthToken, response => seen = response));

            Assert.Equal(HttpStatusCode.Forbidden, seen.StatusCode);
            Assert.Equal(seen.Content, refused.Message);
        }

        [Fact]
        public async Task A_session_started_in_the_cloud_keeps_the_server_guid()
        {
            await SignIn();

            // The server assigns the GUID, and the local row can then be found by it; the first
            // temp session is named Session 1.
            var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            Assert.NotNull(session.SessionGUID);
            Assert.Equal(session.Id, (await dex.LocalSessions.GetSession(session.SessionGUID)).Id);
            Assert.Equal(new[] { "Session 1" }, await ServerNames());
        }

        [Fact]
        public async Task Updating_a_session_renames_it_on_the_server()
        {
            await SignIn();
            var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            session.Name = "Range day";
            // One call renames both copies: the server list and the local row show the new name.
            await dex.UpdateSessionWithCloud(session);

            Assert.Equal(new[] { "Range day" }, await ServerNames());
            Assert.Equal("Range day", (await dex.GetSessionsByIdAsync(session.Id)).Name);
        }

        [Fact]
        public async Task Deleting_a_session_removes_it_there_and_locally()
        {
            var player = await SignIn();
            var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            // Removal reaches three places: the server, the player's in-memory Sessions list and
            // the local table.
            await dex.DeleteSessionFromActivePlayerAndCloud(session);

            Assert.Empty(await ServerNames());
            Assert.Empty(player.Sessions);
            Assert.Empty(await dex.LocalSessions.GetSessions(player.ID.ToString()));
        }

        [Fact]
        public async Task The_player_s_sessions_are_fetched_from_the_server()
        {
            var player = await SignIn();
            await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());
            await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            Assert.Equal(new[] { "Session 1", "Session 2" }, await ServerNames());
            Assert.Equal(2, (await dex.FetchSessionsOfActivePlayer(player)).Count);
            // With a date one day ahead, the server returns neither of the two sessions.
            Assert.Empty(await api.sessionsApi.GetSessions(player.ID, player.AuthToken, DateTime.Now.AddDays(1)));
        }

        [Fact]
        public async Task Downloading_brings_a_session_down_and_again_replaces_the_local_copy()
        {
            var player = await SignIn();
            // This session is stored only locally; the one below is created straight on the
            // server, so the player starts with one local session and one that exists only
            // remotely.
            await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            var guid = await api.sessionsApi.StartSessionAsync(player.ID, new TestSession { Name = "From the range" }, player.AuthToken, "Range", CancellationToken.None);
            server.AddShot(guid, new FSXShotDetails { ShotID = 1, ClubType = "1", ClubName = "Driver" });

            // The first download adds the remote session to the player's list, giving two, and
            // stores its shot locally.
            var downloaded = await dex.DownloadSession(player, guid);
            Assert.Equal(2, player.Sessions.Count);
            Assert.Equal("Driver", (await dex.GetSessionsByIdAsync(downloaded.Id)).Shots.Single().ClubName);

            server.AddShot(guid, new FSXShotDetails { ShotID = 2, ClubType = "7", ClubName = "7 Iron" });
            // After the server gains a shot, a second download keeps the local Id and list slot
            // and replaces the stored shots, so the table still holds two sessions.
            var again = await dex.DownloadSession(player, guid);
            Assert.Equal(downloaded.Id, again.Id);
            Assert.Same(again, player.Sessions[1]);
            Assert.Equal(new[] { "Driver", "7 Iron" }, (await dex.GetSessionsByIdAsync(again.Id)).Shots.Select(s => s.ClubName));
            Assert.Equal(2, await dex.Database.Table<TestSession>().CountAsync());
        }

        [Fact]
        public async Task An_unknown_token_asks_for_sign_in_and_the_session_is_still_saved()
        {
            // The player is marked online but holds a token the server never issued.
            var player = await dex.AddPlayer(new Player { PlayerName = "Ann", AuthToken = "not-issued", IsOnlineAccount = true }, true);
            int? needsAuth = null;
            api.authenticationCenter.PlayerNeedsAuth += playerId => needsAuth = playerId;

            // The rejected upload raises PlayerNeedsAuth with the player's Id, yet the session is
            // kept locally without a GUID.
            var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            Assert.Equal(player.ID, needsAuth);
            Assert.Null(session.SessionGUID);
            Assert.Equal("Session 1", (await dex.GetSessionsByIdAsync(session.Id)).Name);
        }

        [Fact]
        public async Task An_offline_player_s_session_never_reaches_the_server()
        {
            var player = await SignIn();
            // The valid token stays, so only the cleared flag keeps the session local.
            player.IsOnlineAccount = false;

            var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());

            Assert.Null(session.SessionGUID);
            Assert.Empty(await ServerNames());
            Assert.NotNull(await dex.GetSessionsByIdAsync(session.Id));
        }

        [Fact]
        public void Each_factory_reports_an_unauthorized_player_to_its_own_center()
        {
            foreach (var factoryApi in new[] { Api.Test(), Api.Dev(), Api.Staging(), Api.Production() })
            {
                int? needsAuth = null;
                factoryApi.authenticationCenter.PlayerNeedsAuth += playerId => needsAuth = playerId;
                Assert.Equal("https", factoryApi.client.BaseUrl.Scheme);

                // The handler raises PlayerNeedsAuth for a 401 with the player Id passed in, here
                // 3, but not for a 404.
                factoryApi.errorHandler.OnError(3, new RestResponse { StatusCode = HttpStatusCode.NotFound });
                Assert.Null(needsAuth);
                factoryApi.errorHandler.OnError(3, new RestResponse { StatusCode = HttpStatusCode.Unauthorized });
                Assert.Equal(3, needsAuth);
            }
        }

        [Fact]
        public void Request_bodies_leave_out_nulls_and_replies_are_read()
        {
            var json = NewtonsoftJsonSerializer.Default;

            // The third argument is null, so its property is left out of the JSON.
            Assert.Equal("{\"SessionGuid\":\"g\",\"Name\":\"Range\"}", json.Serialize(new UpdateSessionRequest("g", "Range", null)));
            Assert.Equal("ann", json.Deserialize<GetInfoResponse>(new RestResponse { Content = "{\"Username\":\"ann\"}" }).Username);
            // Success needs both a completed transfer and a 2xx status: 204 completed passes,
            // while 200 timed out and 404 completed fail.
            Assert.True(new RestResponse { StatusCode = HttpStatusCode.NoContent, ResponseStatus = ResponseStatus.Completed }.IsSuccessful());
            Assert.False(new RestResponse { StatusCode = HttpStatusCode.OK, ResponseStatus = ResponseStatus.TimedOut }.IsSuccessful());
            Assert.False(new RestResponse { StatusCode = HttpStatusCode.NotFound, ResponseStatus = ResponseStatus.Completed }.IsSuccessful());
        }
    }
}
