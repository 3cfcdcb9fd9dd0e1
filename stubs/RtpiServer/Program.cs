// Stand-in for the real-time transport (RTPI) server, which cannot be had here.
// Answers the requests the client library's Worker sends to /rtpi and serves the app's
// configuration file and placeholder images, all from network.json and the local clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace RtpiServer
{
    public static class Program
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private const string MessageDateFormat = "yyyy-MM-ddTH:mm:ssZ";

        // 1x1 white PNG used for every known image path.
        private static readonly byte[] BlankPng =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
            0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x02, 0x00, 0x00, 0x00, 0x90, 0x77, 0x53,
            0xDE, 0x00, 0x00, 0x00, 0x0C, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0xF8, 0xFF, 0xFF, 0x3F,
            0x00, 0x05, 0xFE, 0x02, 0xFE, 0x0D, 0xEF, 0x46, 0xB8, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E,
            0x44, 0xAE, 0x42, 0x60, 0x82
        };

        private static Network Net;
        private static string ConfigText;
        private static readonly HashSet<string> Images = new HashSet<string>();
        private static readonly HashSet<string> Sources = new HashSet<string>();
        private static List<object> Targets;
        private static long TargetsCrc;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], Inv) : 5080;
            string prefix = "http://127.0.0.1:" + port + "/";
            string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);

            Net = Network.Load(Path.Combine(dir, "network.json"));
            BuildTargets();
            ConfigText = File.ReadAllText(Path.Combine(dir, "www", "config", "configuration.json"))
                .Replace("http://127.0.0.1:5080", prefix.TrimEnd('/'));
            CollectImages();

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            var stop = new ManualResetEventSlim();
            using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

            var loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { break; } // listener stopped
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true };
            loop.Start();

            Console.WriteLine("RtpiServer listening on " + prefix);
            stop.Wait();
            listener.Close();
            Console.WriteLine("RtpiServer stopped");
        }

        private static void Handle(HttpListenerContext ctx)
        {
            try
            {
                string raw = ctx.Request.RawUrl ?? "/";
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
                string query = q < 0 ? "" : raw.Substring(q + 1);

                if (path == "/rtpi" || path == "/rtpi/")
                {
                    object answer = Rtpi(GetParam(query, "data"));
                    Send(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, JsonOut)));
                }
                else if (path == "/config/configuration.json")
                {
                    Console.WriteLine("GET " + path);
                    Send(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(ConfigText));
                }
                else if (path.StartsWith("/images/") && Images.Contains(path.Substring("/images/".Length)))
                {
                    Console.WriteLine("GET " + path);
                    Send(ctx, 200, "image/png", BlankPng);
                }
                else
                {
                    Console.WriteLine("404 " + path);
                    Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR " + ex.Message);
                try { Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
            }
        }

        private static void Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        /// <summary>Reads one query parameter from the raw query; '+' is taken as a space.</summary>
        private static string GetParam(string query, string name)
        {
            foreach (string part in query.Split('&'))
            {
                if (part.StartsWith(name + "="))
                {
                    return Uri.UnescapeDataString(part.Substring(name.Length + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- /rtpi

        private static object Rtpi(string data)
        {
            var req = RelaxedParser.Parse(data) as Dictionary<string, object>;
            string type = Str(req, "type");
            if (req == null || type == null)
            {
                Console.WriteLine("rtpi: unreadable request: " + data);
                return new { status = "KO" };
            }
            string source = SessionFor(Str(req, "source"));
            Console.WriteLine("rtpi " + type + " source=" + source);
            var inner = req.TryGetValue("data", out object d) ? d as Dictionary<string, object> : null;
            List<object> parameters = inner != null && inner.TryGetValue("parameters", out object p) ? p as List<object> : new List<object>();
            parameters ??= new List<object>();

            switch (type.ToUpperInvariant())
            {
                case "GETROUTES": return GetRoutes(source);
                case "GETFULLTARGETS": return GetFullTargets(source, Str(inner, "crc"));
                case "GETITINERARIES": return GetItineraries(source, parameters, Str(req, "onoff") == "true");
                case "GETROUTING": return GetRouting(source, parameters);
                case "GETINFOMSGLIST": return GetMessageList(source, Str(req, "basin"), Str(req, "test"));
                case "GETINFOMESSAGES": return GetMessages(source, parameters);
                case "STOPMONITOR": return new { source, status = "OK", type = "STOPMONITOR", message = "OK" };
                default: return new { status = "KO" };
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) ? v as string : null;
        }

        /// <summary>Keeps a source this server gave out; anything else starts a new session.</summary>
        private static string SessionFor(string source)
        {
            lock (Sources)
            {
                if (!string.IsNullOrEmpty(source) && Sources.Contains(source)) return source;
                string fresh = Guid.NewGuid().ToString();
                Sources.Add(fresh);
                return fresh;
            }
        }

        private static object GetRoutes(string source)
        {
            var routes = Net.Data.Routes.Select(r => new
            {
                Uid = r.Uid,
                Code = r.Code,
                ShortCode = r.Code,
                External = r.External,
                Description = r.Description,
                Forecolor = r.Forecolor,
                Backcolor = r.Backcolor,
                Map = r.Map ?? "",
                Icon = "",
                TransType = r.TransType,
                IsOwn = true
            }).ToList();
            return new { source, status = "OK", data = new Dictionary<string, object> { [Net.Data.Basin] = routes } };
        }

        private static object GetFullTargets(string source, string crc)
        {
            bool same = long.TryParse(crc, NumberStyles.Integer, Inv, out long c) && c == TargetsCrc;
            return new { source, status = "OK", CRC = TargetsCrc, data = same ? null : Targets };
        }

        /// <summary>Departures at the given identifiers; with onoff (the map) also the runs ending there.</summary>
        private static object GetItineraries(string source, List<object> parameters, bool onoff)
        {
            DateTime now = DateTime.Now;
            var found = new List<(DateTime when, object item)>();
            foreach (object param in parameters)
            {
                if (!int.TryParse(param as string, NumberStyles.Integer, Inv, out int id)) continue;
                foreach (Direction dir in Net.Directions)
                {
                    int pos = dir.Ids.IndexOf(id);
                    if (pos < 0 || (pos == dir.Ids.Count - 1 && !onoff)) continue; // no departures from the terminus
                    var trips = Net.TripsAround(dir, now)
                        .Where(t => now < t.Expected(pos) + Network.Dwell && t.Expected(pos) <= now.AddMinutes(60))
                        .Take(4);
                    foreach (Trip trip in trips)
                    {
                        VehicleState st = Net.StateAt(trip, now);
                        int lastId = st.Started ? dir.Ids[st.Last] : 0;
                        int nextId = !st.Started ? dir.Ids[0] : st.Last + 1 < dir.Ids.Count ? dir.Ids[st.Last + 1] : 0;
                        found.Add((trip.Expected(pos), new
                        {
                            Time = trip.Expected(pos).ToString("HH:mm", Inv),
                            StartTime = trip.Scheduled(pos).ToString("HH:mm", Inv),
                            Delay = trip.Delay.ToString(Inv),
                            Pred = st.Started ? 1 : 0,
                            Dest = dir.Terminus,
                            Dir = dir.Dir.ToString(Inv),
                            Route = dir.Route.Uid.ToString(Inv),
                            RouteCode = dir.Route.Code,
                            Target = id.ToString(Inv),
                            Basin = Net.Data.Basin,
                            Latitude = st.Lat.ToString("0.000000", Inv),
                            Longitude = st.Lon.ToString("0.000000", Inv),
                            LastTargetUid = lastId,
                            LastTargetDistance = st.Distance,
                            Routing = "",
                            Stall = "",
                            Img = "",
                            FromTarget = lastId,
                            ToTarget = nextId
                        }));
                    }
                }
            }
            var data = found.OrderBy(f => f.when).Select(f => f.item).ToList();
            return new { source, status = "OK", validity = "OK", data };
        }

        private static object GetRouting(string source, List<object> parameters)
        {
            var ko = new
            {
                source, status = "OK", validity = "KO", distanceperc = "0", latitude = "0", longitude = "0",
                vehicle = "", delay = "0", lastcom = "", itinerary = "", requestedBasin = Net.Data.Basin, data = new List<object>()
            };
            var nums = parameters.Select(p => int.TryParse(p as string, NumberStyles.Integer, Inv, out int n) ? n : -1).ToList();
            if (nums.Count < 3) return ko;
            DateTime now = DateTime.Now;
            Direction dir = Net.Directions.FirstOrDefault(x => x.Route.Uid == nums[1] && x.Dir == nums[2]);
            int pos = dir == null ? -1 : dir.Ids.IndexOf(nums[0]);
            if (pos < 0) return ko;
            Trip trip = Net.TripsAround(dir, now).FirstOrDefault(t => now < t.Expected(pos) + Network.Dwell);
            if (trip == null) return ko;

            VehicleState st = Net.StateAt(trip, now);
            var stops = new List<object>();
            for (int i = 0; i < dir.Ids.Count; i++)
            {
                int status = !st.Started || i > st.Last ? 0 : i < st.Last ? 1 : st.Standing ? 2 : 1;
                NetIdentifier ident = Net.Identifiers[dir.Ids[i]];
                stops.Add(new
                {
                    Name = Net.StopNames[ident.Id],
                    UID = ident.Id.ToString(Inv),
                    Code = ident.Code,
                    Time = trip.Expected(i).ToString("HH:mm", Inv),
                    Pred = st.Started ? 1 : 0,
                    Status = status
                });
            }
            return new
            {
                source, status = "OK", validity = "OK",
                distanceperc = st.Fraction.ToString("0.00", Inv),
                latitude = st.Lat.ToString("0.000000", Inv),
                longitude = st.Lon.ToString("0.000000", Inv),
                vehicle = "", delay = trip.Delay.ToString(Inv), lastcom = "", itinerary = "",
                requestedBasin = Net.Data.Basin, data = stops
            };
        }

        private static object GetMessageList(string source, string basin, string test)
        {
            DateTime now = DateTime.Now;
            bool withTest = string.Equals(test, "true", StringComparison.OrdinalIgnoreCase);
            var list = Net.Data.Messages
                .Where(m => (string.IsNullOrEmpty(basin) || basin == Net.Data.Basin) && (!m.Test || withTest))
                .Where(m => DateTime.Parse(m.Start, Inv) <= now && now <= DateTime.Parse(m.Stop, Inv))
                .Select(m => m.Uid).ToList();
            return new { source, status = "OK", list };
        }

        private static object GetMessages(string source, List<object> parameters)
        {
            var wanted = parameters.Select(p => p as string).ToList();
            var messages = Net.Data.Messages.Where(m => wanted.Contains(m.Uid)).Select(m => new
            {
                uid = m.Uid,
                text = m.Text,
                basin = Net.Data.Basin,
                dateStart = DateTime.Parse(m.Start, Inv).ToString(MessageDateFormat, Inv),
                dateStop = DateTime.Parse(m.Stop, Inv).ToString(MessageDateFormat, Inv),
                clear = "0",
                test = m.Test,
                routeuid = m.Routeuid ?? "",
                targetuid = m.Targetuid ?? "",
                fullscreen = "0"
            }).ToList();
            return new { source, status = "OK", messages };
        }

        // ---------------------------------------------------------------- startup data

        /// <summary>Builds the stop list once, with each identifier's routes and route directions, and its checksum.</summary>
        private static void BuildTargets()
        {
            Targets = new List<object>();
            foreach (NetStop stop in Net.Data.Stops)
            {
                var identifiers = new List<object>();
                foreach (NetIdentifier id in stop.Ids)
                {
                    var serving = Net.Directions.Where(d => d.Ids.Contains(id.Id)).ToList();
                    var directions = serving
                        .Select(d => new { dir = d.Dir, uid = d.Route.Uid, des = d.Terminus, ttfn = (string)null }).ToList();
                    identifiers.Add(new
                    {
                        Id = id.Id.ToString(Inv),
                        Code = id.Code,
                        CodeNat = id.CodeNat,
                        Lat = id.Lat.ToString(Inv),
                        Lon = id.Lon.ToString(Inv),
                        Basin = Net.Data.Basin,
                        Routes = string.Join(",", serving.Select(d => d.Route.Uid).Distinct().OrderBy(u => u)),
                        RoutesDirections = directions
                    });
                }
                Targets.Add(new { Name = stop.Name, Identifiers = identifiers, IsOnDemand = false });
            }

            // FNV-1a over the serialized list: stable between runs, changes when the data does.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Targets, JsonOut)))
            {
                hash = (hash ^ b) * 16777619;
            }
            TargetsCrc = hash == 0 ? 1 : hash;
        }

        /// <summary>Image names the configuration and the routes refer to, relative to /images/.</summary>
        private static void CollectImages()
        {
            using JsonDocument doc = JsonDocument.Parse(ConfigText);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("ClientLogo", out JsonElement logo) && logo.GetString() != "") Images.Add(logo.GetString());
            if (root.TryGetProperty("Tabs", out JsonElement tabs))
            {
                foreach (JsonElement tab in tabs.EnumerateArray())
                {
                    if (tab.TryGetProperty("Image", out JsonElement img) && img.GetString() != "") Images.Add(img.GetString());
                }
            }
            foreach (NetRoute r in Net.Data.Routes.Where(r => !string.IsNullOrEmpty(r.Map)))
            {
                Images.Add("maps/" + Net.Data.Basin + "/" + r.Map);
            }
        }
    }
}
