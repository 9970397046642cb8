/*
 * Checks how ActiveDataTargetManager keeps the player, session and shot selection in step. Picking
 * a player selects its last session and that session's shot, picking a session clears a shot from
 * another session, and picking a shot selects its session. Each assignment raises one OnActive and
 * one PropertyChanged, named for the property set and not for the ones that follow from it.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Player = SelmeDex.FsxLivePlayer<SelmeDex.Tests.TestSession, SelmeDex.Tests.TestShot>;

namespace SelmeDex.Tests
{
    public class ActiveDataTargetManagerTests
    {
        [Fact]
        public void Each_change_keeps_the_selection_consistent_and_is_announced_once()
        {
            var manager = new ActiveDataTargetManager<TestSession, TestShot>();
            var earlier = new TestSession { Id = 1 };
            var latest = new TestSession { Id = 2 };
            var shot = new TestShot { session = latest };
            latest.Shots.Add(shot);
            var player = new Player { Sessions = { earlier, latest } };
            var triggers = new List<System.Type>();
            var changes = new List<string>();
            manager.OnActive += args => triggers.Add(args.TriggeredBy);
            manager.PropertyChanged += (sender, args) => changes.Add(args.PropertyName);

            manager.ActivePlayer = player;
            Assert.Same(latest, manager.ActiveSession);
            Assert.Same(shot, manager.ActiveShot);
            // Assigning the same player again raises nothing, which is why both lists end with
            // three entries.
            manager.ActivePlayer = player;
            manager.ActiveSession = earlier;
            Assert.Null(manager.ActiveShot);
            manager.ActiveShot = shot;
            Assert.Same(latest, manager.ActiveSession);

            Assert.Equal(new[] { typeof(Player), typeof(TestSession), typeof(TestShot) }, triggers);
            Assert.Equal(new[] { "ActivePlayer", "ActiveSession", "ActiveShot" }, changes);
        }
    }
}
