// Stand-in for the real-time transport (RTPI) server, which cannot be had here.
// Loads network.json (stops, routes, timetable, messages) and works out trips and vehicle
// positions from the timetable and the local clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RtpiServer
{
    public class NetIdentifier { public int Id; public string Code; public string CodeNat; public double Lat; public double Lon; }
    public class NetStop { public string Name; public List<NetIdentifier> Ids; }
    public class NetRouteStop { public int Id; public int? Back; public int Min; }
    public class NetTrips { public int Dir; public string First; public string Last; public int Every; }
    public class NetRoute
    {
        public int Uid; public string Code; public string External; public string Description;
        public string Forecolor; public string Backcolor; public string Map; public string TransType;
        public List<NetRouteStop> Stops; public List<NetTrips> Trips;
    }
    public class NetMessage { public string Uid; public string Text; public string Routeuid; public string Targetuid; public bool Test; public string Start; public string Stop; }

    public class NetData
    {
        public string Basin;
        public List<NetStop> Stops;
        public List<NetRoute> Routes;
        public List<NetMessage> Messages;
    }

    /// <summary>One direction of a route: identifier ids in running order and minutes from the first stop.</summary>
    public class Direction
    {
        public NetRoute Route;
        public int Dir;
        public List<int> Ids = new List<int>();
        public List<int> Offsets = new List<int>();
        public NetTrips Trips; // null: no trips at all in this direction
        public string Terminus;
    }

    /// <summary>One run of a direction on a given day.</summary>
    public class Trip
    {
        public Direction Direction;
        public DateTime Start; // scheduled departure from the first stop
        public int Index;      // number of the trip in the day
        public int Delay => Index % 3;

        public DateTime Scheduled(int stop) => Start.AddMinutes(Direction.Offsets[stop]);
        public DateTime Expected(int stop) => Scheduled(stop).AddMinutes(Delay);
    }

    /// <summary>Where a trip's vehicle is at a given moment.</summary>
    public class VehicleState
    {
        public bool Started;   // false: still waiting to leave the first stop
        public int Last = -1;  // index of the last stop reached
        public bool Standing;  // standing at stop Last
        public double Fraction; // part of the segment Last -> Last+1 travelled
        public double Lat, Lon;
        public int Distance;   // metres from stop Last
    }

    public class Network
    {
        public static readonly TimeSpan Dwell = TimeSpan.FromSeconds(30);

        public NetData Data;
        public Dictionary<int, NetIdentifier> Identifiers = new Dictionary<int, NetIdentifier>();
        public Dictionary<int, string> StopNames = new Dictionary<int, string>();
        public List<Direction> Directions = new List<Direction>();

        public static Network Load(string path)
        {
            var options = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
            var net = new Network { Data = JsonSerializer.Deserialize<NetData>(File.ReadAllText(path), options) };
            foreach (NetStop stop in net.Data.Stops)
            {
                foreach (NetIdentifier id in stop.Ids)
                {
                    net.Identifiers[id.Id] = id;
                    net.StopNames[id.Id] = stop.Name;
                }
            }
            foreach (NetRoute route in net.Data.Routes)
            {
                var d1 = new Direction { Route = route, Dir = 1 };
                int total = 0;
                foreach (NetRouteStop rs in route.Stops)
                {
                    total += rs.Min;
                    d1.Ids.Add(rs.Id);
                    d1.Offsets.Add(total);
                }
                var d2 = new Direction { Route = route, Dir = 2 };
                for (int i = route.Stops.Count - 1; i >= 0; i--)
                {
                    d2.Ids.Add(route.Stops[i].Back ?? route.Stops[i].Id);
                    d2.Offsets.Add(total - d1.Offsets[i]);
                }
                foreach (Direction d in new[] { d1, d2 })
                {
                    d.Trips = route.Trips?.FirstOrDefault(t => t.Dir == d.Dir);
                    d.Terminus = net.StopNames[d.Ids[d.Ids.Count - 1]];
                    net.Directions.Add(d);
                }
            }
            return net;
        }

        public NetRoute GetRoute(int uid) => Data.Routes.FirstOrDefault(r => r.Uid == uid);

        /// <summary>Trips of a direction scheduled yesterday, today and tomorrow, in time order.</summary>
        public List<Trip> TripsAround(Direction d, DateTime now)
        {
            var list = new List<Trip>();
            if (d.Trips == null) return list;
            TimeSpan first = TimeSpan.Parse(d.Trips.First);
            TimeSpan last = TimeSpan.Parse(d.Trips.Last);
            for (int day = -1; day <= 1; day++)
            {
                DateTime date = now.Date.AddDays(day);
                int index = 0;
                for (TimeSpan t = first; t <= last; t = t.Add(TimeSpan.FromMinutes(d.Trips.Every)))
                {
                    list.Add(new Trip { Direction = d, Start = date + t, Index = index++ });
                }
            }
            return list;
        }

        public VehicleState StateAt(Trip trip, DateTime now)
        {
            var st = new VehicleState();
            List<int> ids = trip.Direction.Ids;
            if (now < trip.Expected(0))
            {
                st.Lat = Identifiers[ids[0]].Lat;
                st.Lon = Identifiers[ids[0]].Lon;
                return st;
            }
            st.Started = true;
            int last = 0;
            while (last + 1 < ids.Count && trip.Expected(last + 1) <= now) last++;
            st.Last = last;
            NetIdentifier a = Identifiers[ids[last]];
            st.Standing = last == ids.Count - 1 || now < trip.Expected(last) + Dwell;
            if (st.Standing)
            {
                st.Lat = a.Lat;
                st.Lon = a.Lon;
                return st;
            }
            NetIdentifier b = Identifiers[ids[last + 1]];
            double moving = (trip.Expected(last + 1) - trip.Expected(last) - Dwell).TotalSeconds;
            st.Fraction = Math.Clamp((now - trip.Expected(last) - Dwell).TotalSeconds / moving, 0, 1);
            st.Lat = a.Lat + (b.Lat - a.Lat) * st.Fraction;
            st.Lon = a.Lon + (b.Lon - a.Lon) * st.Fraction;
            st.Distance = (int)(Metres(a, b) * st.Fraction);
            return st;
        }

        private static double Metres(NetIdentifier a, NetIdentifier b)
        {
            double r = 6371000, rad = Math.PI / 180;
            double dLat = (b.Lat - a.Lat) * rad, dLon = (b.Lon - a.Lon) * rad;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(a.Lat * rad) * Math.Cos(b.Lat * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * r * Math.Asin(Math.Sqrt(h));
        }
    }
}
