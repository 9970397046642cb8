/*
 * Tests the local SQLite side of SelmeDex, each on a new temp database. It covers the default
 * player and the active-player choice across reopenings, player and session storage, session and
 * default-player numbering, shot handling, counts and history queries, and upkeep updates that run
 * raw SQL over tables the app itself owns. Opening the same path again is how a restart is tested.
 */
using SelmeDex.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Player = SelmeDex.FsxLivePlayer<SelmeDex.Tests.TestSession, SelmeDex.Tests.TestShot>;

namespace SelmeDex.Tests
{
    public class LocalStoreTests
    {
        [Fact]
        public void Initialize_creates_the_store_with_a_default_player()
        {
            var path = Store.NewPath();
            var dex = Store.Open(path);

            // With the default flag on, Initialize adds Player 1 and makes it active.
            Assert.Equal("Player 1", dex.activeDataManager.ActivePlayer.PlayerName);
            Assert.Single(dex.players);
            // True for the file just created, false for a path with no file.
            Assert.True(dex.IsAnExistingUnencryptedDatabase(path));
            Assert.False(dex.IsAnExistingUnencryptedDatabase(path + ".missing"));
        }

        [Fact]
        public async Task Restart_finds_the_saved_player_else_the_first_stored()
        {
            var path = Store.NewPath();
            var dex = Store.Open(path, addDefaultPlayer: false);
            // Without the default player, nothing is active until a player is chosen.
            Assert.Null(dex.activeDataManager.ActivePlayer);
            var ann = await dex.AddPlayer(new Player { PlayerName = "Ann" }, false);
            var bob = await dex.AddPlayer(new Player { PlayerName = "Bob" }, false);

            // Adding with false picks no player, so on reopening the first stored player, Ann, is
            // loaded.
            Assert.Equal(ann.ID, Store.Open(path, false).activeDataManager.ActivePlayer.ID);
            // SetActivePlayer saves the choice, so a reopen loads Bob.
            await dex.SetActivePlayer(bob);
            Assert.Equal(bob.ID, Store.Open(path, false).activeDataManager.ActivePlayer.ID);
            // Rewrites only the saved selection: the live active player stays Bob, while the next
            // reopen loads Ann.
            await dex.UpdateCurrentPlayerSelectionPlayerID(ann.ID);
            Assert.Same(bob, dex.activeDataManager.ActivePlayer);
            Assert.Equal(ann.ID, Store.Open(path, false).activeDataManager.ActivePlayer.ID);
        }

        [Fact]
        public async Task Players_are_added_updated_found_and_removed()
        {
            var dex = Store.Open();
            var first = dex.activeDataManager.ActivePlayer;
            var bob = await dex.AddPlayer(new Player { PlayerName = "Bob", FSXLiveUsername = "bob" }, true);
            Assert.Same(bob, dex.activeDataManager.ActivePlayer);

            bob.PlayerName = "Robert";
            bob.Licenses.Add("Range");
            // UpdatePlayer writes the new name and licence list; the three fetches and the
            // in-memory players list then agree, and an unknown Id or username gives null.
            await dex.UpdatePlayer(bob);
            Assert.Equal("Robert", (await dex.FetchPlayerByUsername("bob")).PlayerName);
            Assert.Equal("Robert", (await dex.FetchPlayerById(bob.ID)).PlayerName);
            Assert.Equal("Robert", (await dex.FetchPlayer(bob)).PlayerName);
            Assert.Null(await dex.FetchPlayerById(999));
            Assert.Null(await dex.FetchPlayerByUsername("nobody"));
            Assert.Equal(new[] { "Range" }, dex.players.Single(p => p.ID == bob.ID).Licenses);
            Assert.Equal(2, dex.playersQuick.Count);
            // A Range licence alone does not count as an FSX licence.
            Assert.False(dex.CheckIfAnyPlayersHaveFSXLicense());

            // Removing the active player falls back to the remaining one, both in the active slot
            // and in the players list.
            await dex.RemovePlayer(bob);
            Assert.Equal(first.ID, dex.activeDataManager.ActivePlayer.ID);
            Assert.Equal(first.ID, dex.players.Single().ID);
        }

        [Fact]
        public async Task Default_players_take_the_next_free_name()
        {
            var dex = Store.Open();
            await dex.AddPlayer(new Player { PlayerName = "Player 3" }, false);

            // With Player 1 and Player 3 stored, the new default is Player 4, not the unused
            // Player 2; without an argument it is not made active.
            var added = await dex.AddDefaultPlayer();

            Assert.Equal("Player 4", added.PlayerName);
            Assert.Equal("Player 1", dex.activeDataManager.ActivePlayer.PlayerName);
        }

        [Fact]
        public async Task Sessions_are_numbered_stored_and_found()
        {
            var dex = Store.Open();
            var player = dex.activeDataManager.ActivePlayer;
            // The first temp session gets number 1 and the name Session 1.
            var first = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            var jump = new TestSession { Name = "Jump", SessionId = 5, PlayerID = player.ID.ToString(), SessionGUID = "guid-5" };
            // With autoSessionId false, the given SessionId of 5 is kept.
            await dex.AddSessionToActivePlayerAndSyncPool(jump, autoSessionId: false);

            var next = dex.GetTempSession();
            // Numbering continues one past the highest number, 5, not from the count of sessions.
            Assert.Equal("Session 6", next.Name);
            await dex.AddSessionToActivePlayerAndSyncPool(next);
            Assert.Equal(new[] { 1, 5, 6 }, player.Sessions.Select(s => s.SessionId));
            Assert.Equal("Session 1", (await dex.GetSessionsByIdAsync(first.Id)).Name);

            var store = dex.LocalSessions;
            Assert.Equal(3, (await store.GetSessions(player.ID.ToString())).Count);
            // Lookup by GUID returns the stored row; after deleting by GUID, the same lookup
            // throws InvalidOperationException instead of returning null.
            Assert.Equal(jump.Id, (await store.GetSession("guid-5")).Id);
            await store.DeleteSessionByGuidAsync("guid-5");
            Assert.Equal(2, (await store.GetSessions(player.ID.ToString())).Count);
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetSession("guid-5"));
        }

        [Fact]
        public async Task Shots_are_added_updated_and_deleted()
        {
            var dex = Store.Open();
            var session = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            var first = new TestShot { ClubTypeID = "1" };
            var second = new TestShot { ClubTypeID = "1" };
            await dex.AddShotToSessionForActivePlayerAndSyncPool(session, first);
            await dex.AddShotToSessionForActivePlayerAndSyncPool(session, second);
            // Club data goes to the session's last shot, here second, which is why only stored[1]
            // has it afterwards.
            await dex.AddClubDataToLastShotSyncPool(new ClubData(), session);
            second.ClubName = "Driver";
            await dex.UpdateShot(second);

            var stored = (await dex.GetSessionsByIdAsync(session.Id)).Shots;
            Assert.Equal(new[] { first.Id, second.Id }, stored.Select(s => s.Id));
            Assert.Equal("Driver", stored[1].ClubName);
            Assert.NotNull(stored[1].ClubData);
            Assert.Null(stored[0].ClubData);
            // Sets the first shot's ClubData from a JSON string and reports one changed row.
            Assert.Equal(1, await dex.UpdateShotsClubData(first.Id, "{}"));
            Assert.NotNull((await dex.GetSessionsByIdAsync(session.Id)).Shots[0].ClubData);

            dex.activeDataManager.ActiveShot = second;
            // Deleting the active shot moves the selection to the shot left in the session.
            await dex.DeleteShotFromActivePlayerSyncPool(second);
            Assert.Same(first, dex.activeDataManager.ActiveShot);
            Assert.Equal(new[] { first.Id }, (await dex.GetSessionsByIdAsync(session.Id)).Shots.Select(s => s.Id));
        }

        [Fact]
        public async Task A_shot_without_club_type_is_refused()
        {
            var dex = Store.Open();
            var session = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());

            // A shot with no ClubTypeID is refused before anything is added, both in memory and in
            // the table.
            await Assert.ThrowsAsync<Exception>(() => dex.AddShotToSessionForActivePlayerAndSyncPool(session, new TestShot()));

            Assert.Empty(session.Shots);
            Assert.Empty((await dex.GetSessionsByIdAsync(session.Id)).Shots);
        }

        [Fact]
        public async Task Session_figures_and_history()
        {
            var dex = Store.Open();
            var player = dex.activeDataManager.ActivePlayer;
            var played = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            var pending = dex.GetTempSession();
            pending.NeedToUpload = true;
            await dex.AddSessionToActivePlayerAndSyncPool(pending);
            // Passing true makes the new default player active, so the next session belongs to it.
            var other = await dex.AddDefaultPlayer(true);
            await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());

            Assert.Equal(2, await dex.GetSessionsCountByPlayerId(player.ID));
            var counts = await dex.GetAllPlayersSessionCountAsync();
            Assert.Equal(new[] { (player.ID, 2), (other.ID, 1) }, counts.OrderBy(c => c.PlayerId).Select(c => (c.PlayerId, c.Count)));
            // Only sessions flagged NeedToUpload are counted, overall and per player.
            Assert.Equal(1, await dex.GetSessionsNeedToUploadCount());
            Assert.Equal(1, await dex.GetSessionsNeedToUploadByPlayerId(player.ID));
            Assert.Equal(0, await dex.GetSessionsNeedToUploadByPlayerId(other.ID));
            Assert.Equal(pending.Id, (await dex.GetSessionsNeedToUpload()).Single().Id);

            // The app's own ShotGroup table, which the history joins.
            await dex.Database.ExecuteAsync("CREATE TABLE ShotGroup (Id INTEGER PRIMARY KEY, SessionForeignKey INTEGER, TagsJson TEXT, ClubName TEXT)");
            // One group for the played session; the history query joins it with the session and
            // its player, giving one row that carries the group's club name and tag JSON.
            await dex.Database.ExecuteAsync("INSERT INTO ShotGroup (SessionForeignKey, TagsJson, ClubName) VALUES (?, ?, ?)", played.Id, "[\"warm-up\"]", "7 Iron");
            var row = Assert.Single(await dex.GetSessionsForHistorySessionAsync());
            Assert.Equal((played.Id, player.ID, "Player 1", "7 Iron", "[\"warm-up\"]"), (row.Id, row.PlayerId, row.PlayerName, row.ClubName, row.TagsJson));
        }

        [Fact]
        public async Task Session_upkeep()
        {
            var dex = Store.Open();
            var player = dex.activeDataManager.ActivePlayer;
            var empty = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            var played = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());
            await dex.AddShotToSessionForActivePlayerAndSyncPool(played, new TestShot { ClubTypeID = "1" });
            var deleted = await dex.AddSessionToActivePlayerAndSyncPool(dex.GetTempSession());

            // Returns the number of rows changed: 1 for a stored session, 0 for an unknown Id.
            Assert.Equal(1, await dex.UpdateStarredStatusAsync(played.Id, true));
            Assert.Equal(0, await dex.UpdateStarredStatusAsync(999, true));
            Assert.True((await dex.GetSessionsByIdAsync(played.Id)).Starred);
            await dex.DeleteSessionByIdAsync(deleted.Id);
            // Removes sessions with no shots, so of the three only the played one remains after
            // the explicit delete.
            await dex.DeleteEmptySessionsForAllPlayers();
            Assert.Equal(new[] { played.Id }, (await dex.LocalSessions.GetSessions(player.ID.ToString())).Select(s => s.Id));

            var ticks = played.Created;
            played.Created = "2024-01-02T03:04:05";
            await dex.LocalSessions.UpdateSession(played);
            // Rewrites the Created text in the named table as the string form of the DateTime
            // ticks for the same moment.
            await dex.ConvertSessionCreateDateTimeToTicksAsync(nameof(TestSession));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5).Ticks.ToString(), (await dex.GetSessionsByIdAsync(played.Id)).Created);

            // Moves sessions whose player field matches the old Id to player 42; only the played
            // session is left, so one row changes and its foreign key follows.
            Assert.Equal(1, await dex.UpdateSessionPlayerValues(nameof(TestSession), player.ID.ToString(), 42));
            Assert.Equal(1, await dex.GetSessionsCountByPlayerId(42));
            Assert.Equal(42, (await dex.GetSessionsByIdAsync(played.Id)).PlayerForeignKey);

            // The app's own PerformanceShot table.
            await dex.Database.ExecuteAsync("CREATE TABLE PerformanceShot (Id INTEGER PRIMARY KEY, ShotGroupForeignKey INTEGER)");
            await dex.Database.ExecuteAsync("INSERT INTO PerformanceShot (ShotGroupForeignKey) VALUES (7), (7), (8)");
            // Repoints PerformanceShot rows from group 7 to group 9; the returned count of 2
            // matches the rows that had 7.
            Assert.Equal(2, await dex.UpdatePerformanceShotShotGroupForeignKey(7, 9));
            Assert.Equal(2, await dex.Database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM PerformanceShot WHERE ShotGroupForeignKey = 9"));
        }
    }
}
