/*
 * Shows one route on a map: its stops as pins, joined by an optional line, plus a pin for each
 * vehicle running the same route in the same direction. The constructor stores the worker,
 * configuration and itineraries, loads all targets from the database and hides the map.
 * OnAppearing sets the worker's itinerary callback. The first callback draws stops and vehicles on
 * the main thread and centres the map on the named stop. Later callbacks compute vehicle positions
 * before switching to the main thread, then replace the previous vehicle pins; IsFirstOpening and
 * PreviousBusPositions carry the state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using RensaDex.Components;

using RensaDex.Resources;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapRouting : ContentPage
    {
        private Worker Worker;
        private Itenerary Itenerary;
        private Model.Configuration AppConfiguration;
        private string RouteCode;
        private List<Target> TargetsRouting;
        /// <summary>
        /// Positions of the vehicle pins added by the last refresh; the next refresh looks up its
        /// pins by these positions to remove them.
        /// </summary>
        private List<Position> PreviousBusPositions;
        /// <summary>
        /// Fixed "." decimal separator, so coordinate parsing does not depend on the device
        /// culture; "46.5" always parses as 46.5.
        /// </summary>
        NumberFormatInfo nfi;
        /// <summary>
        /// True until the first render has run; it makes the itinerary callback choose between a
        /// full draw and a vehicle-only refresh.
        /// </summary>
        private bool IsFirstOpening;
        private string TargetName;
        private Itenerary StartingItenerary;

        /// <summary>
        /// Only builds the XAML components; none of the fields are set.
        /// </summary>
        public MapRouting ()
        {
            InitializeComponent ();
        }

        public MapRouting(Worker worker, Model.Configuration appConfiguration, string routeCode, Itenerary itenerary, string targetName, Itenerary startingItenerary)
        {
            InitializeComponent();

            Worker = worker;

            Title = AppResource.TextMap;

            PreviousBusPositions = new List<Position>();
            Itenerary = itenerary;
            TargetName = targetName;             
            // The custom pin list must exist before DrawPins and RefreshBusPosition insert into
            // it.
            RoutingMap.CustomPins = new List<CustomPin>();
            StartingItenerary = startingItenerary;

            nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";

            ChangeMapButton.IconImageSource = IconManager.Satellite;

            AppConfiguration = appConfiguration;
            // Worker must already be set, since the lookup goes through its database;
            // GetTargetByIdentifierId later searches this one snapshot.
            TargetsRouting = GetAllTargets();
            RouteCode = routeCode;

            IsFirstOpening = true;
            // The map stays hidden behind the activity indicator until RenderComponent shows it.
            RoutingMap.IsVisible = false;
        }

        private void RenderComponent()
        {
            Device.BeginInvokeOnMainThread(() => {
                // A second batch may queue a render before the first one ran; only the first
                // draws.
                if (!IsFirstOpening) return;

                MapActivityIndicator.IsVisible = false;
                RoutingMap.IsVisible = true;

                try
                {
                    DrawPins();
                }
                catch(Exception ex)
                {
                    Output.WriteLog("RenderComponent", ex.Message);
                }

                // Cleared only after DrawPins, so DrawPins still sees the first opening and
                // centres the map; it is cleared even if drawing threw, so the draw is not
                // retried.
                IsFirstOpening = false;
            });

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Assigning replaces any handler set before, so each appearance leaves exactly this
            // page's handler on the worker.
            Worker.ItenerariesReceived = (sender, e) =>
            {
                if (IsFirstOpening)
                {
                    RenderComponent();
                }
                else
                {
                    var BusPositions = GetAllBusPositions();

                    Device.BeginInvokeOnMainThread(() => {                     
                        RefreshBusPosition(BusPositions);
                    });
                }                
            };
        }

        /// <summary>
        /// Removes the old vehicle pins, adds one pin per position and remembers the list. It
        /// returns the first position, or (0,0) for an empty list.
        /// </summary>
        private Position RefreshBusPosition(List<Position> BusPositions)
        {
            double buslat = 0;
            double buslon = 0;

            if (PreviousBusPositions.Count > 0)
                RemovePreviousBusPositions();

            foreach (Position pos in BusPositions)
            {
                // buslat and buslon take the first position's coordinates and then gate every pin;
                // because GetAllBusPositions keeps only positive coordinates, each position gets a
                // pin.
                if (buslat == 0 && buslon == 0)
                {
                    buslat = pos.Latitude;
                    buslon = pos.Longitude;
                }

                if (buslat > 0 && buslon > 0)
                {
                    string IconPath = "";

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        IconPath = AppConfiguration.ImageUrl + "/entities/" + AppConfiguration.BasinRequested + "/" + RouteCode + ".png";
                    }
                    else if (Device.RuntimePlatform == Device.Android)
                    {
                        // On Android the file name gets an "A" prefix; route code "12" gives
                        // ".../A12.png" instead of ".../12.png".
                        IconPath = AppConfiguration.ImageUrl + "/entities/" + AppConfiguration.BasinRequested + "/A" + RouteCode + ".png";
                    }

                    CustomPin p = new CustomPin()
                    {
                        Name = "Vehicle",
                        Label = AppResource.TextVehicle,
                        Icon = IconPath,
                        Type = PinType.Generic,
                        CType = CustomPin.CustomType.Bus,
                        Position = pos,
                    };

                    // Inserting at index 0 puts vehicle pins ahead of the stop pins, and both
                    // lists are changed together so they stay in step.
                    RoutingMap.Pins.Insert(0, p);
                    RoutingMap.CustomPins.Insert(0, p);
                }

            }

            // Keeps this exact list so the next refresh removes these pins.
            PreviousBusPositions = BusPositions;

            return new Position(buslat, buslon);
        }

        /// <summary>
        /// For each previous position, removes the first custom pin at an equal position from both
        /// pin lists.
        /// </summary>
        private void RemovePreviousBusPositions()
        {
            if (PreviousBusPositions.Count == 0)
                return;

            foreach (Position pos in PreviousBusPositions)
            {
                foreach (CustomPin pin in RoutingMap.CustomPins)
                {
                    if (pos == pin.Position)
                    {
                        RoutingMap.Pins.Remove(pin);
                        RoutingMap.CustomPins.Remove(pin);
                        // Leaving the inner loop at once is required: continuing to enumerate a
                        // List after removing from it throws InvalidOperationException.
                        break;
                    }
                }
            }
        }

        private List<Target> GetAllTargets()
        {
            return Worker.Database.GetAllTarget();
        }

        /// <summary>
        /// Returns a new Target holding the stop's name and only the matching identifier, so
        /// callers read that stop's coordinates from Identifiers[0]; returns null when no
        /// identifier matches.
        /// </summary>
        private Target GetTargetByIdentifierId(string uid)
        {
            Target target = new Target();

            foreach (Target t in TargetsRouting)
            {
                foreach (Identifier id in t.Identifiers)
                {
                    if (id.Id == uid)
                    {
                        target.Name = t.Name;

                        target.Identifiers = new List<Identifier>();
        
                        target.Identifiers.Add(id);

                        return target;
                    }
                }
            }

            return null;
        }

        private TargetDatabase GetTargetByUid(int uid)
        {
            TargetDatabase target = null;

            // Runs the async lookup on the thread pool and blocks the caller until it finishes.
            Task.Run(async () => target = await Worker.Database.GetTargetByUidAsync(uid)).Wait();

            return target;
        }

        /// <summary>
        /// Collects positions for the vehicles in the worker's list that share this page's route
        /// and direction.
        /// </summary>
        private List<Position> GetAllBusPositions()
        {
            var BusPositions = new List<Position>();

            foreach (Itenerary vehicle in Worker.ItenerariesList)
            {
                if (Itenerary.Dir == vehicle.Dir && Itenerary.Route == vehicle.Route)
                {
                    var lat = 0d;
                    var lon = 0d;

                    // A vehicle reporting a last stop at distance zero is placed on that stop's
                    // stored coordinates; otherwise, or when the stop is not found, its reported
                    // coordinates are parsed.
                    if (vehicle.LastTargetUid > 0 && vehicle.LastTargetDistance == 0)
                    {
                        TargetDatabase target = GetTargetByUid(vehicle.LastTargetUid);

                        if (target != null)
                        {
                            lat = target.Lat;
                            lon = target.Lon;
                        }
                        else
                        {
                            lat = double.Parse(vehicle.Latitude, nfi);
                            lon = double.Parse(vehicle.Longitude, nfi);
                        }
                    }
                    else
                    {
                        lat = double.Parse(vehicle.Latitude, nfi);
                        lon = double.Parse(vehicle.Longitude, nfi);
                    }

                    // Positions with a zero or negative latitude or longitude are dropped, so
                    // (0,0) is never pinned.
                    if (lat > 0 && lon > 0)
                    {
                        Position p = new Position(lat, lon);

                        BusPositions.Add(p);
                    }
                }
            }

            return BusPositions;
        }

        private void DrawPins()
        {
            // Vehicle pins are added first, then stop pins are appended behind them.
            var BusPositions = GetAllBusPositions();

            RefreshBusPosition(BusPositions);

            Position last = new Position();
            Position center = new Position();

            int stopIndex = 0;
            Polyline poly = new Polyline();

            foreach (RoutingTarget r in Worker.RoutingTargets)
            {
                Target t = GetTargetByIdentifierId(r.UID);

                // Commas are turned into dots first, so both "46,5" and "46.5" parse to 46.5.
                var lat = double.Parse(t.Identifiers[0].Lat.Replace(',', '.'), nfi);
                var lon = double.Parse(t.Identifiers[0].Lon.Replace(',', '.'), nfi);                

                // The map centres on the stop whose name matches TargetName; if none matches,
                // center stays the default (0,0).
                if (t.Name == TargetName)
                {
                    center = new Position(lat, lon);
                }

                last = new Position(lat, lon);

                CustomPin.CustomType customType;

                // The first and last stops are termini, and a single stop is a terminus.
                if (stopIndex == 0)
                {
                    customType = CustomPin.CustomType.Terminus;
                }
                else if (stopIndex == (Worker.RoutingTargets.Count - 1))
                {
                    customType = CustomPin.CustomType.Terminus;
                }
                else
                {
                    customType = CustomPin.CustomType.Stop;
                }

                stopIndex += 1;

                CustomPin pin = new CustomPin()
                {
                    Name = t.Name,
                    Label = t.Name,
                    Type = PinType.Generic,
                    Address = "",
                    CType = customType,
                    Position = last,
                    Status = r.Status
                };
                 
                // Stops join the line only when this setting is 1; otherwise the line is still
                // added, but with an empty path.
                if (AppConfiguration.IsRouteVisibleOnMap == 1)
                {
                    poly.Geopath.Add(last);
                }
                RoutingMap.Pins.Add(pin);
                RoutingMap.CustomPins.Add(pin);
            }

            poly.StrokeColor = Color.FromHex(AppConfiguration.SelectedTabColor);
            poly.StrokeWidth = 5;

            RoutingMap.MapElements.Add(poly);

            // DrawPins runs from RenderComponent before the flag is cleared, so the first draw
            // centres the map.
            if(IsFirstOpening)
                CenterPositionOnMap(center);
        }

        void CenterPositionOnMap(Position position)
        {
            try
            {
                // Shows a region of 1 km radius around the chosen stop.
                MapSpan span = MapSpan.FromCenterAndRadius(
                    position,
                    Distance.FromKilometers(1));
                RoutingMap.MoveToRegion(span);
            }
            catch (Exception ex)
            {
                Output.WriteLog("CenterPositionOnMap", ex.Message);
            }
        }

        /// <summary>
        /// Switches between street and satellite views; the icon shows the type the next tap will
        /// switch to. Any other map type is left unchanged.
        /// </summary>
        void ChangeMapButton_Clicked(object sender, EventArgs e)
        {
            if (RoutingMap.MapType == MapType.Street)
            {
                RoutingMap.MapType = MapType.Satellite;
                ChangeMapButton.IconImageSource = IconManager.Street;
            }
            else if (RoutingMap.MapType == MapType.Satellite)
            {
                RoutingMap.MapType = MapType.Street;
                ChangeMapButton.IconImageSource = IconManager.Satellite;
            }
        }

        protected override void OnDisappearing()
        {
            // Before the page goes away, the worker is asked to load routings again for the
            // itinerary passed in as the starting one.
            Worker.LoadRoutings(StartingItenerary, false);

            base.OnDisappearing();
        }

    }
}
