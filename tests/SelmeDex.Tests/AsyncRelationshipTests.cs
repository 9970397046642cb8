/*
 * Exercises the async SQLite-Net Extensions helpers on the SelmeDex connection with the test
 * models: inserting whole object graphs, reading them back recursively or one level deep, loading
 * single relationships onto plain rows, and replacing or deleting with or without cascading to
 * shots. Each test opens its own new database file.
 */
using SelmeDex.Models;
using SQLite;
using SQLiteNetExtensionsAsync.Extensions;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Player = SelmeDex.FsxLivePlayer<SelmeDex.Tests.TestSession, SelmeDex.Tests.TestShot>;

namespace SelmeDex.Tests
{
    public class AsyncRelationshipTests
    {
        // The connection SelmeDex opens, with the tables Initialize creates.
        static SQLiteAsyncConn Open() => Store.Open(addDefaultPlayer: false).Database;

        /// <summary>
        /// Builds an unsaved session holding one shot; the empty ClubData lets the recursive read
        /// show that nested data comes back.
        /// </summary>
        static TestSession SessionWithShot(string name)
        {
            var session = new TestSession { Name = name };
            session.Shots.Add(new TestShot { ClubTypeID = "1", ClubData = new ClubData() });
            return session;
        }

        [Fact]
        public async Task Reads_fill_relationships_recursively_or_one_level()
        {
            var conn = Open();
            var session = SessionWithShot("S");
            var player = new Player { PlayerName = "Ann", Licenses = { "Range" }, Sessions = { session } };
            // A recursive insert stores the player, session and shot, and fills the shot's foreign
            // key with the new session Id.
            await conn.InsertWithChildrenAsync(player, true);
            Assert.Equal(session.Id, session.Shots[0].SessionForeignKey);

            // A recursive get loads down to ClubData and links the shot back to the very session
            // object it was loaded under.
            var deep = await conn.GetWithChildrenAsync<Player>(player.ID, true);
            var deepShot = deep.Sessions.Single().Shots.Single();
            Assert.NotNull(deepShot.ClubData);
            Assert.Same(deep.Sessions[0], deepShot.session);
            // A non-recursive read fills only the first level: licences and sessions arrive, but
            // those sessions' shots stay empty.
            var shallow = (await conn.GetAllWithChildrenAsync<Player>(p => p.PlayerName == "Ann")).Single();
            Assert.Equal(new[] { "Range" }, shallow.Licenses);
            Assert.Equal(session.Id, shallow.Sessions.Single().Id);
            Assert.Empty(shallow.Sessions[0].Shots);
            // Find gives null for an Id with no row.
            Assert.Null(await conn.FindWithChildrenAsync<Player>(999));
            Assert.Equal(player.ID, (await conn.FindWithChildrenAsync<Player>(player.ID)).ID);

            // Rows from a plain Get carry no relationships; they are filled afterwards one
            // property at a time, by name or by expression, or all at once recursively.
            var shotRow = await conn.GetAsync<TestShot>(deepShot.Id);
            await conn.GetChildAsync(shotRow, nameof(TestShot.session));
            Assert.Equal(session.Id, shotRow.session.Id);
            var sessionRow = await conn.GetAsync<TestSession>(session.Id);
            await conn.GetChildAsync(sessionRow, s => s.Shots);
            Assert.Equal(deepShot.Id, sessionRow.Shots.Single().Id);
            var playerRow = await conn.GetAsync<Player>(player.ID);
            await conn.GetChildrenAsync(playerRow, true);
            Assert.Single(playerRow.Sessions.Single().Shots);
        }

        [Fact]
        public async Task Insert_or_replace_inserts_new_rows_and_replaces_stored_ones()
        {
            var conn = Open();
            var a = SessionWithShot("A");
            var b = SessionWithShot("B");
            await conn.InsertOrReplaceWithChildrenAsync(a, true);
            await conn.InsertOrReplaceWithChildrenAsync(b, true);
            Assert.NotEqual(a.Id, b.Id);
            a.Name = "A2";
            // Replacing a session whose Id is set overwrites the stored row instead of adding one,
            // so A becomes A2.
            await conn.InsertOrReplaceWithChildrenAsync(a, true);
            await conn.InsertOrReplaceAllWithChildrenAsync(new[] { new TestSession { Name = "C" }, b }, true);
            await conn.InsertAllWithChildrenAsync(new[] { new TestSession { Name = "D" } });

            Assert.Equal(new[] { "A2", "B", "C", "D" }, (await conn.Table<TestSession>().ToListAsync()).Select(s => s.Name).OrderBy(n => n));
            // Only the shots of A and B exist: storing A and B again rewrote their shots rather
            // than duplicating them, and C and D had none.
            Assert.Equal(2, await conn.Table<TestShot>().CountAsync());

            // The loose shot is stored with no session; updating A with it in its list sets the
            // shot's foreign key, so A then reads back with two shots.
            var loose = new TestShot { ClubTypeID = "2" };
            await conn.InsertAsync(loose);
            a.Shots.Add(loose);
            await conn.UpdateWithChildrenAsync(a);
            Assert.Equal(2, (await conn.GetWithChildrenAsync<TestSession>(a.Id)).Shots.Count);
        }

        [Fact]
        public async Task Recursive_delete_removes_the_cascaded_children()
        {
            var conn = Open();
            var sessions = new[] { SessionWithShot("A"), SessionWithShot("B"), SessionWithShot("C"), SessionWithShot("D") };
            await conn.InsertAllWithChildrenAsync(sessions, true);

            // The recursive delete takes A's shot with it; the non-recursive one leaves B's shot
            // behind, as the next assertion shows.
            await conn.DeleteAsync(sessions[0], true);
            await conn.DeleteAsync(sessions[1], false);
            Assert.Equal(new[] { sessions[1].Shots[0].Id, sessions[2].Shots[0].Id, sessions[3].Shots[0].Id }, (await conn.Table<TestShot>().ToListAsync()).Select(s => s.Id));
            await conn.DeleteAllAsync(new[] { sessions[2], sessions[3] }, true);
            Assert.Equal(1, await conn.Table<TestShot>().CountAsync());
            // B's leftover shot is removed by Id, leaving both tables empty.
            await conn.DeleteAllIdsAsync<TestShot>(new object[] { sessions[1].Shots[0].Id });
            Assert.Equal(0, await conn.Table<TestShot>().CountAsync());
            Assert.Equal(0, await conn.Table<TestSession>().CountAsync());
        }
    }
}
