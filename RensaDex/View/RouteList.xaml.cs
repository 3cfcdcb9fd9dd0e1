/*
 * Shows the routes of the worker's origin basin and opens the stops that serve a chosen route. The
 * constructor loads the routes once, sets the row height and renders the list. Rendering turns
 * each Route into a RouteRenderer, gives each a numeric sort key and sorts them. Selecting a row
 * keeps only the identifiers in Worker.TargetList that list that route's Uid. It then pushes a
 * TargetList page through the navigation that OnAppearing registered under "RouteList", so that
 * registration must happen before any selection.
 */
using System.Collections.Generic;
using RensaDex.Components;
using RensaDex.Model;
using RensaDex.Resources;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class RouteList : ContentPage
    {
        Worker Worker;
        Model.Configuration AppConfiguration;
        List<Route> Routes;
        /// <summary>
        /// Copied into each renderer's Size during conversion, so changing it after the constructor
        /// has rendered the list does not affect rows already built.
        /// </summary>
        public int RouteSize = 0;
        int DefaultHeightListRow;
        OSFont FontSelected;

        /// <summary>
        /// Leaves Worker, configuration and Routes unset and never renders, so the list stays
        /// empty.
        /// </summary>
        public RouteList()
        {
            InitializeComponent();
        }

        public RouteList(Worker worker, Model.Configuration appConfiguration)
        {
            InitializeComponent();

            Worker = worker;
            AppConfiguration = appConfiguration;
            Routes = Worker.GetRoutes(Worker.BasinOrigin);
            Title = AppResource.TextRoutes;

            // Android with circular icons uses 60 instead of 66; this is only the base for the
            // font helper, because RenderList replaces it with FontSelected.RowHeight.
            DefaultHeightListRow = 66;
            if (Device.RuntimePlatform == Device.Android && AppConfiguration.IsRouteIconCircular)
            {
                DefaultHeightListRow = 60;
            }
            RoutesListView.RowHeight = DefaultHeightListRow;

            //Ajustar para tamaño de letra del usuario
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 3.5);

            RenderList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The check stops a second entry being added when the page appears again, for example
            // after returning from TargetList; the first Navigation stored is kept.
            if (!Helper.ApplicationStack.ContainsKey("RouteList"))
            {
                Helper.ApplicationStack.Add("RouteList", Navigation);
            }
        }

        void RenderList()
        {
            List<RouteRenderer> RouteCollection = new List<RouteRenderer>();
            foreach (Route route in Routes)
            {
                RouteCollection.Add(ConvertRouteToRouteRenderer(route));
            }
            
            SortRoutes(RouteCollection);

            RoutesListView.RowHeight = FontSelected.RowHeight;
            RoutesListView.ItemsSource = RouteCollection;
        }

        void SortRoutes (List<RouteRenderer> RoutesList)
        {
            // Numeric line codes sort by their value; non-numeric ones get 100, 101, … in list
            // order. For lines "12", "A", "3", "B" the keys are 12, 100, 3, 101, so the order
            // becomes 3, 12, A, B. A numeric line of 100 or more mixes in with the non-numeric
            // keys.
            int NonNumeric = 100;
            foreach (RouteRenderer route in RoutesList)
            {
                try
                {
                    route.LineCode = int.Parse(route.Line);
                }
                catch (System.Exception)
                {
                    //no es numerica
                    route.LineCode = NonNumeric;
                    NonNumeric++;
                }
            }
            RoutesList.Sort((a, b) => a.LineCode.CompareTo(b.LineCode));
        }

        RouteRenderer ConvertRouteToRouteRenderer(Route route)
        {
            RouteRenderer routeRenderer = new RouteRenderer();

            routeRenderer.Uid = route.Uid;
            // Route colours come without the leading '#', which is added here to form hex colour
            // strings.
            routeRenderer.BackgroundColor = "#" + route.Backcolor;
            routeRenderer.ForegroundColor = "#" + route.Forecolor;

            //Cargar el Icon antes que el label 
            if (Helper.HasRouteIcon(route))
            {
                routeRenderer.IsIconAvailable = true;
                routeRenderer.IsFrameAvailable = false;
                routeRenderer.ImageSource = route.Icon;
            }
            else 
            {
                routeRenderer.IsIconAvailable = false;
                routeRenderer.IsFrameAvailable = true;
                // A corner radius of 0 gives a square frame; circular mode rounds it with 35 on
                // Android and 30 elsewhere.
                routeRenderer.FrameCornerRadius = 0;
                if (AppConfiguration.IsRouteIconCircular)
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        routeRenderer.FrameCornerRadius = 35;
                    }
                    else
                    {
                        routeRenderer.FrameCornerRadius = 30;
                    }
                }
            }

            // When the user's font is enlarged, the line label drops to Micro so it fits the row.
            if (FontSelected.HasIncreaseFont)
            {
                routeRenderer.LineFontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
            }
            else
            {
                routeRenderer.LineFontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            }

            routeRenderer.Line = route.Code;
            routeRenderer.Size = RouteSize;
            routeRenderer.Description = route.Description;

            // The map button appears only when the route has a non-empty Map value.
            if (route.Map != null && route.Map != "")
            {
                routeRenderer.IsButtonVisible = true;
            }
            else
            {
                routeRenderer.IsButtonVisible = false;
            }
            // Pairs the displayed line code with the route's map value for the row.
            routeRenderer.MapCollection = new System.Tuple<string, string>(routeRenderer.Line, route.Map);

            return routeRenderer;
        }

        private void RoutesListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            RouteRenderer SelectedItemRenderer = (RouteRenderer)e.SelectedItem;
            if (SelectedItemRenderer == null) { return; }

            //El hecho de poder consultar las sublíneas
            //para un recorrido de paradas le da poder al usuario
            //para consultar las paradas de las sublíneas sin necesidad
            //de enviar la direccion.
            List<Target> Targets = new List<Target>();
            foreach (Target target in Worker.TargetList)
            {
                Target RouteTarget = new Target();
                RouteTarget.Identifiers = new List<Identifier>();
                RouteTarget.Name = target.Name;
                
                foreach (Identifier identifier in target.Identifiers)
                {
                    // Identifier.Routes holds comma-separated route Uids. Wrapping it in commas
                    // makes the ",Uid," search match whole entries only: "3,13" becomes ",3,13,",
                    // which contains ",3," but not ",1,". This changes the shared identifier
                    // objects in Worker.TargetList, and the StartsWith check stops them being
                    // wrapped twice.
                    if (!identifier.Routes.StartsWith(","))
                    {
                        identifier.Routes = "," + identifier.Routes + ",";
                    }
                    string searchCriterion = string.Format(",{0},", SelectedItemRenderer.Uid);
                    if (identifier.Routes.Contains(searchCriterion))
                    {
                        RouteTarget.Identifiers.Add(identifier);
                    }
                }
                
                // Targets with no identifier serving the route are dropped.
                if (RouteTarget.Identifiers.Count > 0)
                {
                    Targets.Add(RouteTarget);
                }
            }
            Helper.ApplicationStack["RouteList"].PushAsync(new TargetList(Worker, AppConfiguration, Targets, SelectedItemRenderer));

            // Clearing the selection lets the same row be chosen again; the resulting null
            // selection event returns at the check above.
            RoutesListView.SelectedItem = null;
        }

        void VisualizeMap ()
        {
            RouteRenderer SelectedItemRenderer = (RouteRenderer)this.RoutesListView.SelectedItem;
            // The map image URL is built from the configured image base, the requested basin and
            // the line code; the validity result is discarded.
            string Url = AppConfiguration.ImageUrl + "/entities/" + AppConfiguration.BasinRequested + "/" + SelectedItemRenderer.Line + ".png";
            if (Helper.IsInternetAvailable())
            {
                _ = Helper.IsValidUrl(Url).Result;
            }
        }

        private void CustomImageButton_Clicked(object sender, System.EventArgs e)
        {
        }
    }
}
