/*
 * Declares the test session and shot types over the library's generic bases, with ForeignKey
 * attributes tying each session to a player and each shot to a session, and a helper that opens a
 * SelmeDex store on the Test API.
 */
using SelmeDex;
using SelmeDex.Apis.Foresight;
using SQLiteNetExtensions.Attributes;
using System;
using System.IO;

namespace SelmeDex.Tests
{
    // The app's own models, as a caller of the library writes them.
    public class TestSession : Session<TestSession, TestShot>
    {
        [ForeignKey(typeof(FsxLivePlayer<TestSession, TestShot>))]
        public override int PlayerForeignKey { get; set; }
    }

    public class TestShot : Shot<TestSession, TestShot>
    {
        [ForeignKey(typeof(TestSession))]
        public override int SessionForeignKey { get; set; }
    }

    static class Store
    {
        public static string NewPath() => Path.Combine(Path.GetTempPath(), "selmedex-" + Guid.NewGuid() + ".db");

        public static SelmeDex<TestSession, TestShot> Open(string path = null, bool addDefaultPlayer = true)
        {
            var dex = new SelmeDex<TestSession, TestShot>("tests", "mobile", "1.0", "app", ForesightApiType.Test);
            // Without a path, each call gets a new temp file, so no two opens share data.
            dex.Initialize(true, path ?? NewPath(), addDefaultPlayer);
            return dex;
        }
    }
}
