/*
 * Shows stops as alphabetical letter groups with a search box or, when toggled, the stops within a
 * configured radius of the device's last known location, and opens a TargetIteneraryPage for a
 * chosen stop. One constructor serves the main stop list and registers its Navigation in
 * Helper.ApplicationStack; the other shows a route's stops without the search box. OnAppearing
 * rebuilds the grouped list into TargetsGrouped, which the search handler filters and regroups on
 * each keystroke without replacing it. Picking a stop clears open itineraries, asks Worker to load
 * the stop's itineraries and pushes the new page on the navigation stored under StackRootPage. A
 * message banner is redrawn on appearing and whenever Worker reports messages, and its timer is
 * stopped when the page disappears.
 */
using RensaDex.Model;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RensaDex.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargetList : ContentPage
    {
        #region variables
        /// <summary>
        /// Full grouped list built from IncomingTarget; the search filter always reads from it, and
        /// the iOS scroll handler compares the ItemsSource against this exact instance.
        /// </summary>
        List<TargetGrouped> TargetsGrouped = new List<TargetGrouped>();
        /// <summary>
        /// Stops this page lists: Worker.TargetList in the normal flow, or the route's stops when
        /// opened from a route.
        /// </summary>
        List<Target> IncomingTarget;
        Model.Configuration AppConfiguration;
        ColorTypeConverter ColorConverter;
        /// <summary>
        /// True while the near-me list is shown instead of the grouped list; flipped by
        /// ToolbarItem_Clicked and read by OnAppearing.
        /// </summary>
        bool IsNearMeSelected;
        bool IsComingFromRoutePage;
        Worker Worker;
        /// <summary>
        /// Header height passed to each letter group; only the normal constructor sets it, so in
        /// the route flow it stays 0.
        /// </summary>
        double GroupHeight;
        int CountTyping;
        /// <summary>
        /// Key into Helper.ApplicationStack naming the navigation stack that detail pages are
        /// pushed onto.
        /// </summary>
        string StackRootPage;
        OSFont FontSelected;
        ComputeSimilarity computeSimilarity = new ComputeSimilarity();
        /// <summary>
        /// Base row height from which FontSelected derives the row height for the user's font size.
        /// </summary>
        int DefaultHeightListRow;
        Location UserLocation;
        #endregion
        public TargetList()
        {
            InitializeComponent();
        }

        //Normal flow
        public TargetList(Worker worker, Model.Configuration appConfiguration, ColorTypeConverter ColorConverter)
        {
            InitializeComponent();
            // Stores the dependencies this page reads later: Worker for stops and itineraries,
            // AppConfiguration for colours, radius and banner length.
            this.Worker = worker;
            this.AppConfiguration = appConfiguration;
            this.IncomingTarget = Worker.TargetList;
            this.ColorConverter = ColorConverter;
            Title = AppResource.TextStops;
            ToolbarButton.IconImageSource = IconManager.NearMePin;
            TargetEntry.Placeholder = AppResource.TextSearchPlaceholder;
            this.CountTyping = 0;
            this.GroupHeight = 30;
            this.IsComingFromRoutePage = false;
            StackRootPage = "TargetList";
            
            // The XAML row height is captured before any change so font scaling always starts from
            // the same base.
            DefaultHeightListRow = TargetListView.RowHeight;
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow);

            // Registers this page's Navigation once under "TargetList"; a second instance keeps
            // the first registration, so pushes go to the first page's stack.
            if (!Helper.ApplicationStack.ContainsKey(StackRootPage))
            {
                Helper.ApplicationStack.Add(StackRootPage, Navigation);
            }
        }
        //Coming from route
        public TargetList(Worker worker, Model.Configuration appConfiguration, List<Target> targets, RouteRenderer SelectedRoute)
        {
            InitializeComponent();
            this.Worker = worker;
            this.AppConfiguration = appConfiguration;
            this.IncomingTarget = targets;
            Title = AppResource.TextRoute +" "+ SelectedRoute.Line;
            this.IsComingFromRoutePage = true;
            // With the search box hidden, the list moves to row 0 and spans all three grid rows.
            Grid.SetRow(TargetListView, 0);
            Grid.SetRowSpan(TargetListView, 3);
            SearchFrameBox.IsVisible = false;
            StackRootPage = "RouteList";

            // A fixed base height is used here instead of the XAML row height.
            DefaultHeightListRow = 50;
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow);
        }

        private List<TargetGrouped> SetListItems(List<Target> targets)
        {
            // Groups by the upper-cased first letter of each name, sorts names inside a group and
            // sorts groups by title; for example "Bern", "Aarau", "Basel" give A: [Aarau] and B:
            // [Basel, Bern].
            var LetterGroups = targets.GroupBy(x => x.Name.Substring(0,1).ToUpper(), (alphabet, subList) => new GroupList(alphabet, subList.OrderBy(x => x.Name).ToList()))
                  .OrderBy(x => x.Title).ToList();

            List<TargetGrouped> TargetsGrouped = new List<TargetGrouped>();

            foreach(GroupList l in LetterGroups)
            {
                TargetGrouped g = new TargetGrouped(l.Title, GroupHeight, AppConfiguration.SelectedTabColor);

                foreach (Target t in l.Targets)
                {
                    // Each row is a new Target holding only Name and Identifiers, so other
                    // properties of the incoming stops do not reach the list.
                    g.Add(new Target { Name = t.Name, Identifiers = t.Identifiers });
                }

                TargetsGrouped.Add(g);
            }
            
            return TargetsGrouped;
        }

        /// <summary>
        /// Returns a name-sorted copy, or null for a null or empty list; callers read null as "no
        /// stops to show".
        /// </summary>
        private List<Target> SortTargets(List<Target> Targets)
        {
            if(Targets != null && Targets.Count > 0)
            {
                return Targets.OrderBy(t => t.Name).ToList();
            }
            return null;
        }

        #region searchBox:TextEvent
        private void TargetEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box shows the full list again; text made only of spaces is handled further
            // down after trimming.
            if (TargetEntry.Text == null || TargetEntry.Text == "")
            {
                //show all
                List<Target> Targets = SortTargets(this.IncomingTarget);
                if(Targets != null)
                {
                    this.TargetsGrouped = SetListItems(Targets);
                    TargetListView.ItemsSource = this.TargetsGrouped;
                }
                return;
            }

            string Term = TargetEntry.Text.Trim();

            List<Target> Matches = new List<Target>();

            //keep the text readable in dark mode
            Device.BeginInvokeOnMainThread(() => {
                // In dark theme the text is black on a white entry background and white otherwise.
                if (Application.Current.RequestedTheme == OSAppTheme.Dark)
                {
                    if (TargetEntry.BackgroundColor == Color.White)
                    {
                        TargetEntry.TextColor = Color.Black;
                    }
                    else
                    {
                        TargetEntry.TextColor = Color.White;
                    }
                }
            });



            // Reached when the text is only spaces, e.g. "  " trims to "", which restores the full
            // grouped list.
            if (Term == "")
            {
                TargetListView.RowHeight = FontSelected.RowHeight;
                TargetListView.ItemsSource = this.TargetsGrouped;
                return;
            }
            else
            {
                //filter list
                foreach (TargetGrouped gr in this.TargetsGrouped)
                {
                    // Compares lower-cased strings, so "BERN" finds "Bern"; a name with no
                    // substring match is still kept when its similarity score to the term is at
                    // least 0.6.
                    foreach (Target t in gr)
                    {
                        if (t.Name.ToLower().Contains(Term.ToLower()))
                        {
                            Matches.Add(t);
                        }
                        else if (computeSimilarity.CalculateSimilarity(t.Name.ToLower(), Term.ToLower()) >= 0.6)
                        {
                            Matches.Add(t);
                        }
                    }
                }
                // The matches are regrouped into a new list shown in the view while TargetsGrouped
                // stays intact, so the next keystroke filters the full list again.
                this.TargetListView.ItemsSource = SetListItems(Matches);
            }
        }
        #endregion

        #region listbox:TextEvent
        private void TargetListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Resetting SelectedItem to null at the end raises this event again with a null item,
            // which this return ignores.
            if (e.SelectedItem == null) return;

            if (Device.RuntimePlatform != Device.Android)
            {
                TargetEntry.Text = "";
            }
            if (Helper.IsInternetAvailable())
            {
                var ItemSelected = (Target)e.SelectedItem;

                // Open itineraries are cleared before loading new ones for the selected stop's
                // ids, and only then is the page pushed.
                Helper.DeleteItenerariesOpen();

                List<int> TargetIds = Helper.GetTargetIds(ItemSelected);
                this.Worker.LoadIteneraries(TargetIds, false);
                Helper.ApplicationStack[StackRootPage].PushAsync(new TargetIteneraryPage(ItemSelected, Worker, AppConfiguration, StackRootPage));
            }
            else
            {
                // Without a connection nothing is loaded or pushed; the alert is not awaited, so
                // the selection is cleared right away.
                DisplayAlert(AppResource.TextTitleNoInternet, AppResource.TextContentNoInternet, AppResource.TextOk);
            }
            //nullify the item when returning
            TargetListView.SelectedItem = null;
        }
        #endregion

        #region message
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Recomputed on every appearance so a font size changed while the page was hidden
            // applies to the rows.
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow);

            if (Device.RuntimePlatform == Device.iOS)
            {
                Worker.ChangeStatus(Worker.Status.AppOpen);
            }

            // Clears any search left from before, so the list starts unfiltered.
            TargetEntry.Text = "";
            // The near-me view is restored after returning from a detail page, and its distances
            // are recomputed from the current location.
            if (!IsNearMeSelected)
            {
                List<Target> Targets = SortTargets(this.IncomingTarget);
                if (Targets != null)
                {
                    this.TargetsGrouped = SetListItems(Targets);
                    NoDataLbl.IsVisible = false;
                    TargetListView.IsVisible = true;
                    TargetListView.RowHeight = FontSelected.RowHeight;
                    TargetListView.ItemsSource = this.TargetsGrouped;
                }
                else
                {
                    NoDataLbl.IsVisible = true;
                    NoDataLbl.Text = AppResource.TextNoStops;
                    TargetListView.IsVisible = false;
                }
            }
            else
            {
                FillNearestList();
            }

            //====================
            //  MESSAGE BANNER
            //====================
            Worker.MessagesReceived = Message_Received;
            // Draws the banner once now; later updates come through Message_Received, assigned
            // just above, and the plain assignment replaces any handler set before.
            RenderMessages();
        }
        private void Message_Received(object sender, EventArgs e)
        {
            RenderMessages();
        }
        private void RenderMessages()
        {
            List<ch.pelvafen.lib.rtpiclient.Model.Message> GeneralMessages = Helper.GetGeneralMessages(Worker);
            // With no general messages nothing is done, and any banner already running keeps
            // going.
            if (GeneralMessages.Count > 0)
            {
                // The running banner timer is stopped before a new one is started, so two banners
                // never rotate at once.
                Helper.StopMessageTimer();

                // The banner is laid out against whichever list is visible: the grouped list or
                // the near-me list.
                if (TargetListView.IsVisible)
                {

                    Helper.RenderMessagesBanner(GeneralMessages, MessageFrame, TargetListView, MessageLbl, MessageScrollView, MessagesNumber, AppConfiguration.MessageMaxChar);
                }
                else
                {
                    Helper.RenderMessagesBanner(GeneralMessages, MessageFrame, NearestTargetListView, MessageLbl, MessageScrollView, MessagesNumber, AppConfiguration.MessageMaxChar);
                }

            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            //Stop message on the background if message widget is visible
            Helper.StopMessageTimer();
        }
        #endregion
        #region NearMessage
        private void ShowTargetList()
        {
            // Hides the near-me list and the no-data label and brings back search box and grouped
            // list, with TargetsGrouped as it was last built.
            NearestTargetListView.IsVisible = false;
            NoDataLbl.IsVisible = false;

            SearchFrameBox.IsVisible = true;
            TargetListView.IsVisible = true;
            Title = AppResource.TextTimeTable;
            ToolbarButton.Text = AppResource.TextStopsNearToMe;
            TargetListView.RowHeight = FontSelected.RowHeight;
            TargetListView.ItemsSource = this.TargetsGrouped;
            ToolbarButton.IconImageSource = IconManager.NearMePin;
        }
        /// <summary>
        /// The flag is flipped after the view is switched, and FillNearestList is not awaited, so
        /// the flag is already true while the nearby stops are still loading.
        /// </summary>
        private void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            //Show All
            if (IsNearMeSelected)
            {
                ShowTargetList();
            }
            //Show near me
            else
            {
                SearchFrameBox.IsVisible = false;
                TargetListView.IsVisible = false;
                Title = AppResource.TextStopsNearToMe;
                ToolbarButton.Text = AppResource.TextShowAll;
                NearestTargetListView.IsVisible = true;
                ToolbarButton.IconImageSource = IconManager.Bars;
                FillNearestList();
                
            }

            IsNearMeSelected = !IsNearMeSelected;
        }

        /// <summary>
        /// A null result means missing location permission or a failure while locating, an empty
        /// list means no stop in range, and anything else is shown sorted by distance.
        /// </summary>
        async void FillNearestList()
        {
            //1. Call function that return near targets whithin the radius 
            List<NearestTarget> NearestTargets = await RetreiveNearestTargets();

            //2. Check that the list contain/not data
            if (NearestTargets == null)
            {
                // "Open settings" hides the label and opens the app's system settings; "Close"
                // shows the no-stops-in-radius text instead.
                if (await DisplayAlert(
                   AppResource.TextMissingPermissionTitle,
                   AppConfiguration.ApplicationName + " " + AppResource.TextMissingPermissionContent,
                   AppResource.TextOpenSettings,
                   AppResource.TextClose))
                {
                    NoDataLbl.IsVisible = false;
                    DependencyService.Get<ILocationPermissionHandler>().OpenAppSettings();
                }
                else
                {
                    NoDataLbl.Text = AppResource.TextNoStopsWithinRadius;
                    NoDataLbl.IsVisible = true;
                }
                
                // In both permission cases the near-me list stays hidden.
                NearestTargetListView.IsVisible = false;
            }
            else if (NearestTargets != null && NearestTargets.Count == 0)
            {
                //3. If No Data
                NoDataLbl.Text = AppResource.TextNoStopsWithinRadius;
                NoDataLbl.IsVisible = true;
                NearestTargetListView.IsVisible = false;

            }
            else
            {
                //4. Fill list with founded targets
                NoDataLbl.IsVisible = false;

                NearestTargetListView.RowHeight = FontSelected.RowHeight;

                NearestTargetListView.ItemsSource = NearestTargets;
            }
        }

        /// <summary>
        /// Returns null when location permission is missing or an exception occurs, and an empty
        /// list when no last known location exists or no stop lies within the radius.
        /// </summary>
        async Task<List<NearestTarget>> RetreiveNearestTargets()
        {
            List<NearestTarget> NearestTargets = new List<NearestTarget>();
            try
            {
                //====================
                //  permission to get locastion
                //====================
                if (!await Helper.HasGeolocationPermissionEnabledAsync())
                {

                    return null;

                }

                // Uses the cached last known position and does not request a fresh fix.
                UserLocation = await Geolocation.GetLastKnownLocationAsync();

                // NearStopsDistance is compared with distances turned from km into metres, so it
                // counts as metres.
                double RadiusLimit = AppConfiguration.NearStopsDistance;
                if (UserLocation != null)
                {
                    //Check if one of the identifiers falls in the radius
                    foreach (Target t in Worker.TargetList)
                    {
                        bool TargetLocationFound = false;
                        double nearestDistance = -1;
                        foreach (Identifier id in t.Identifiers)
                        {
                            // Lat and Lon are sent with a "." separator, so they are parsed with
                            // the invariant culture whatever the device's.
                            double lat1 = double.Parse(id.Lat, System.Globalization.CultureInfo.InvariantCulture);
                            double lon1 = double.Parse(id.Lon, System.Globalization.CultureInfo.InvariantCulture);
                            // The helper's result in kilometres times 1000 gives metres; for
                            // example 0.84 km gives 840.
                            double Distance = Helper.GetDistanceFromLatLonInKm(lat1, lon1, UserLocation.Latitude, UserLocation.Longitude) * 1000;

                            // A stop with several identifiers inside the radius keeps the smallest
                            // distance, so identifiers at 120 m and 80 m give 80 m in either order.
                            if (Distance <= RadiusLimit && (nearestDistance < 0 || Distance < nearestDistance))
                            {
                                TargetLocationFound = true;
                                nearestDistance = Distance;
                            }
                        }

                        if (TargetLocationFound)
                        {
                            // The distance is kept as text in current-culture format and parsed
                            // back below for sorting and display.
                            NearestTargets.Add(new NearestTarget { TargetName = t.Name, Distance = String.Format("{0}", nearestDistance), CurrentTarget = t });
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Unable to get location
                ch.pelvafen.lib.rtpiclient.Output.WriteLog("RetreiveNearestTargets", ex.Message);
                return null;
            }


            // Sorts nearest first by parsing the stored metre text with the current culture, the
            // same culture used to write it.
            NearestTargets.Sort((a, b) => double.Parse(a.Distance).CompareTo(double.Parse(b.Distance)));

            foreach (NearestTarget n in NearestTargets)
            {
                try
                {
                    double distance = double.Parse(n.Distance);
                    // The value here is in metres. For example, 1530 becomes "1.5 km" and 840 becomes
                    // "840 m". Exactly 1000 stays in metres as "1000 m".
                    if (distance > 1000)
                    {
                        distance = distance / 1000;
                        // Rounds to one decimal after dividing by 1000, so 1530 m gives 1.53 and
                        // then "1.5 km".
                        n.Distance = String.Format("{0} km", Math.Round(distance, 1));
                    }
                    else
                    {
                        n.Distance = String.Format("{0} m", Math.Round(distance, 0));
                    }

                }
                catch (Exception ex)
                {
                    ch.pelvafen.lib.rtpiclient.Output.WriteLog("RetreiveNearestTargets", ex.Message);
                    // When formatting fails, the value is written as whole metres.
                    n.Distance = String.Format("{0} m", Math.Round(double.Parse(n.Distance), 0));
                }
            }

            return NearestTargets;
        }

        /// <summary>
        /// Finds the first stop in IncomingTarget with the row's name, or null; this only decides
        /// whether the page is opened.
        /// </summary>
        private Target GetTargetFromNearestTarget(NearestTarget Nearest)
        {
            foreach (Target t in IncomingTarget)
            {
                if (t.Name == Nearest.TargetName)
                {
                    return t;
                }
            }
            return null;
        }

        private void NearestTargetListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null) return;

            var ItemSelected = (NearestTarget)e.SelectedItem;

            Target CurrentTarget = GetTargetFromNearestTarget(ItemSelected);
            // A row whose name matches no listed stop opens nothing but still has its selection
            // cleared.
            if(CurrentTarget != null)
            {
                Helper.DeleteItenerariesOpen();

                // The ids come from the row's own stop, the one the page is opened with, even when
                // another stop shares its name.
                List<int> TargetIds = Helper.GetTargetIds(ItemSelected.CurrentTarget);
                this.Worker.LoadIteneraries(TargetIds, false);
                Helper.ApplicationStack[StackRootPage].PushAsync(new TargetIteneraryPage(ItemSelected.CurrentTarget, Worker, AppConfiguration, StackRootPage));
            }
            //nullify the item when returning
            NearestTargetListView.SelectedItem = null;
        }
        #endregion

        private void TargetListView_Scrolled(object sender, ScrolledEventArgs e)
        {
            //hide keyboard when user scrolls the search results 
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Hides the keyboard on iOS only while the entry has focus and the view shows
                // TargetsGrouped itself; filtered results are a new list from SetListItems, so
                // scrolling them leaves the keyboard open.
                if (TargetEntry.IsFocused)
                {
                    if (TargetListView.ItemsSource == this.TargetsGrouped)
                    {
                        DependencyService.Get<IKeyboardHelper>().HideKeyboard();
                    }
                }
            }
        }
    }
}
