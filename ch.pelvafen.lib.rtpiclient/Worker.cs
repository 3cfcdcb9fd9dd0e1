/*
 * Talks to a stop-and-route information server through HTTP GET requests with a data query string
 * and keeps the replies: routes per basin, stops, info messages, upcoming passages and the stops
 * of one selected routing. Start loads routes, then stops, and starts a one-minute message
 * refresh; stops come from the SQLite store when offline or when the server sends none.
 * LoadIteneraries or LoadRoutings chooses a polling mode. PollingTimer then calls BackgroundTask,
 * which polls every second, or every five seconds after a valid reply, and raises
 * ItenerariesReceived or RoutingReceived. ChangeStatus sends STOPMONITOR before leaving either
 * polling mode.
 */
using ch.pelvafen.lib.rtpiclient.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;

namespace ch.pelvafen.lib.rtpiclient
{
    public class Worker
    {
        #region STRUCT & ENUM

        /// <summary>
        /// Current mode. BackgroundTask acts only on Itineraries and Routings, and ChangeStatus
        /// sends STOPMONITOR before leaving either one; the other values only record what the
        /// caller is doing.
        /// </summary>
        public enum Status
        {
            Initialization = 0,
            Ready = 1,
            Targets = 2,
            Itineraries = 3,
            Routings = 4,
            Timetable = 5,
            AppOpen = 6,
            Station = 7,
            FAVOURITES = 8
        }

        #endregion

        #region ATTRIBUTE

        /// <summary>
        /// Created disabled at one second by the constructor. LoadIteneraries and LoadRoutings
        /// enable it and GetTargets disables it; its interval moves between 1000 and 5000 ms with
        /// each reply's validity.
        /// </summary>
        private Timer PollingTimer;
        /// <summary>
        /// Created only on Start's online path, already enabled, calling LoadMessagesFromServer
        /// every 60 seconds.
        /// </summary>
        private Timer MessageTimer;
        /// <summary>
        /// Sent as basin in every request except StopMonitor's, and the only key GetRouteById
        /// searches in the route table.
        /// </summary>
        private string basinorigin;
        /// <summary>
        /// Sent as reqbasin or reqbasins. The value "FLP" turns on the on-demand stop flags and the
        /// "0" prefix on route External codes.
        /// </summary>
        private string BasinsRequested;
        private HttpClient Client;
        /// <summary>
        /// Empty until a reply carries a source; every request after that sends the stored value
        /// back.
        /// </summary>
        private string Source;
        private List<Target> targetslist;
        /// <summary>
        /// Stop-list checksum sent with GETFULLTARGETS. Start seeds it from settings row 2, and an
        /// "OK" reply replaces it.
        /// </summary>
        private long TargetsCRC = 0;
        private Basins basinslist;
        private List<Itenerary> itenerariesList;
        /// <summary>
        /// Stop ids polled in itinerary mode, set by LoadIteneraries.
        /// </summary>
        private List<int> TargetsIdsSelected = new List<int>();
        /// <summary>
        /// Passage polled in routing mode; its Target, Route and Dir become the GETROUTING
        /// parameters.
        /// </summary>
        private Itenerary ItenerarySelected = new Itenerary();
        private List<RoutingTarget> routingTargets;
        private List<Message> messagesList;
        /// <summary>
        /// These three hold the last valid routing reply: progress rounded to two decimals and the
        /// vehicle position.
        /// </summary>
        private double distanceperc;
        private double latitude;
        private double longitude;

        /// <summary>
        /// When set, the routing or itinerary request adds onoff:true; the routing request also
        /// adds multiple:true.
        /// </summary>
        private bool IsMapRouting = false;
        private bool IsMapIteneraries = false;
        public Status ProgressStatus;
        /// <summary>
        /// SQLite connector opened with the constructor's database name; Worker reads and saves
        /// stops and settings through it.
        /// </summary>
        public SQLConnector Database;
        /// <summary>
        /// Sent as the test flag of GETINFOMSGLIST.
        /// </summary>
        public bool IsTestModeOn = false;

        #endregion

        #region PROPERTY

        public string BasinOrigin => basinorigin;

        /// <summary>
        /// Base address; each request appends ?data= and the query text.
        /// </summary>
        private string ServerUrl
        {
            get;
            set;
        }

        /// <summary>
        /// All three are raised with null sender and arguments after new data is stored. The
        /// itinerary and routing events run on a thread-pool task; MessagesReceived runs on the
        /// thread that loaded the messages.
        /// </summary>
        public EventHandler ItenerariesReceived;
        public EventHandler RoutingReceived;
        public EventHandler MessagesReceived;

        /// <summary>
        /// Null until stops are loaded; returns the stored list itself, so changes made through it
        /// change Worker's list.
        /// </summary>
        public List<Target> TargetList
        {
            get
            {
                return targetslist;
            }
        }

        public Basins BasinsList
        {
            get
            {
                return basinslist;
            }
        }

        public List<Itenerary> ItenerariesList
        {
            get
            {
                // A new empty list on each call until a valid reply arrives, so callers never get
                // null, but changes to that list are not kept.
                return itenerariesList ?? new List<Itenerary>();
            }
        }

        public List<RoutingTarget> RoutingTargets
        {
            get
            {
                return routingTargets ?? new List<RoutingTarget>();
            }
        }

        /// <summary>
        /// The live list that LoadMessagesFromServer clears and refills, also from the message
        /// timer's thread.
        /// </summary>
        public List<Message> MessageList
        {
            get
            {
                return messagesList;
            }
        }

        public double DistancePerc
        {
            get
            {
                return distanceperc;
            }
        }

        public double BusLatitude
        {
            get
            {
                return latitude;
            }
        }

        public double BusLongitude
        {
            get
            {
                return longitude;
            }
        }

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Makes no network call. The polling timer is created disabled, so nothing polls until
        /// LoadIteneraries or LoadRoutings enables it.
        /// </summary>
        public Worker(string serverUrl, string basin, string DatabaseName)
        {
            ProgressStatus = Status.Initialization;
            ServerUrl = serverUrl;
            Client = new HttpClient();

            basinorigin = basin;
            BasinsRequested = basin;
            Source = "";

            basinslist = new Basins();
            messagesList = new List<Message>();

            Database = new SQLConnector(DatabaseName);

            IsMapRouting = false;
            IsTestModeOn = false;
            IsMapIteneraries = false;

            // Created here but left disabled.
            SetTimer(ref PollingTimer, 1000, BackgroundTask);
        }

        #endregion

        #region INITIALIZATION

        /// <summary>
        /// Online, it reads the stored checksum, loads routes and then stops, and loads messages
        /// and starts their timer. It reports Ready only when both routes and stops loaded.
        /// Offline, it takes stops from the database and returns true without changing the status.
        /// </summary>
        public bool Start(bool IsInternetAvailable)
        {
            if (IsInternetAvailable)
            {
                // Must run before GetFullTargetsFromServer, which sends TargetsCRC; a reply with
                // null data then makes LoadTargets read the stored stops.
                TargetsCRC = GetCRCFromDatabase();
                // Routes come first because LoadTargetsFromServer looks up each route uid in
                // basinslist to build ttfn.
                bool RouteDataAvailable = GetRoutesFromServer();
                bool TargetDataAvailable = GetFullTargetsFromServer();
                LoadMessagesFromServer();
                // Started even when the loads below failed, so messages keep refreshing every
                // minute.
                SetTimer(ref MessageTimer, 60000, BackgroundGetMessages, true);

                if (TargetDataAvailable && RouteDataAvailable)
                {
                    SetOnDemandTarget();
                    ProgressStatus = Status.Ready;
                    return true;
                }

                // Routes or stops failed: status stays Initialization, although messages and their
                // timer are already running.
                return false;
            }
            else if (!IsInternetAvailable)
            {
                // Offline, routes stay unloaded; GetRoutes loads them on first use through its
                // catch path.
                LoadTargetsFromDatabase();
                SetOnDemandTarget();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only when the requested basin is "FLP". It flags as on demand the stops whose Name
        /// equals one of four fixed names. The match is exact and case-sensitive, and other stops
        /// and basins keep their flags.
        /// </summary>
        private void SetOnDemandTarget()
        {
            if (BasinsRequested == "FLP")
            {
                List<string> OnDemandTargetByName = new List<string>()
                {
                    "Sorengo",
                    "Laghetto",
                    "Molinazzo",
                    "Magliaso Paese"
                };

                foreach (Target target in targetslist)
                {
                    foreach (string par in OnDemandTargetByName)
                    {
                        if (target.Name == par)
                        {
                            target.IsOnDemand = true;
                        }

                    }
                }
            }
        }

        #endregion

        #region APPLE FUNCTION

        /// <summary>
        /// Switches to Targets mode, sending STOPMONITOR when leaving a polling mode, then stops
        /// polling and returns the stored list. Polling stops even when STOPMONITOR fails and the
        /// mode stays unchanged.
        /// </summary>
        public List<Target> GetTargets()
        {
            ChangeStatus(Status.Targets);
            PollingTimer.Enabled = false;
            return TargetList;
        }

        /// <summary>
        /// Scans every stop's identifiers in order and returns the first stop that owns one with
        /// this Id, or null. The stop list must already be loaded.
        /// </summary>
        public Target GetTargetById(string Id)
        {
            foreach (Target target in targetslist)
            {
                foreach (Identifier identifier in target.Identifiers)
                {
                    if (identifier.Id == Id)
                    {
                        return target;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as GetTargetById, but returns the matching identifier instead of its stop.
        /// </summary>
        public Identifier GetTargetIdentifier(string Id)
        {
            foreach (Target target in targetslist)
            {
                foreach (Identifier identifier in target.Identifiers)
                {
                    if (identifier.Id == Id)
                    {
                        return identifier;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the origin basin and returns the first route with this Uid, or null. The
        /// route table must already hold basinorigin, or the indexer throws.
        /// </summary>
        public Route GetRouteById(ushort Uid)
        {
            foreach (Route route in basinslist.List[basinorigin])
            {
                if (route.Uid == Uid)
                {
                    return route;
                }
            }

            return null;
        }

        /// <summary>
        /// When the basin is missing, it falls back to the first key the dictionary enumerates;
        /// asking for "X" with keys "A" and "B" can return A's routes. On any exception, such as a
        /// null table before routes load, it reloads routes and calls itself again.
        /// </summary>
        public List<Route> GetRoutes(string basin)
        {
            try
            {
                if (!BasinsList.List.ContainsKey(basin))
                {
                    foreach (string key in BasinsList.List.Keys)
                    {
                        basin = key;
                        break;
                    }
                }

                return BasinsList.List[basin];
            }
            catch (Exception ex)
            {
                Output.WriteLog("GetRoutes", ex.Message);
                // A reload that fails, or brings no basin, ends with no routes instead of retrying
                // without end.
                if (!GetRoutesFromServer() || BasinsList.List.Count == 0) return new List<Route>();
                return GetRoutes(basin);
            }
        }

        /// <summary>
        /// Stores the ids and the map flag, switches to Itineraries mode and enables polling.
        /// ChangeStatus has set the interval to one second, so the first request goes out about a
        /// second later.
        /// </summary>
        public void LoadIteneraries(List<int> Ids, bool isMapIteneraries = false)
        {
            IsMapIteneraries = isMapIteneraries;
            TargetsIdsSelected = Ids;
            ChangeStatus(Status.Itineraries);
            PollingTimer.Enabled = true;
        }

        /// <summary>
        /// Same pattern as LoadIteneraries for one passage. The interval is set to one second here
        /// as well, even when ChangeStatus returned early.
        /// </summary>
        public void LoadRoutings(Itenerary itenerary, bool isMapRouting = false)
        {
            ItenerarySelected = itenerary;
            IsMapRouting = isMapRouting;
            ChangeStatus(Status.Routings);
            PollingTimer.Interval = 1000;
            PollingTimer.Enabled = true;
        }

        /// <summary>
        /// Moves to slow polling (5 s) after a valid reply and back to fast polling (1 s) after
        /// "KO". Any other validity leaves the interval as it is.
        /// </summary>
        private void GetRoutings()
        {
            ResponseRouting rsp = GetRoutingFromServer(ItenerarySelected);

            if (rsp.validity == "OK")
            {
                PollingTimer.Interval = 5000;
            }
            else if (rsp.validity == "KO")
            {
                PollingTimer.Interval = 1000;
            }
        }

        /// <summary>
        /// Itinerary counterpart of GetRoutings, with the same 5 s and 1 s rule.
        /// </summary>
        private void GetIteneries()
        {
            ResponseItinerary rsp = GetItenerariesFromServer(TargetsIdsSelected);

            if (rsp.validity == "OK")
            {
                PollingTimer.Interval = 5000;
            }
            else if (rsp.validity == "KO")
            {
                PollingTimer.Interval = 1000;
            }
        }

        /// <summary>
        /// Builds a new auto-resetting timer into the caller's field, which is why Tim is passed by
        /// ref. Elapsed runs the handler on a thread-pool thread at each interval.
        /// </summary>
        private void SetTimer(ref Timer Tim, int Interval, ElapsedEventHandler Event, bool Enabled = false)
        {
            Tim = new Timer(Interval) { AutoReset = true };
            Tim.Elapsed += Event;
            Tim.Enabled = Enabled;
        }

        /// <summary>
        /// Asks the server to stop monitoring for this Source. Returns true only when the reply
        /// message is "OK", and false on any other message or any exception. It blocks the calling
        /// thread until the reply arrives.
        /// </summary>
        public bool StopMonitor()
        {
            String request = ServerUrl + "?data={source:'" + Source + "',destination:0,type:STOPMONITOR}";
            try
            {
                string contentResponse = ReadResponseContent(Client.GetAsync(request).Result).Result;
                ResponseMonitor res = JsonSerializer.Deserialize<ResponseMonitor>(contentResponse);

                return res.message == "OK";
            }
            catch (Exception ex)
            {
                Output.WriteLog("StopMonitor", ex.Message);
                return false;
            }
        }

        #endregion

        #region CALL PI FUNCTION

        /// <summary>
        /// Sends the current checksum. On status "OK" it adopts the reply's source and checksum and
        /// passes the reply to LoadTargets. Any other status, or an exception, returns false and
        /// keeps the current stops.
        /// </summary>
        private bool GetFullTargetsFromServer()
        {
            // The doubled braces in the format string are literal braces. With Source "s1" and
            // checksum 42, the tail reads source:'s1',destination:0,type:GETFULLTARGETS,
            // data:{crc:42}}.
            String request = ServerUrl + "?data={basin:'" + basinorigin + "',reqbasin:'" + BasinsRequested + "'," + string.Format("source:'{0}',destination:0,type:GETFULLTARGETS, data:{{crc:{1}}}}}", Source, TargetsCRC);
            try
            {
                string contentResponse = GetResponseContent(request).Result;
                ResponseTarget res = JsonSerializer.Deserialize<ResponseTarget>(contentResponse);

                if (res != null && res.status == "OK")
                {
                    Source = res.source;
                    TargetsCRC = res.CRC;

                    LoadTargets(res);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Output.WriteLog("GetFullTargetsFromServer", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole stop list with the stops stored in the database.
        /// </summary>
        private void LoadTargetsFromDatabase()
        {
            targetslist = Database.GetAllTarget();
        }

        /// <summary>
        /// Direction "1" gives "A", "2" gives "R", anything else null. Concatenation treats null as
        /// empty, so dir 3 with External "7" and Code "9" gives "7__9".
        /// </summary>
        public string MapDirectionToText(string Dir)
        {
            if (Dir == "1")
            {
                return "A";
            }
            else if (Dir == "2")
            {
                return "R";
            }

            return null;
        }

        /// <summary>
        /// async void: callers cannot await or observe failures here; the checksum is stored only
        /// when every stop was saved.
        /// </summary>
        private async void LoadTargetsFromServer(ResponseTarget Response)
        {
            // The reply's list is adopted at once; the ttfn values are then filled in place on
            // these same objects.
            targetslist = Response.data;
            bool saved = true;
            foreach (Target target in targetslist)
            {
                foreach (Identifier Id in target.Identifiers)
                {
                    foreach (RouteDirection rd in Id.RoutesDirections)
                    {
                        Route r = GetRouteById(rd.uid);
                        // ttfn = external route code, direction letter and stop code, e.g.
                        // "012_A_34"; a route uid missing from the origin basin leaves it unset.
                        if (r == null) continue;
                        rd.ttfn = r.External + "_" + MapDirectionToText(rd.dir.ToString()) + "_" + Id.Code;
                    }
                }

                // The &= operator keeps false once any save fails, but unlike && it still calls
                // the save for every remaining stop.
                saved &= Database.SaveTargetAsync(target);
            }

            // Settings row 2 holds the stop checksum that GetCRCFromDatabase reads at the next
            // Start.
            if (saved) await Database.UpdateSettingsAsync(new SettingsDatabase()
            {
                Id = 2,
                Name = "TargetCRC",
                Value = TargetsCRC.ToString()
            });
        }

        /// <summary>
        /// Acts only on status "OK": null data loads the stored stops; otherwise the server's stops
        /// are taken and saved. The save runs as async void, so LoadTargets can return before the
        /// settings row is written.
        /// </summary>
        private void LoadTargets(ResponseTarget Response)
        {
            if (Response.status == "OK")
            {
                if (Response.data == null)
                {
                    LoadTargetsFromDatabase();
                    return;
                }

                LoadTargetsFromServer(Response);
                return;
            }
        }

        /// <summary>
        /// Clears the list first, so a failed or empty id list leaves no messages and raises no
        /// event. Otherwise it fetches the bodies and raises MessagesReceived even when none pass
        /// the filter.
        /// </summary>
        public void LoadMessagesFromServer()
        {
            messagesList.Clear();
            List<string> lstmsg = GetMessagesListFromServer(IsTestModeOn);

            if (lstmsg != null)
            {
                GetMessagesFromServer(lstmsg);
                MessagesReceived?.Invoke(null, null);
            }
        }

        /// <summary>
        /// Quotes each id and joins them with commas; "a" and "b" give 'a','b', and an empty list
        /// gives an empty string.
        /// </summary>
        private String ConvertListToString(List<string> StringList)
        {
            string Response = "";
            foreach (string Param in StringList)
            {
                if (Response == "")
                {
                    Response = "'" + Param + "'";
                }
                else
                {
                    Response += ",'" + Param + "'";
                }
            }

            return Response;
        }

        /// <summary>
        /// Adds to messagesList without replacing it. A dateStop that fails to parse ends the loop
        /// through the catch block, and the messages already added stay.
        /// </summary>
        private void GetMessagesFromServer(List<string> MessagesId)
        {
            string request = ServerUrl + "?data={basin:'" + basinorigin + "', source:'" + Source + "',destination:0,type:GETINFOMESSAGES, data:{parameters:[" + ConvertListToString(MessagesId) + "]}}";
            try
            {
                Output.WriteLog("GetMessagesFromServer", request);
                string contentResponse = GetResponseContent(request).Result;
                if (contentResponse != null)
                {
                    ResponseMessage res = JsonSerializer.Deserialize<ResponseMessage>(contentResponse);
                    if (res != null && res.messages.Count > 0)
                    {
                        foreach (Message msg in res.messages)
                        {
                            // Uppercase T and Z are literal characters in a custom format, so the
                            // result carries no time zone and is compared tick for tick with
                            // UtcNow. A single H accepts hours such as 7 or 17.
                            DateTime date = DateTime.ParseExact(msg.dateStop, "yyyy-MM-ddTH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

                            // Only messages with clear "0" that end after the current UTC time
                            // are kept.
                            if (msg.clear == "0" && date > DateTime.UtcNow)
                            {
                                messagesList.Add(msg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Output.WriteLog("GetMessagesFromServer", ex.Message);
            }
        }

        /// <summary>
        /// Returns the ids only when the list holds at least one. An empty list, null content or
        /// any exception returns null.
        /// </summary>
        private List<string> GetMessagesListFromServer(bool Test = false)
        {
            // Placeholder {4} formats the bool as True or False, giving for example test: False.
            string request = string.Format("{0}?data={{basin:'{1}', reqbasin:'{2}', source:'{3}',destination:0,type: GETINFOMSGLIST, test: {4} }}", ServerUrl, basinorigin, BasinsRequested, Source, Test);

            try
            {

                Output.WriteLog("GetMessagesListFromServer", request);
                string contentResponse = GetResponseContent(request).Result;
                if (contentResponse != null)
                {
                    ResponseMessageList res = JsonSerializer.Deserialize<ResponseMessageList>(contentResponse);

                    if (res != null && res.list.Count > 0)
                    {
                        return res.list;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Output.WriteLog("GetMessagesListFromServer", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true whenever the reply parses and has a data object, whatever its status field
        /// says. Any exception while reading or parsing returns false.
        /// </summary>
        private bool GetRoutesFromServer()
        {
            String request = ServerUrl + "?data={basin:'" + basinorigin + "',reqbasin:'" + BasinsRequested + "',source:'" + Source + "',destination:0,type:'GETROUTES'}";

            try
            {
                string contentResponse = GetResponseContent(request).Result;
                DeserializeRoutes(contentResponse);

                return true;
            }
            catch (Exception ex)
            {
                Output.WriteLog("GetRoutesFromServer", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Computes the minutes from now to each passage's Time. A time-only text is placed on
        /// today's date, and anything three or more minutes past is taken as tomorrow. At 23:58, a
        /// Time of 00:05 gives -1433, so a day is added and the result is 7.
        /// </summary>
        private void CalculateItenerariesTimeDifference(List<Itenerary> list)
        {
            DateTime now = DateTime.Now;
            foreach (Itenerary it in list)
            {
                try
                {
                    DateTime LastUpdate = DateTime.Parse(it.Time);

                    double Difference = LastUpdate.Subtract(now).TotalMinutes;

                    // A passage one or two minutes late stays negative and sorts first.
                    if (Difference <= -3)
                    {
                        Difference = LastUpdate.AddDays(1).Subtract(now).TotalMinutes;
                    }

                    it.TimeDifference = Difference;
                }
                catch (Exception ex)
                {
                    // A Time that fails to parse keeps its previous TimeDifference, which is 0 for
                    // a freshly deserialized object.
                    Output.WriteLog("CalculateItenerariesTimeDifference", ex.Message);
                }
            }
        }

        /// <summary>
        /// Sorts the list in place, soonest first, and returns the same list. List.Sort is not
        /// stable, so passages with equal times may swap places.
        /// </summary>
        private List<Itenerary> SortIteneraries(List<Itenerary> list)
        {
            CalculateItenerariesTimeDifference(list);
            list.Sort((a, b) => a.TimeDifference.CompareTo(b.TimeDifference));

            return list;
        }

        /// <summary>
        /// Blocks until the reply arrives. On validity "OK" it sorts and stores the passages, then
        /// raises ItenerariesReceived on a pool thread. A new non-null source is adopted whatever
        /// the validity, and null content returns null.
        /// </summary>
        private ResponseItinerary GetItenerariesFromServer(List<int> Ids)
        {
            string request;
            if (IsMapIteneraries == false)
            {
                // Ids are joined as bare numbers: ids 12 and 34 give parameters:[12,34].
                request = ServerUrl + "?data={reqbasins:'" + BasinsRequested + "',basin:'" + basinorigin + "',source:'" + Source + "',destination:0,multiple:'1',type:GETITINERARIES,data:{parameters:[" + string.Join(",", Ids) + "]}}";
            }
            else
            {
                // The map variant differs only by adding onoff:true.
                request = ServerUrl + "?data={reqbasins:'" + BasinsRequested + "', onoff:true, basin:'" + basinorigin + "',source:'" + Source + "',destination:0,multiple:'1',type:GETITINERARIES,data:{parameters:[" + string.Join(",", Ids) + "]}}";
            }

            Output.WriteLog("GetItenerariesFromServer", request);

            string contentReponse = GetResponseContent(request).Result;

            if (contentReponse != null)
            {
                ResponseItinerary res = JsonSerializer.Deserialize<ResponseItinerary>(contentReponse);

                if (res.validity == "OK")
                {
                    SortIteneraries(res.data);

                    itenerariesList = res.data;
                    Task.Run(() =>
                    {
                        ItenerariesReceived?.Invoke(null, null);
                        Output.WriteLog("GetItenerariesFromServer", "Sto aggiornando gli iteneraries.");
                    });
                }

                if (res.source != null && res.source != Source)
                {
                    Source = res.source;
                }

                return res;
            }

            return null;
        }

        private ResponseRouting GetRoutingFromServer(Itenerary itenerary)
        {
            string request;
            if (IsMapRouting == false)
            {
                // The parameters are the passage's Target, Route and Dir in that order; 5, 7 and 1
                // give parameters:[5,7,1].
                request = ServerUrl + "?data={basin:'" + basinorigin + "',source:'" + Source + "',destination:0,type:GETROUTING,data:" + "{basin:'" + basinorigin + "',parameters:[" + itenerary.Target + "," + itenerary.Route + "," + itenerary.Dir + "]}}";
            }
            else
            {
                request = ServerUrl + "?data={basin:'" + basinorigin + "', onoff:true, multiple:true, source:'" + Source + "',destination:0,type:GETROUTING,data:" + "{basin:'" + basinorigin + "',parameters:[" + itenerary.Target + "," + itenerary.Route + "," + itenerary.Dir + "]}}";
            }

            Output.WriteLog("GetRoutingFromServer", request);
            string contentResponse = GetResponseContent(request).Result;

            ResponseRouting res = JsonSerializer.Deserialize<ResponseRouting>(contentResponse);

            if (res.validity == "OK")
            {
                routingTargets = res.data;
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                // en-US parsing keeps '.' as the decimal separator whatever the device culture;
                // "45.678" becomes 45.68.
                distanceperc = Math.Round(double.Parse(res.distanceperc, provider), 2);
                longitude = double.Parse(res.longitude, provider);
                latitude = double.Parse(res.latitude, provider);

                Task.Run(() =>
                {

                    RoutingReceived.Invoke(null, null);
                });

            }

            // A new non-null source is adopted even when validity is not "OK".
            if (res.source != null && res.source != Source)
            {
                Source = res.source;
            }

            return res;
        }

        /// <summary>
        /// Waits synchronously for the GET, then reads the body. The HTTP status code is not
        /// checked, so a body is returned for any status.
        /// </summary>
        private async Task<string> GetResponseContent(string request)
        {

            HttpResponseMessage responseContent = Client.GetAsync(request).Result;

            if (responseContent.Content == null) return null;

            return await ReadResponseContent(responseContent);
        }

        /// <summary>
        /// Logs the full body; a read error is logged and returns null.
        /// </summary>
        private async Task<string> ReadResponseContent(HttpResponseMessage response)
        {
            try
            {
                string json = await response.Content.ReadAsStringAsync();
                Output.WriteLog("ReadResponseContent", json);
                return json;
            }
            catch (Exception ex)
            {
                Output.WriteLog("ReadResponseContent", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses the reply with Json.NET because data is an object keyed by basin, then
        /// deserializes each basin's route array with System.Text.Json. The table is rebuilt from
        /// scratch, so basins absent from the reply disappear.
        /// </summary>
        private void DeserializeRoutes(string JsonValue)
        {
            JObject RoutesResponse = JObject.Parse(JsonValue);

            foreach (JProperty property in RoutesResponse.Properties())
            {
                if (property.Name == "source")
                {
                    basinslist.source = property.Value.ToString();
                }
            }

            // A missing data property yields null, and ToList then throws, so GetRoutesFromServer
            // returns false.
            List<JToken> results = RoutesResponse["data"].ToList();

            basinslist.List = new Dictionary<string, List<Route>>();

            foreach (JToken result in results)
            {
                // Each child of the data object is a property: its Name is the basin key and its
                // Value is the route array.
                JProperty res = result.ToObject<JProperty>();
                string key = res.Name;
                List<Route> items = JsonSerializer.Deserialize<List<Route>>(res.Value.ToString());
                if (BasinsRequested == "FLP")
                {
                    foreach (Route route in items)
                    {
                        // For basin "FLP", every External code gets a leading "0", so "12" becomes
                        // "012" before ttfn codes are built from it.
                        route.External = "0" + route.External;
                    }
                }

                // The key check keeps a repeated key from throwing; the last list read for that
                // key is kept.
                if (!(basinslist.List.ContainsKey(key)))
                {
                    basinslist.List.Add(key, items);
                }
                else
                {
                    basinslist.List[key] = items;
                }
            }
        }
        #endregion

        #region THREAD

        /// <summary>
        /// Leaving Itineraries or Routings first sends STOPMONITOR; if that fails, the mode and the
        /// interval stay as they were. Otherwise it sets the new mode and returns polling to one
        /// second. Enabling or disabling the timer is left to the callers.
        /// </summary>
        public void ChangeStatus(Status NewStatus)
        {
            if (ProgressStatus == Status.Itineraries || ProgressStatus == Status.Routings)
            {
                if (!StopMonitor()) return;
            }

            ProgressStatus = NewStatus;
            PollingTimer.Interval = 1000;
        }

        /// <summary>
        /// Runs on each PollingTimer tick on a pool thread; only the two polling modes do anything
        /// here.
        /// </summary>
        private void BackgroundTask(object sender, ElapsedEventArgs e)
        {

            switch (ProgressStatus)
            {
                case Status.Itineraries:
                    {
                        GetIteneries();
                        break;
                    }
                case Status.Routings:
                    {
                        GetRoutings();
                        break;
                    }
            }


        }

        /// <summary>
        /// The one-minute message refresh started by Start.
        /// </summary>
        private void BackgroundGetMessages(object sender, ElapsedEventArgs e)
        {
            LoadMessagesFromServer();
        }

        #endregion

        #region HELPER

        /// <summary>
        /// Blocks on the async read of the settings row. A null Value yields 0, which Start then
        /// sends as the checksum.
        /// </summary>
        private long GetCRCFromDatabase()
        {
            SettingsDatabase CRC = Database.GetSettingByIdAsync(2).Result;
            if (CRC.Value != null)
            {
                return long.Parse(CRC.Value);
            }

            return 0;
        }
        #endregion

    }
}
