// Plays the app's part: its own models, the stand-in server, sign-in, then a session through SelmeDex.
// Usage: dotnet run --project examples/SelmeDex.Example [database path]
using SelmeDex;
using SelmeDex.Apis.Foresight;
using SQLiteNetExtensions.Attributes;
using System;
using System.IO;
using System.Linq;

// The server listens on a free loopback port chosen when it is built, and the using declaration
// closes its listener when the program ends.
using var server = new SelmeDex.SessionsServer.SessionsServer();
var api = ForesightApi<RangeSession, RangeShot>.Test();
api.client.BaseUrl = new Uri(server.BaseUrl);
api.authenticationCenter.PlayerNeedsAuth += playerId => Console.WriteLine($"player {playerId} must sign in again");

var login = await api.playersApi.Login("ann", "secret", "Example", "Console", "1.0");
Console.WriteLine($"signed in as {login.Username}");

// Without an argument, the file name carries a new GUID, so each run gets a database file of its
// own.
var path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"selmedex-example-{Guid.NewGuid()}.db");
var dex = new SelmeDex<RangeSession, RangeShot>("Example", "Console", "1.0", "example-app", ForesightApiType.Test);
// This is set before any session call, so starting, listing and downloading sessions below all go
// through api's sessions API.
dex.sessionsApi = api.sessionsApi;
dex.Initialize(true, path);
Console.WriteLine($"database: {path}");

// The server checks this token on every call except login and the licence check, so the player
// must carry the one the login returned.
var player = await dex.AddPlayer(new FsxLivePlayer<RangeSession, RangeShot> { PlayerName = login.Username, FSXLiveUsername = login.Username, AuthToken = login.AuthToken, IsOnlineAccount = true }, true);
Console.WriteLine($"player {player.ID} '{player.PlayerName}' is active");

// SessionGUID is the GUID the server created on api/session/start; both server.AddShot and the
// download below find the session by it.
var session = await dex.AddSessionToActivePlayerAndCloud(dex.GetTempSession());
Console.WriteLine($"started '{session.Name}' with server GUID {session.SessionGUID}");

foreach (var club in new[] { "Driver", "7 Iron" })
{
    await dex.AddShotToSessionForActivePlayerAndSyncPool(session, new RangeShot { ClubTypeID = "1", ClubName = club, Created = DateTime.Now });
    // The launch monitor uploads each shot to the server itself.
    server.AddShot(session.SessionGUID, new FSXShotDetails { ClubType = "1", ClubName = club, Created = DateTime.Now });
}
Console.WriteLine($"added shots: {string.Join(", ", session.Shots.Select(s => $"{s.Id} {s.ClubName}"))}");

// ShotsPlayedCount counts only the shots the server holds, which are the ones passed to
// server.AddShot, here two.
foreach (var item in await dex.FetchSessionsOfActivePlayer())
{
    Console.WriteLine($"on the server: '{item.Name}' {item.Guid}, {item.ShotsPlayedCount} shots");
}

var downloaded = await dex.DownloadSession(player, session.SessionGUID);
var stored = await dex.GetSessionsByIdAsync(downloaded.Id);
Console.WriteLine($"downloaded '{stored.Name}' again as local session {stored.Id}: {string.Join(", ", stored.Shots.Select(s => s.ClubName))}");

try
{
    // The local server refuses every licence check with a 403; the catch covers the case where
    // that refusal surfaces as an exception.
    await api.playersApi.CheckFSXLicense(player.AuthToken, response => Console.WriteLine($"licence check answered {(int)response.StatusCode}"));
}
catch (Exception e)
{
    Console.WriteLine($"licence check refused: {e.Message}");
}

public class RangeSession : Session<RangeSession, RangeShot>
{
    [ForeignKey(typeof(FsxLivePlayer<RangeSession, RangeShot>))]
    public override int PlayerForeignKey { get; set; }
}

public class RangeShot : Shot<RangeSession, RangeShot>
{
    /// <summary>
    /// The relationship code finds this key by the session type, so the type named must be
    /// RangeSession or a type it derives from.
    /// </summary>
    [ForeignKey(typeof(RangeSession))]
    public override int SessionForeignKey { get; set; }
}
