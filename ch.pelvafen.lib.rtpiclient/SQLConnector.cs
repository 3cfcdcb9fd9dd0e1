/*
 * Keeps local data in one SQLite file through a single static async connection: target rows,
 * favourites, per-route notification flags and three numbered settings. The constructor opens the
 * connection and creates the tables. It then seeds a notification row with Uid 0 and default
 * settings, which are inserted only when their Id is missing. A Target with several identifiers is
 * stored as one row per identifier, all sharing the Target's name, and is read back by grouping
 * rows on that name. Many methods block on the async calls with Wait or Result. Guarded methods
 * log failures through Output.WriteLog and return false, null, 0 or -1 instead of throwing.
 */
using ch.pelvafen.lib.rtpiclient.Model;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ch.pelvafen.lib.rtpiclient
{
    /// <summary>
    /// The SQLite Connecter class.
    /// </summary>
    public class SQLConnector
    {
        /// <summary>
        /// A Lazy SQLConnection.
        /// </summary>
        private static Lazy<SQLiteAsyncConnection> LazyInitializer;

        /// <summary>
        /// The SQLConnection.
        /// </summary>
        private static SQLiteAsyncConnection Database;

        /// <summary>
        /// A path to the database file to use.
        /// </summary>
        private string DatabaseName;

        /// <summary>
        /// Instantiate the connection to the SQLite Database and create the tables if necessary.
        /// </summary>
        /// <param name="databaseName">A path to the database file to use.</param>
        public SQLConnector(string databaseName)
        {
            // Stored first because GetDatabasePath reads it when the lazy factory runs, which
            // happens as soon as Value is read below.
            DatabaseName = databaseName;

            // Both connection fields are static, so each new SQLConnector replaces the connection
            // that every existing instance uses as well.
            LazyInitializer = new Lazy<SQLiteAsyncConnection>(() =>
            {
                return new SQLiteAsyncConnection(GetDatabasePath(), Constants.Flags);
            });
            // Reading Value runs the factory at once, so the file is opened here rather than on
            // first use, and the tables are created against this connection.
            Database = LazyInitializer.Value;
            this.InitializeTables();
        }

        /// <summary>
        /// Return the name of Database
        /// </summary>
        /// <returns></returns>
        private string GetDatabaseName() => DatabaseName;

        /// <summary>
        /// Initialize the database if this is the first time the user open the application.
        /// </summary>
        private void InitializeTables()
        {
            // Each create is waited for, so no later insert can run before its table exists.
            Database.CreateTableAsync<TargetDatabase>().Wait();
            Database.CreateTableAsync<FavoritesDatabase>().Wait();
            Database.CreateTableAsync<NotificationDatabase>().Wait();

            // Seeds the notification row with Uid 0 and status true on every construction, whereas
            // InitializeNotificationAsync adds that same entry only when it is missing.
            SaveNotificationStatus(new NotificationDatabase { Uid = 0, Status = true });
            // The method contains no await, so although it is async void, it runs to the end,
            // defaults included, before the constructor returns.
            InitializeSettingsAsync();
        }

        /// <summary>
        /// Get the path of database file in the device.
        /// </summary>
        /// <returns></returns>
        private string GetDatabasePath()
        {
            // Places the file in the local application data folder. Path.Combine keeps a rooted
            // second argument as it is, so an absolute databaseName bypasses that folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DatabaseName);
        }

        /// <summary>
        /// Create a template for settings values in database.
        /// </summary>
        private async void InitializeSettingsAsync()
        {
            try
            {
                // Create the settings table.
                Database.CreateTableAsync<SettingsDatabase>().Wait();

                // These are the defaults for the three settings, Ids 1 to 3. UpdateSettingsAsync
                // accepts only this Id range, so adding a fourth setting means changing both
                // places.
                List<SettingsDatabase> Settings = new()
                {
                    new SettingsDatabase() { Id = 1, Name = "TargetSearchDist", Value = "200" },
                    new SettingsDatabase() { Id = 2, Name = "TargetCRC", Value = "0" },
                    new SettingsDatabase() { Id = 3, Name = "PrivacyAccepted", Value = "0" }
                };

                // Each default goes through SaveSettingsAsync, which inserts only when its Id is
                // absent, so values already stored survive a restart. Every save is waited for
                // before the next one starts.
                foreach (SettingsDatabase Setting in Settings)
                {
                    Task.Run(async () =>
                     {
                         return await this.SaveSettingsAsync(Setting);
                     }).Wait();
                }
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.InitializeSettingsAsync), ex.Message);
            }

        }

        /// <summary>
        /// Ensures a notification row exists for Uid 0 and for every given route, adding routes
        /// with status false while stored rows keep their status. Example: with routes 5 and 7,
        /// when only 0 and 5 are stored, only 7 is inserted. Returns true when the loop finishes
        /// without an exception; individual save results are not checked.
        /// </summary>
        public bool InitializeNotificationAsync(List<Route> Routes)
        {
            try
            {
                List<NotificationDatabase> Notifications = new()
                {
                    new NotificationDatabase { Uid = 0, Status = true }
                };

                foreach (Route Route in Routes)
                {
                    Notifications.Add(new NotificationDatabase { Uid = Route.Uid, Status = false });
                }

                foreach (NotificationDatabase Notification in Notifications)
                {
                    // ExistsRouteNotification blocks on its query, so each check sees rows
                    // inserted by earlier passes of this loop, and a Uid listed twice is inserted
                    // once.
                    if (!ExistsRouteNotification(Notification.Uid))
                    {
                        SaveNotificationStatus(Notification);
                    }
                }

                return true;

            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.InitializeNotificationAsync), ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Returns a list of all saved Target objects
        /// </summary>
        /// <returns>A List of Target</returns>
        public List<Target> GetAllTarget()
        {
            try
            {
                // Rows come back ordered by name and are then grouped into one Target per name. On
                // any failure the caller gets null, not an empty list.
                List<TargetDatabase> TargetsDatabase = Database.Table<TargetDatabase>().OrderBy(r => r.Name).ToListAsync().Result;
                return ConvertTargetDatabaseToTarget(TargetsDatabase);
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetAllTarget), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the one Target built from every row with this exact name, with all its
        /// identifiers. When no row matches, indexing the empty list throws and null is returned.
        /// </summary>
        public async Task<Target> GetTargetByNameAsync(string TargetName)
        {
            try
            {
                List<TargetDatabase> TargetsDatabase = await Database.Table<TargetDatabase>().Where(Row => Row.Name == TargetName).ToListAsync();
                return this.ConvertTargetDatabaseToTarget(TargetsDatabase)[0];
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetTargetByNameAsync), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up a single identifier row by its Id column and returns it unconverted, or null
        /// when none matches.
        /// </summary>
        public async Task<TargetDatabase> GetTargetByUidAsync(int Uid)
        {
            try
            {
                return await Database.Table<TargetDatabase>().Where(Row => Row.Id == Uid).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetTargetByUidAsync), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a list of all results from the Favorite database table.
        /// </summary>
        /// <returns>A List of FavoritesDatabase</returns>
        public Task<List<FavoritesDatabase>> GetAllFavoritesAsync()
        {
            try
            {
                // The task is returned unawaited, so this catch only sees errors raised while the
                // query is built. Errors from running the query reach the caller when it awaits.
                return Database.Table<FavoritesDatabase>().OrderBy(r => r.Name).ToListAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetAllFavoritesAsync), ex.Message);
                return null;
            }
        }
        public Task<List<NotificationDatabase>> GetAllNotificationDatabase()
        {
            try
            {
                // Unlike the favourites query, this returns rows in no particular order.
                return Database.Table<NotificationDatabase>().ToListAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetAllNotificationDatabase), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a list of all results from the Settings database table.
        /// </summary>
        /// <returns>A List of SettingsDatabase</returns>
        public Task<List<SettingsDatabase>> GetAllSettingsAsync()
        {
            try
            {
                return Database.Table<SettingsDatabase>().ToListAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetAllSettingsAsync), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns an SettingsDatabase object populated with the corresponding table row of the specified Id.
        /// </summary>
        /// <param name="Id">The Id parameter corresponds with the column name in database.</param>
        /// <returns> An object of type SettingsDatabase.</returns>
        public Task<SettingsDatabase> GetSettingByIdAsync(int Id)
        {
            try
            {
                // Yields null when no setting has this Id, which is the case SaveSettingsAsync and
                // UpdateSettingsAsync test for.
                return Database.Table<SettingsDatabase>().Where(row => row.Id == Id).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetSettingByIdAsync), ex.Message);
                return null;
            }
        }

        public Task<NotificationDatabase> GetNotificationDatabaseByUid(int Uid)
        {
            try
            {
                // Yields null when no notification row has this Uid.
                return Database.Table<NotificationDatabase>().Where(row => row.Uid == Uid).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.GetNotificationDatabaseByUid), ex.Message);
                return null;
            }
        }

        private bool ExistsRouteNotification(int id)
        {
            // Blocks on Result so callers get a plain bool: true when any notification row has
            // this Uid.
            if (Database.Table<NotificationDatabase>().Where(row => row.Uid == id).FirstOrDefaultAsync().Result != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only favourites with a null or empty TargetUid count, which are the plain target
        /// favourites written by SaveFavoriteAsync(Target). Itinerary favourites with the same name
        /// are ignored. Every favourite is loaded and scanned.
        /// </summary>
        public async Task<bool> ExistsTargetInFavorites(Target target)
        {
            bool Result = false;
            List<FavoritesDatabase> Favorites = await GetAllFavoritesAsync();

            foreach (FavoritesDatabase Favorite in Favorites)
            {
                if (Favorite.Name == target.Name)
                {
                    if (Favorite.TargetUid == null || Favorite.TargetUid == "")
                    {
                        Result = true;
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// The name is not compared, so an itinerary saved under any name matches on target, route
        /// and direction alone.
        /// </summary>
        public async Task<bool> ExistsIteneraryInFavorites(Itenerary itenerary)
        {
            bool Result = false;
            List<FavoritesDatabase> Favorites = await GetAllFavoritesAsync();

            foreach (FavoritesDatabase Favorite in Favorites)
            {
                // An itinerary favourite matches on target, route and direction together; a null
                // field matches the empty string it is saved as.
                if (Favorite.TargetUid == (itenerary.Target ?? "")
                    && Favorite.RouteUid == (itenerary.Route ?? "")
                    && Favorite.Direction == (itenerary.Dir ?? ""))
                {
                    Result = true;
                }
            }
            return Result;
        }

        /// <summary>
        /// Insert an object of type Target in SQLite Database.
        /// </summary>
        /// <param name="_Target">The Target object.</param>
        /// <returns>Type boolean, true if operation completed, rather false.</returns>
        public bool SaveTargetAsync(Target _Target)
        {
            try
            {
                // Every identifier is converted before any write, so a bad Id or coordinate string
                // throws here and nothing is saved. A failure during the later inserts can leave
                // earlier rows already written.
                List<TargetDatabase> TargetsDatabase = ConvertTargetToTargetDatabase(_Target);
                foreach (TargetDatabase TargetDatabase in TargetsDatabase)
                {
                    // All rows carry the Target's name, so an empty name skips the whole Target
                    // while the method still returns true.
                    if (TargetDatabase != null && TargetDatabase.Name != "")
                    {
                        // Waited for, so a failed write is caught and reported as false; a row
                        // whose Id is already stored is replaced with the newer one.
                        Database.InsertOrReplaceAsync(TargetDatabase).Wait();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.SaveTargetAsync), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores a plain target favourite. Empty strings in the other text fields mark it as not
        /// tied to an itinerary, which is what ExistsTargetInFavorites and DeleteFavoriteAsync test
        /// for. No duplicate check is made here.
        /// </summary>
        public bool SaveFavoriteAsync(Target target)
        {
            try
            {
                FavoritesDatabase Favorite = new();
                Favorite.Name = target.Name;
                Favorite.TargetUid = "";
                Favorite.RouteUid = "";
                Favorite.Route = "";
                Favorite.Destination = "";
                Favorite.Direction = "";
                Favorite.Backcolor = "";
                Favorite.Forecolor = "";
                Favorite.IsRoutingPreferite = false;

                // Result blocks until the insert finishes, so a failure lands in the catch; the
                // returned row count is discarded.
                _ = Database.InsertAsync(Favorite).Result;
                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.SaveFavoriteAsync), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores an itinerary favourite under the given name with IsRoutingPreferite true and
        /// empty colours. As with the target variant, nothing prevents a duplicate row.
        /// </summary>
        public bool SaveFavoriteAsync(string TargetName, Itenerary itenerary)
        {
            try
            {
                FavoritesDatabase Favorite = new()
                {
                    Name = TargetName,
                    TargetUid = itenerary.Target ?? "",
                    RouteUid = itenerary.Route ?? "",
                    Route = itenerary.RouteCode ?? "",
                    Destination = itenerary.Dest ?? "",
                    Direction = itenerary.Dir ?? "",
                    Backcolor = "",
                    Forecolor = "",
                    IsRoutingPreferite = true
                };

                Database.InsertAsync(Favorite).Wait();
                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.SaveFavoriteAsync), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A plain insert with no existence check: InitializeNotificationAsync checks before
        /// calling it, while the constructor's seeding call does not.
        /// </summary>
        public bool SaveNotificationStatus(NotificationDatabase Notification)
        {
            try
            {
                // Waited for, so a failed insert is caught and reported as false.
                Database.InsertAsync(Notification).Wait();
                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.SaveNotificationStatus), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Insert an object of type SettingsDatabase in SQLite Database.
        /// </summary>
        /// <param name="Settings">The SettingsDatabase object.</param>
        /// <returns>Type boolean.</returns>
        private async Task<bool> SaveSettingsAsync(SettingsDatabase Settings)
        {
            try
            {
                // Returns true only when a row was inserted. False means either the Id already
                // exists or an error was logged, so false alone does not signal a failure.
                if (await GetSettingByIdAsync(Settings.Id) == null)
                {
                    _ = await Database.InsertAsync(Settings);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.SaveSettingsAsync), ex.Message);
                return false;

            }
        }

        public async Task<bool> UpdateSettingsAsync(SettingsDatabase Setting)
        {
            int Results = 0;
            try
            {
                if (Setting.Id.Equals(null))
                {
                    Output.WriteLog(nameof(this.UpdateSettingsAsync), "Error, The parameter passed is null, Try with a valid SettingDatabase object.");
                    return false;
                }

                // Only Ids 1 to 3, the seeded settings, may be updated. For example, Id 0 or 4 is
                // logged and rejected before any database access.
                if (Setting.Id > 3 || Setting.Id < 1)
                {
                    Output.WriteLog(nameof(this.UpdateSettingsAsync), "Error, the object passed as parameter has an Id greater than 3 or less than 1, Try with a valid SettingDatabase object");
                    return false;
                }

                // Only an existing row is updated, so a missing setting is never created here;
                // Results stays 0 and false is returned.
                if (GetSettingByIdAsync(Setting.Id).Result != null)
                {
                    Results = await Database.UpdateAsync(Setting);
                }

                // True only when exactly one row changed, as when Id 2 exists and UpdateAsync
                // returns 1.
                return (Results == 1);
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.UpdateSettingsAsync), ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Returns the number of rows updated: 0 when the argument is null or no row has its Uid,
        /// and -1 when an exception was logged.
        /// </summary>
        public async Task<int> UpdateNotification(NotificationDatabase Notification)
        {
            try
            {
                if (Notification != null)
                {
                    if (!Notification.Uid.Equals(null) && ExistsRouteNotification(Notification.Uid))
                    {
                        return await Database.UpdateAsync(Notification);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.UpdateNotification), ex.Message);
                return -1;
            }
        }

        public Task<int> DeleteFavoriteAsync(FavoritesDatabase Favorite)
        {
            // Removes every plain target favourite with this name; itinerary favourites with the
            // same name have a TargetUid and are kept.
            return Database.Table<FavoritesDatabase>().DeleteAsync(row => row.Name == Favorite.Name
                                                                       && (row.TargetUid == null || row.TargetUid == ""));
        }

        public Task<int> DeleteFavoriteAsyncByTargetUid(FavoritesDatabase Favorite)
        {
            // Removes every favourite with the same TargetUid, which can be several itinerary rows
            // at once. An empty TargetUid matches all plain target favourites.
            return Database.Table<FavoritesDatabase>().DeleteAsync(row => row.TargetUid == Favorite.TargetUid);
        }

        /// <summary>
        /// Returns void, so callers cannot await it or learn whether the delete finished or failed;
        /// failures only reach the log.
        /// </summary>
        public async void TruncateTargetTableAsync()
        {
            try
            {
                // Empties the table with a raw statement but keeps the table itself. The create
                // call afterwards runs only once the delete has completed.
                _ = await Database.ExecuteAsync("DELETE FROM TargetDatabase");
                Database.CreateTableAsync<TargetDatabase>().Wait();
            }
            catch (Exception ex)
            {
                Output.WriteLog(nameof(this.TruncateTargetTableAsync), ex.Message);
            }
        }

        /// <summary>
        /// Builds one row per identifier, each carrying the Target's name. Id must parse as an
        /// integer, and Lat and Lon always use a dot as decimal separator, whatever the device
        /// culture; for example, "46.52" becomes 46.52.
        /// </summary>
        private List<TargetDatabase> ConvertTargetToTargetDatabase(Target _Target)
        {
            List<TargetDatabase> TargetDatabaseList = new();
            NumberFormatInfo numFormat = new()
            {
                NumberDecimalSeparator = "."
            };

            foreach (Identifier Identifier in _Target.Identifiers)
            {
                TargetDatabase TargetDatabaseInfo = new();
                TargetDatabaseInfo.Id = int.Parse(Identifier.Id);
                TargetDatabaseInfo.Name = _Target.Name;
                TargetDatabaseInfo.Code = Identifier.Code;
                TargetDatabaseInfo.Lat = double.Parse(Identifier.Lat, numFormat);
                TargetDatabaseInfo.Lon = double.Parse(Identifier.Lon, numFormat);
                // Wraps the route list in commas so every entry, first and last included, is
                // bounded on both sides; "3,12" is stored as ",3,12,", and reading back keeps
                // these commas.
                TargetDatabaseInfo.Routes = "," + Identifier.Routes + ",";
                // Route directions are kept as a JSON string column, which
                // ConvertTargetDatabaseToTarget parses back with the same System.Text.Json
                // serializer.
                TargetDatabaseInfo.RouteDirections = System.Text.Json.JsonSerializer.Serialize(Identifier.RoutesDirections);

                TargetDatabaseList.Add(TargetDatabaseInfo);
            }
            return TargetDatabaseList;
        }

        /// <summary>
        /// Groups rows by Name into one Target each. For example, rows Id 10 and 11 named Central
        /// and Id 12 named North give Central with two identifiers and North with one. Coordinates
        /// are written back in the invariant culture, matching the dot parse on save.
        /// </summary>
        private List<Target> ConvertTargetDatabaseToTarget(List<TargetDatabase> TargetDatabaseList)
        {
            Dictionary<string, List<Identifier>> TargetDictionary = new();

            foreach (TargetDatabase Target in TargetDatabaseList)
            {
                Identifier Identifier = new()
                {
                    Id = Target.Id.ToString(),
                    Lat = Target.Lat.ToString(CultureInfo.InvariantCulture),
                    Lon = Target.Lon.ToString(CultureInfo.InvariantCulture),
                    Code = Target.Code,
                    Routes = Target.Routes,

                    RoutesDirections = System.Text.Json.JsonSerializer.Deserialize<List<RouteDirection>>(Target.RouteDirections)
                };

                // A null Routes column becomes an empty string, so identifiers built here never
                // carry a null route list.
                if (Identifier.Routes == null)
                {
                    Identifier.Routes = "";
                }

                if (TargetDictionary.ContainsKey(Target.Name))
                {
                    TargetDictionary[Target.Name].Add(Identifier);
                }
                else
                {
                    TargetDictionary.Add(Target.Name, new List<Identifier> { Identifier });
                }
            }

            return ConvertTargetDictionaryToList(TargetDictionary);
        }

        /// <summary>
        /// Builds one Target per dictionary key, named by the key and holding that key's
        /// identifiers.
        /// </summary>
        private List<Target> ConvertTargetDictionaryToList(Dictionary<string, List<Identifier>> TargetDictionary)
        {
            List<Target> TargetList = new();

            foreach (string TargetKey in TargetDictionary.Keys)
            {
                Target Target = new()
                {
                    Name = TargetKey,
                    Identifiers = TargetDictionary[TargetKey]
                };

                TargetList.Add(Target);
            }
            return TargetList;
        }
    }
}
