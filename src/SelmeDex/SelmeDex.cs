/*
 * Keeps a local SQLite store of players, sessions and shots in step with an in-memory active-data
 * manager and, for online accounts, a remote sessions API. Initialize must run first: it stores
 * the encryption flag and path that every Database read uses to open a fresh connection, creates
 * the selection table, and restores or picks the active player. The Shots, Sessions and Players
 * stores are built lazily under one shared lock, each on its own connection, and Initialize clears
 * them at its end so later reads rebuild them. Write methods update both the local store and the
 * active player's in-memory Sessions collection. The add, update and delete session methods catch
 * cloud failures so the local work still runs.
 */
using SelmeDex.Apis;
using SelmeDex.Apis.Foresight;
using SelmeDex.Models;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using SQLiteNetExtensionsAsync.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeDex
{
    public class SelmeDex<TSessionModel, TShotModel> : INotifyPropertyChanged
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()

    {
        /// <summary>
        /// Set by the constructor from its first three arguments.
        /// </summary>
        public string callerApplication;
        public string connectionChannel;
        public string softwareVersion;
        /// <summary>
        /// Set by the constructor from its ApplicationGUID argument.
        /// </summary>
        public string defaultApplicationGUID;

        /// <summary>
        /// Backing field for LocalSessions; reading it directly skips the lazy creation and can
        /// give null.
        /// </summary>
        public Sessions<TSessionModel, TShotModel> localSessions;
        public Shots<TSessionModel, TShotModel> localShots;
        /// <summary>
        /// Holds the active player, session and shot; most methods below read ActivePlayer without
        /// a null check, so one must be set first.
        /// </summary>
        public ActiveDataTargetManager<TSessionModel, TShotModel> activeDataManager;
        public string appModuleId;

        /// <summary>
        /// The constructors do not set this; the cloud methods call it directly, so it must be
        /// assigned before they run.
        /// </summary>
        public ISessionsWithAuthCenter<TSessionModel, TShotModel> sessionsApi;

        /// <summary>
        /// Each read hands out the current connection and clears the field under _lock, so the next
        /// read opens a new connection with the settings stored by Initialize.
        /// </summary>
        public SQLiteAsyncConn Database
        {
            get
            {
                lock (_lock)
                {
                    // The field is only non-null here if something else has just filled it;
                    // normally it is null, so every read opens a new connection.
                    if (_database == null)
                    {
                        InitializeDatabase(_generateUnencryptedDatabase, _path);
                    }
                    var _myDatabase = _database;
                    _database = null;
                    return _myDatabase;
                }
            }
        }

        /// <summary>
        /// Double-checked lazy creation: the outer null test avoids taking _lock once the store
        /// exists, and the inner test stops two threads that both saw null from building it twice.
        /// </summary>
        public Shots<TSessionModel, TShotModel> LocalShots
        {
            get
            {
                if (localShots == null)
                {
                    lock (_lock)
                    {
                        if (localShots == null)
                        {
                            InitializeLocalShots();
                        }
                    }
                }
                return localShots;
            }
            // The assigned value is ignored; any assignment, even a non-null one, only clears the
            // field so the next get rebuilds the store on a new connection.
            set
            {
                if (localShots != null)
                {
                    localShots = null;
                }
            }
        }
        public Sessions<TSessionModel, TShotModel> LocalSessions
        {
            get
            {
                if (localSessions == null)
                {
                    lock (_lock)
                    {
                        if (localSessions == null)
                        {
                            InitializeLocalSessions();
                        }
                    }
                }
                return localSessions;
            }
            set
            {
                if (localSessions != null)
                {
                    localSessions = null;
                }
            }
        }
        /// <summary>
        /// Backing field for LocalPlayers; null until the first get or Initialize builds it.
        /// </summary>
        public Players<TSessionModel, TShotModel> localPlayers;
        public Action<string> loggerActionWrapper;
        /// <summary>
        /// Same lazy pattern as LocalShots, sharing _lock, so only one store is built at a time.
        /// </summary>
        public Players<TSessionModel, TShotModel> LocalPlayers
        {
            get
            {
                if (localPlayers == null)
                {
                    lock (_lock)
                    {
                        if (localPlayers == null)
                        {
                            InitializeLocalPlayers();
                        }
                    }
                }
                return localPlayers;
            }
            set
            {
                if (localPlayers != null)
                {
                    localPlayers = null;
                }
            }
        }

        /// <summary>
        /// Each read queries the players store again and blocks on .Result; changes to the returned
        /// list are not kept, because the next read gives a new list.
        /// </summary>
        public List<FsxLivePlayer<TSessionModel, TShotModel>> players
        {
            get
            {
                List<FsxLivePlayer<TSessionModel, TShotModel>> list = LocalPlayers.GetPlayers().Result;
                return list;
            }
        }



        /// <summary>
        /// Like players but uses the non-recursive lookup; Initialize uses this form to pick a
        /// fallback active player.
        /// </summary>
        public List<FsxLivePlayer<TSessionModel, TShotModel>> playersQuick
        {
            get
            {
                List<FsxLivePlayer<TSessionModel, TShotModel>> list = LocalPlayers.GetPlayersNonRecursive().Result;
                return list;
            }
        }

        /// <summary>
        /// Filled only by InitializeDatabase and cleared again by the Database getter as soon as it
        /// hands the connection out.
        /// </summary>
        SQLiteAsyncConn _database;
        public event PropertyChangedEventHandler PropertyChanged;
        readonly object _lock = new object();
        /// <summary>
        /// Stored by Initialize; InitializeDatabase reads it whenever the Database getter opens a
        /// connection.
        /// </summary>
        private bool _generateUnencryptedDatabase;
        private string _path;
        /// <summary>
        /// Used when Initialize was given no path.
        /// </summary>
        public readonly string DefaultDatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "foresightClient.db");
        /// <summary>
        /// The first 15 bytes of a plain SQLite 3 file spell this text;
        /// IsAnExistingUnencryptedDatabase compares the file start with it.
        /// </summary>
        private const string SQLite3NameBytesString = "SQLite format 3";
        /// <summary>
        /// Creates a new ActiveDataTargetManager for callers that do not share one.
        /// </summary>
        public SelmeDex(string callerApplication, string connectionChannel, string softwareVersion, string ApplicationGUID, ForesightApiType type)
            : this(callerApplication, connectionChannel, softwareVersion, ApplicationGUID, type, new ActiveDataTargetManager<TSessionModel, TShotModel>())
        {
        }

        /// <summary>
        /// Only stores values; no database work happens until Initialize.
        /// </summary>
        public SelmeDex(string callerApplication, string connectionChannel, string softwareVersion, string ApplicationGUID, ForesightApiType type, ActiveDataTargetManager<TSessionModel, TShotModel> adtm)
        {
            activeDataManager = adtm;
            this.callerApplication = callerApplication;
            this.connectionChannel = connectionChannel;
            this.softwareVersion = softwareVersion;
            defaultApplicationGUID = ApplicationGUID;
        }


        // For AOT method list prune preservation under Xamarin
        /// <summary>
        /// This method should only be used for prune preservation.
        /// <para>It is an artifact of using the SQLite-net and SQLiteNetExtensions libraries under Xamarin</para>
        /// </summary>
        public void UsedOnlyForAOTCodeGeneration(GetInfoResponse test)
        {
            throw new InvalidOperationException("This method is used for AOT code generation only. Do not call it at runtime.");
        }

        /// <summary>
        /// Don't forget to call this after you have set the properties above
        /// <para>
        /// This makes the database on your mobile device for sessions, players, etc.
        /// </para>
        /// </summary>
        public void Initialize(bool generateUnencryptedDatabase, string path = null, bool addDefaultPlayer = false, bool initializeLocals = true)
        {
            // These must be set before anything below reads Database, because the getter opens
            // connections with them.
            _generateUnencryptedDatabase = generateUnencryptedDatabase;
            _path = path;
            // Each store gets its own connection from the Database getter.
            if (initializeLocals)
            {
                InitializeLocalShots();
                InitializeLocalSessions();
                InitializeLocalPlayers();
            }

            // Each Database use in this method opens a separate connection, so the create, the
            // query and the lookup below run on three different connections.
            Database.CreateTableAsync<CurrentPlayerSelection>(CreateFlags.None).Wait();
            // SetActivePlayer always writes ID 0, so normally this gives at most one row, and only
            // the first row is used.
            var stuff =  Database.QueryAsync<CurrentPlayerSelection>("select * from CurrentPlayerSelection").Result;
            if (stuff.Count > 0)
            {

                try
                {
                    // The true argument asks for the player with its children; if the lookup
                    // throws, the message below is printed and ActivePlayer keeps whatever value
                    // it had.
                    var activePlayer = Database.GetWithChildrenAsync<FsxLivePlayer<TSessionModel, TShotModel>>(stuff[0].PlayerID, true).Result;
                    activeDataManager.ActivePlayer = activePlayer;
                }
                catch (Exception e)
                {

                    Console.WriteLine("User had DB errors. Unable to set Active Player");
                }

            }

            SQLiteConnection.ColumnInfo name = new SQLiteConnection.ColumnInfo();
            name.Name = "";
            name.notnull = 1;
            // Loaded whether or not a player was restored, but only used when ActivePlayer is
            // still null.
            var ll = LocalPlayers.GetPlayersNonRecursive().Result;
            if (activeDataManager.ActivePlayer == null)
            {
                // Fallback order: the first stored player, otherwise a new default player if
                // addDefaultPlayer is true, otherwise ActivePlayer stays null.
                if (ll.Count > 0)
                {
                    
                    SetActivePlayer(ll[0]).Wait();
                }
                else
                {
                    if (addDefaultPlayer)
                    {
                        AddDefaultPlayer(true).Wait();
                    }
                }
            }

            // Clearing the stores here means the next LocalShots, LocalSessions or LocalPlayers
            // read builds a new store on a new connection; with initializeLocals false, the stores
            // built lazily during this call are kept.
            if (initializeLocals)
            {
                localShots = null;
                localSessions = null;
                localPlayers = null;
            }

        }

        /// <summary>
        /// Called under _lock by LocalShots, or directly by Initialize; Task.Run plus Wait makes
        /// the async setup finish before the store is used.
        /// </summary>
        private void InitializeLocalShots()
        {
            localShots = new Shots<TSessionModel, TShotModel>(Database);
            Task.Run(() => localShots.Initialize()).Wait();

        }
        private void InitializeLocalSessions()
        {
            localSessions = new Sessions<TSessionModel, TShotModel>(Database);
            Task.Run(() => localSessions.InitializeAsync()).Wait();

        }
        private void InitializeLocalPlayers()
        {
            localPlayers = new Players<TSessionModel, TShotModel>(Database);
            Task.Run(() => localPlayers.Initialize()).Wait();
        }

        /// <summary>
        /// Reads the whole file but compares only its first 15 bytes, decoded as UTF-8, with the
        /// SQLite 3 header text; a missing file or an encrypted file gives false.
        /// </summary>
        public bool IsAnExistingUnencryptedDatabase(string databasePath)
        {
            if (!File.Exists(databasePath))
            {
                return false;
            }

            byte[] data = File.ReadAllBytes(databasePath);
            string headerString = "";

            byte[] headerBytes = new byte[15];
            for (int i = 0; i < headerBytes.Length; i++)
            {
                headerBytes[i] = data[i];
            }

            headerString = Encoding.UTF8.GetString(headerBytes);

            if (headerString == SQLite3NameBytesString)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// With autoSessionId the id is one more than the largest SessionId the active player has,
        /// or 1 if there are none; with it false the caller's SessionId is kept. The session is
        /// saved before it is added to the in-memory list.
        /// </summary>
        public async Task<TSessionModel> AddSessionToActivePlayerAndSyncPool(TSessionModel session, bool addToOffline = true, bool autoSessionId = true)
        {
            loggerActionWrapper?.Invoke("AddSessionToActivePlayerAndSyncPool");

            var player = activeDataManager.ActivePlayer;
            session.PlayerForeignKey = player.ID;


            if (autoSessionId)
            {
                if (player.Sessions.LastOrDefault() == null)
                {
                    session.SessionId = 1;
                }
                else
                {
                    session.SessionId = GetNextSessionId(player);
                }
            }

             // The in-memory list is only changed after the local save finishes.
             await LocalSessions.CreateOrUpdateSession(session);
                        
            player.Sessions.Add(session);
            return session;
        }



        /// <summary>
        /// Numbers the session like the sync-pool version, then, for online accounts, asks the
        /// cloud to start it and keeps the returned GUID.
        /// </summary>
        public async Task<TSessionModel> AddSessionToActivePlayerAndCloud(TSessionModel session)
        {
            loggerActionWrapper?.Invoke("AddSessionToActivePlayerAndCloud");

            var player = activeDataManager.ActivePlayer;
            var latestSession = player.Sessions.LastOrDefault();

            session.PlayerForeignKey = player.ID;
           
            if (latestSession == null)
            {
                session.SessionId = 1;
            }
            else
            {
                session.SessionId = GetNextSessionId(player);
            }

            // Offline accounts skip the cloud call; a failed call is only printed, so the session
            // is still saved locally with whatever SessionGUID it had, and NeedToUpload is not
            // set.
            if (player.IsOnlineAccount)
            {
                try
                {
                    session.SessionGUID = await sessionsApi.StartSessionAsync(player.ID, session, player.AuthToken, "FSX Mobile Driving Range", System.Threading.CancellationToken.None); ;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            await LocalSessions.CreateOrUpdateSession(session);

            player.Sessions.Add(session);
            return session;
        }




        /// <summary>
        /// A null ClubTypeID throws before anything is changed.
        /// </summary>
        public async Task AddShotToSessionForActivePlayerAndSyncPool(TSessionModel session, TShotModel shot, ShotTypes shotType = ShotTypes.DEFAULT, bool withClub = false)
        {

            if (shot.ClubTypeID == null)
            {
                throw new Exception("club type id cannot be null, should at least be '1'");
            }

            // session.Id becomes the shot's foreign key, so the session should already have its
            // database Id.
            shot.SessionForeignKey = session.Id;
            shot.session = session;
            session.Shots.Add(shot);

            // The shot is inserted first and the session is updated after it.
            await LocalShots.InsertAsync(shot).ConfigureAwait(false);
            await LocalSessions.UpdateSession(session).ConfigureAwait(false);
            var player = activeDataManager.ActivePlayer;
        }

        /// <summary>
        /// Single quotes in the table name are doubled so the name stays one quoted identifier;
        /// originalPlayerId is bound as a parameter, and the new id is written into both PlayerID
        /// and PlayerForeignKey. Returns the count from ExecuteAsync.
        /// </summary>
        public async Task<int> UpdateSessionPlayerValues(string sessionTableName, string originalPlayerId, int updatedPlayerIds)
        {
            return await Database.ExecuteAsync($"UPDATE '{sessionTableName?.Replace("'", "''")}' SET PlayerID = {updatedPlayerIds}, PlayerForeignKey = {updatedPlayerIds} WHERE PlayerID = ?;", originalPlayerId).ConfigureAwait(false);
        }

        /// <summary>
        /// Both keys are ints placed straight into the statement; every PerformanceShot row with
        /// the old key gets the new one.
        /// </summary>
        public async Task<int> UpdatePerformanceShotShotGroupForeignKey(int originalShotGroupForeignKey, int updatedShotGroupForeignKey)
        {
            return await Database.ExecuteAsync($"UPDATE PerformanceShot SET ShotGroupForeignKey = {updatedShotGroupForeignKey} WHERE ShotGroupForeignKey = {originalShotGroupForeignKey};").ConfigureAwait(false);
        }

        /// <summary>
        /// The first log line runs before session is used, so a null session is logged before the
        /// next line dereferences it.
        /// </summary>
        public async Task AddClubDataToLastShotSyncPool(Models.ClubData clubData, TSessionModel session)
        {
            loggerActionWrapper?.Invoke($" session == null {session == null}");
            loggerActionWrapper?.Invoke($" session {session.Name} count = {session.Shots.Count}");
            // Club data always goes to the last shot in the collection; an empty Shots collection
            // makes Last throw InvalidOperationException.
            var shot = session.Shots.Last();  

            shot.ClubData = clubData;
            await LocalShots.UpdateAsync(shot);
            var player = activeDataManager.ActivePlayer;
        }

        public async Task UpdateShot(TShotModel shot)
        {
            await LocalShots.UpdateAsync(shot);
        }

        /// <summary>
        /// The table name is the shot model's class name; the JSON is bound as a parameter and the
        /// id is placed straight into the statement.
        /// </summary>
        public async Task<int> UpdateShotsClubData(int id, string jsonData)
        {
            var statement = $"UPDATE {typeof(TShotModel).Name} SET ClubDataJson = ? WHERE Id = {id}";
            var result = await Database.ExecuteAsync(statement, jsonData).ConfigureAwait(false);
            return result;
        }

        public async Task RemovePlayer(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            // Whether the removed player was active is checked before the removal.
            bool wasActive = activeDataManager.ActivePlayer.ID == player.ID;
            await LocalPlayers.RemovePlayerAsync(player).ConfigureAwait(false);
            if (wasActive)
            {
                // Every read of players queries the store again, so players[0] comes from a new
                // list read after the removal and becomes the active player.
                players.Remove(player);
                if (players.Count > 0)
                    await SetActivePlayer(players[0]);

            }
        }

        /// <summary>
        /// Loads every player with children and returns true as soon as one has the given license
        /// string in Licenses.
        /// </summary>
        public bool CheckIfAnyPlayersHaveFSXLicense()
        {
            var person = LocalPlayers.GetPlayers().Result.Find(p => p.Licenses.Contains("FSX 2018"));
            if (person != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the cloud for the active player's sessions, passing a fixed timestamp parsed from a
        /// constant rather than the current time.
        /// </summary>
        public async Task<List<SessionResultItem>> FetchSessionsOfActivePlayer()
        {
            var player = activeDataManager.ActivePlayer;
            DateTime now = DateTime.Parse("2018-04-08T22:01:20.152Z");

            List<SessionResultItem> sessions = await sessionsApi.GetSessions(player.ID, player.AuthToken, now).ConfigureAwait(false);
            return sessions;
        }

        /// <summary>
        /// Same as the overload above, but for a player given by the caller rather than the active
        /// one.
        /// </summary>
        public async Task<List<SessionResultItem>> FetchSessionsOfActivePlayer(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            DateTime now = DateTime.Parse("2018-04-08T22:01:20.152Z");
            List<SessionResultItem> sessions = await sessionsApi.GetSessions(player.ID, player.AuthToken, now).ConfigureAwait(false);
            return sessions;
        }

        /// <summary>
        /// Only player.ID is used; the lookup goes by primary key with the non-recursive form.
        /// </summary>
        public async Task<FsxLivePlayer<TSessionModel, TShotModel>> FetchPlayer(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            var pData = LocalPlayers.GetPlayerByPrimaryKeyNonRecursive(player.ID);
            
            var pDataResult = await pData;
            return pDataResult;

        }

        public async Task<FsxLivePlayer<TSessionModel, TShotModel>> FetchPlayerById(int playerId)
        {
            var pData = LocalPlayers.GetPlayerByPrimaryKeyNonRecursive(playerId);
            var pDataResult = await pData;
            return pDataResult;
        }

        public async Task<FsxLivePlayer<TSessionModel, TShotModel>> FetchPlayerByUsername(string username)
        {
            var pData = LocalPlayers.GetPlayerByUsernameNonRecursive(username);
            var pDataResult = await pData;
            return pDataResult;
        }


        /// <summary>
        /// Builds a numbered session for the active player without saving it or adding it to any
        /// list.
        /// </summary>
        public TSessionModel GetTempSession()
        {
            return GetNextSession(activeDataManager.ActivePlayer);
        }

        /// <summary>
        /// For online accounts a failed cloud delete is ignored silently, so the local delete
        /// always runs.
        /// </summary>
        public async Task DeleteSessionFromActivePlayerAndCloud(TSessionModel session)
        {
            loggerActionWrapper?.Invoke($"DeleteSessionFromActivePlayerAndCloud - {session.Id} starting...");
            
            var player = activeDataManager.ActivePlayer;

            if (player.IsOnlineAccount)
            {
                try
                {
                    await sessionsApi.DeleteSession(player.ID, session.SessionGUID, player.AuthToken, CancellationToken.None);
                }
                catch
                {

                }
            }

            await LocalSessions.DeleteSession(session);
            loggerActionWrapper?.Invoke($"DeleteSessionFromActivePlayerAndCloud - {session.Id} removing from list...");
            // The session must be in the active player's list, matched by Id, for RemoveAt to get
            // a valid index.
            var deleteIndex = player.Sessions.ToList().FindIndex(x => x.Id == session.Id);
            player.Sessions.RemoveAt(deleteIndex);
            // ActiveSession moves to the last remaining session only if the deleted session was
            // the active one by reference; if the list is now empty it is left as it was.
            if ((player.Sessions.Count > 0) && (session == activeDataManager.ActiveSession))
            {
                activeDataManager.ActiveSession = player.Sessions.Last();
            }
            loggerActionWrapper?.Invoke($"DeleteSessionFromActivePlayerAndCloud - {session.Id} complete.");
        }

        /// <summary>
        /// Uses players, which loads players with their children, so Shots is filled; sessions with
        /// no shots are deleted from the store only, and the lists just loaded are not changed.
        /// </summary>
        public async Task DeleteEmptySessionsForAllPlayers()
        {
            foreach (FsxLivePlayer<TSessionModel, TShotModel> player in players)
            {
                var newList = player.Sessions.Where(x => x.Shots.Count == 0).ToList();
                for (int i = 0; i < newList.Count; i++)
                {
                    await LocalSessions.DeleteSession(newList[i]);


                }


            }
        }

        public async Task ConvertSessionCreateDateTimeToTicksAsync(string sessionType)
        {
            // Double quotes in the table name are doubled so it stays one quoted identifier; the
            // query result is read synchronously with .Result.
            var sessionResults = Database.QueryAsync<TSessionModel>("SELECT * FROM \"" + sessionType?.Replace("\"", "\"\"") + "\"").Result;
            for (int i = 0; i < sessionResults.Count; i++)
            {
                var currentSession = sessionResults[i];
                DateTime tempDateTime;
                // Rows whose Created text parses as a date get it replaced by its tick count as a
                // string; other rows keep their text, but all rows are written back below.
                if (DateTime.TryParse(currentSession.Created, out tempDateTime))
                {
                    currentSession.Created = tempDateTime.Ticks.ToString();
                }
            }
            await Database.UpdateAllAsync(sessionResults, true).ConfigureAwait(false);
        }
        /// <summary>
        /// This does not remove from cloud.
        /// This only removes from local list of shots and local DB
        /// </summary>
        public async Task DeleteShotFromActivePlayerSyncPool(TShotModel shot)
        {
            // Removes the shot from the store and from whichever of the active player's sessions
            // holds it, matched by Id.
            var player = activeDataManager.ActivePlayer;

            await LocalShots.DeleteShot(shot);

            // Worked out once, before the loop, so it records whether the deleted shot was the
            // active one.
            var match = shot.Id == activeDataManager.ActiveShot.Id;
            // need to remove from active player
            player.Sessions.ToList().ForEach((session) =>
            {
                var item = -1;
                try
                {
                    // An ArgumentNullException from this lookup is only printed, and that session
                    // is skipped because item stays -1.
                    item = session.Shots.ToList().FindIndex(x => x.Id == shot.Id);
                  
                }
                catch (ArgumentNullException e)
                {
                    Console.WriteLine(e);
                }
                if (item > -1)
                {
                    session.Shots.RemoveAt(item);

                    // When the active shot was removed, the last shot left in its session becomes
                    // active; if that session is now empty, ActiveShot is not changed.
                    if (match)
                    {
                        if (session.Shots.Count > 0)
                        {
                            activeDataManager.ActiveShot = session.Shots.Last();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// ID is always 0, so InsertOrReplace keeps a single selection row; the choice is saved
        /// before the in-memory active player changes, and Initialize reads it back on the next
        /// start.
        /// </summary>
        public async Task SetActivePlayer(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            CurrentPlayerSelection cps = new CurrentPlayerSelection()
            {
                ID = 0,
                PlayerID = player.ID,
            };
            await Database.InsertOrReplaceAsync(cps).ConfigureAwait(false);
            activeDataManager.ActivePlayer = player;

        }

        /// <summary>
        /// Writes the same single row as SetActivePlayer but leaves the in-memory active player
        /// unchanged.
        /// </summary>
        public async Task UpdateCurrentPlayerSelectionPlayerID(int playerId)
        {
            CurrentPlayerSelection cps = new CurrentPlayerSelection()
            {
                ID = 0,
                PlayerID = playerId,
            };
            await Database.InsertOrReplaceAsync(cps).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads one session by GUID and builds a new session whose shots are copied field by
        /// field from the response; response.Created is stored as its ToString text.
        /// </summary>
        public async Task<TSessionModel> DownloadSession(FsxLivePlayer<TSessionModel, TShotModel> player, string sessionGuid)
        {
            GetSessionByGuidResponse response = await sessionsApi.GetSessionByGuid(player.ID, player.AuthToken, sessionGuid);

            var session = new TSessionModel()
            {
                SessionGUID = sessionGuid,
                Name = response.Name,
                PlayerForeignKey = player.ID,
                Created = response.Created.ToString(),
                Shots = new System.Collections.ObjectModel.ObservableCollection<TShotModel>(response.Shots.ToList().Select(shot => new TShotModel
                {
                    ShotID = shot.ShotID,
                    UserID = shot.UserID,
                    ClubTypeID = shot.ClubType,
                    ClubName = shot.ClubName,
                    BallTypeID = shot.BallType,
                    BallName = shot.BallName,
                    BallData = shot.ShotData,
                    ClubData = shot.ClubData,
                    PuttBallData = shot.PuttData,
                    Created = shot.Created
                }).ToList<TShotModel>())
            };

            // delete all sessions and shots for session if the specified session already exists
            var oldSession = -1;
            // A local session with the same GUID is replaced: the new object takes its Id, its
            // shots and row are deleted, and it takes the same position in the list before it is
            // saved.
            oldSession = player.Sessions.ToList().FindIndex(s => session.SessionGUID == s.SessionGUID);
            if (oldSession > -1)
            {
                session.Id = player.Sessions[oldSession].Id;
                foreach (var shot in player.Sessions[oldSession].Shots)
                {
                    await LocalShots.DeleteShot(shot);
                }

                await LocalSessions.DeleteSession(player.Sessions[oldSession]);
                player.Sessions[oldSession] = session;
                await LocalSessions.CreateOrUpdateSession(session);
            }
            else
            {
                // A new session is appended first and then saved, so the list and the store both
                // end up holding this object.
                player.Sessions.Add(session);
                await LocalSessions.CreateOrUpdateSession(session);
                player.Sessions.Last().Id = session.Id;
            }
            return session;
        }


        #region Player Stuff.

        /// <summary>
        /// The store is updated first; the active player is swapped for the given object only when
        /// the IDs match.
        /// </summary>
        public async Task UpdatePlayer(FsxLivePlayer<TSessionModel, TShotModel> fsxLivePlayer)
        {
            await LocalPlayers.Update(fsxLivePlayer);

            if (activeDataManager.ActivePlayer.ID == fsxLivePlayer.ID)
            {
                activeDataManager.ActivePlayer = fsxLivePlayer;
            }
        }

        /// <summary>
        /// The player is stored before SetActivePlayer so the selection row records the ID it has
        /// after the Add call.
        /// </summary>
        public async Task<FsxLivePlayer<TSessionModel, TShotModel>> AddPlayer(FsxLivePlayer<TSessionModel, TShotModel> player, bool isCurrentPlayer)
        {
            await LocalPlayers.Add(player).ConfigureAwait(false);
            if (isCurrentPlayer)
            {
                await SetActivePlayer(player);
            }
            return player;
        }

        /// <summary>
        /// ActiveSession is read before any await, so it is compared as it was when the call began.
        /// The local save happens whether or not the cloud update succeeds; a failed one marks the
        /// session NeedToUpload.
        /// </summary>
        public async Task<TSessionModel> UpdateSessionWithCloud(TSessionModel session)
        {
            // Captured before the await, so the index lookup below uses this player's list.
            FsxLivePlayer<TSessionModel, TShotModel> player = activeDataManager.ActivePlayer;
            TSessionModel actSession = activeDataManager.ActiveSession;

            bool useSyncPool = false;

            if (player.IsOnlineAccount)
            {
                try
                {
                    await sessionsApi.UpdateSession(player.ID, session.SessionGUID, session.Name, player.AuthToken, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    useSyncPool = true;
                }

            }

            if (useSyncPool)
                session.NeedToUpload = true;
            await LocalSessions.CreateOrUpdateSession(session).ConfigureAwait(false);
            // A session missing from the list is saved but not placed in it; a found one is
            // replaced at the same position.
            int index = player.Sessions.ToList().FindIndex(s => s.Id == session.Id);
            if (!(index < 0))
                activeDataManager.ActivePlayer.Sessions[index] = session;
            if (actSession != null && actSession.Id == session.Id)
            {
                activeDataManager.ActiveSession = session;
            }
            return session;
        }

        /// <summary>
        /// Picks the first free name "Player N", starting at the player count plus one. Example:
        /// existing names "Player 1" and "Player 3" give a count of 2, so "Player 3" is tried, is
        /// taken, and "Player 4" is used.
        /// </summary>
        public async Task<FsxLivePlayer<TSessionModel, TShotModel>> AddDefaultPlayer(bool setToCurrentPlayer = false)
        {
            // Loads players with children synchronously through .Result.
            var players = LocalPlayers.GetPlayers().Result;
            var playerCount = players.Count;
            var names = new HashSet<string>();
            for (int i = 0; i < players.Count; i++)
            {
                names.Add(players[i].PlayerName);
            }
            bool isNameValid;
            string playerToAdd;
            do
            {
                playerToAdd = $"Player {playerCount + 1}";
                isNameValid = !names.Contains(playerToAdd);
                playerCount++;
            } while (!isNameValid);
            var res = await AddPlayer(new FsxLivePlayer<TSessionModel, TShotModel> { PlayerName = playerToAdd }, setToCurrentPlayer).ConfigureAwait(false);
            return res;
        }
        #endregion
        #region Sessions
        /// <summary>
        /// The methods in this region pass straight through to the sessions store, which is created
        /// lazily on first use.
        /// </summary>
        public async Task<int> GetSessionsCountByPlayerId(int playerID)
        {
            return await LocalSessions.GetSessionsCountByPlayerId(playerID);
        }

        public async Task<List<SessionsCountAndId>> GetAllPlayersSessionCountAsync()
        {
            return await LocalSessions.GetAllPlayersSessionCountAsync();
        }
        public async Task<int> GetSessionsNeedToUploadByPlayerId(int playerID)
        {
            return await LocalSessions.GetSessionsNeedToUploadByPlayerId(playerID);
        }

        public async Task<int> GetSessionsNeedToUploadCount()
        {
            return await LocalSessions.GetSessionsNeedToUploadCount();
        }

        public async Task<List<TSessionModel>> GetSessionsNeedToUpload()
        {
            return await LocalSessions.GetSessionsNeedToUpload();
        }


        public async Task<TSessionModel> GetSessionsByIdAsync(int id)
        {
            return await LocalSessions.GetSessionsByIdAsync(id);
        }

        /// <summary>
        /// Table names come from the model class names; the player name is put in brackets because
        /// the name of a generic type has a backtick and arity suffix.
        /// </summary>
        public async Task<List<global::Sessions.sessions.AdditionalModel.HistorySessionData>> GetSessionsForHistorySessionAsync()
        {
            var sessionTableName = typeof(TSessionModel).Name;
            var playerTableName = $"[{typeof(FsxLivePlayer<TSessionModel, TShotModel>).Name}]";
            var shotGroupTableName = "ShotGroup";
            // Inner joins drop sessions that have no matching player or no shot group, and a
            // session with several shot groups gives one row per group.
            var query = "SELECT "+ sessionTableName+".Id, "+ sessionTableName+".Created," + sessionTableName + ".Starred, " + sessionTableName + ".shotCount, "+ playerTableName+".Id AS PlayerId, "+ playerTableName+ ".PlayerName, "+ shotGroupTableName+ ".TagsJson, "+ shotGroupTableName+ ".ClubName FROM "+ sessionTableName+ " JOIN "+ playerTableName+ " ON "+ playerTableName+".Id = "+ sessionTableName+ ".PlayerId JOIN "+ shotGroupTableName+ " ON "+ sessionTableName+ ".Id = "+ shotGroupTableName+ ".SessionForeignKey";
            var result = await Database.QueryAsync<global::Sessions.sessions.AdditionalModel.HistorySessionData>(query).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Deletes only the session row; no statement here touches its shots.
        /// </summary>
        public async Task DeleteSessionByIdAsync(int id)
        {
            var statement = $"DELETE FROM {typeof(TSessionModel).Name} WHERE Id = {id}";
            var result = await Database.ExecuteAsync(statement).ConfigureAwait(false);
        }

        public async Task<int> UpdateStarredStatusAsync(int id, bool isStarred)
        {
            var star = isStarred ? 1 : 0;
            // The flag is written as a quoted '1' or '0'.
            var statement = $"UPDATE {typeof(TSessionModel).Name} SET Starred = '{star}' WHERE Id = {id}";
            var result = await Database.ExecuteAsync(statement).ConfigureAwait(false);
            return result;
        }
        #endregion


        /// <summary>
        /// Called only by the Database getter while it holds _lock; a null path means
        /// DefaultDatabasePath.
        /// </summary>
        SQLiteAsyncConn InitializeDatabase(bool generateUnencryptedDatabase, string path = null)
        {
            // This local shadows the field, so the field that Initialize stored is not changed.
            var _path = path ?? DefaultDatabasePath;
            // Sets SQLite to serialized threading mode both before and after opening the
            // connection.
            SQLite3.Config(SQLite3.ConfigOption.Serialized);

            // The result is kept in the field, because the Database getter reads it from there.
            _database = new SQLiteAsyncConn(_path, generateUnencryptedDatabase, true);

            SQLite3.Config(SQLite3.ConfigOption.Serialized);

            return _database;
        }
        

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

         /// <summary>
         /// Creates the table for GetInfoResponse on a new connection from the Database getter.
         /// </summary>
         async Task<CreateTableResult> InititalizeGetInfoResponse()
        {
            return await Database.CreateTableAsync(typeof(GetInfoResponse), CreateFlags.None).ConfigureAwait(false);

        }

        /// <summary>
        /// Stores the GUID on the session only; nothing is saved here.
        /// </summary>
        private void OnSessionCreatedSyncCallBack(TSessionModel session, string guid)
        {
            session.SessionGUID = guid;

        }

        private void OnSessionDeletedSyncCallBack(TSessionModel session)
        {
        }

        /// <summary>
        /// Returns one more than the largest SessionId, or 1 when the list is empty. Example: ids
        /// 1, 4 and 2 give 5.
        /// </summary>
        private int GetNextSessionId(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            var sessionId = 0;
            foreach (var session in player.Sessions)
            {

                if (session.SessionId > sessionId)
                {
                    sessionId = session.SessionId;

                }

            }

            return sessionId + 1;
        }

        /// <summary>
        /// The numbering uses the largest SessionId, not the last one in the list. Example: ids 2
        /// and 5 give SessionId 6 and the name "Session 6".
        /// </summary>
        private TSessionModel GetNextSession(FsxLivePlayer<TSessionModel, TShotModel> player)
        {
            if (player == null)
            {
                throw new Exception("player cannot be null");
            }
            var latestSession = player.Sessions.LastOrDefault();
            var session = new TSessionModel();
            if (latestSession == null)
            {
                session.Name = "Session 1";
                session.SessionId = 1;
            }
            else
            {

                var largerSessionId = 0;
                for (int i = 0; i < player.Sessions.Count; i++)
                {
                    var sesh = player.Sessions[i];
                    if (sesh.SessionId > largerSessionId)
                    {
                        largerSessionId = sesh.SessionId;
                    }
                }
                session.Name = "Session " + (largerSessionId + 1).ToString();
                session.SessionId = largerSessionId + 1;
            }
            // Created is local time in ticks, as text, the same form
            // ConvertSessionCreateDateTimeToTicksAsync produces.
            session.Created = DateTime.Now.Ticks.ToString();
            // The player id is stored twice: as text in PlayerID and as an int in
            // PlayerForeignKey.
            session.PlayerID = player.ID.ToString();
            session.PlayerForeignKey = player.ID;
            return session;
        }



    }
}
