/*
 * Shows the ordered stops of one route, highlights the stop the user came from, and lets the user
 * open a stop's timetable, the route map, or toggle the route as a favourite. The constructor
 * stores the itinerary, Worker, Target and configuration and sizes the title from the user's font
 * setting. OnAppearing assigns Worker callbacks: routing data runs SetList, which decorates every
 * RoutingTarget through the Set* helpers, then SetDistanceProgress, then RefreshRoutingListView on
 * the main thread. On the first refresh, that call stops the spinner and draws the message banner.
 * The IsGoingToMap and IsGoingToTimeTable flags, set before navigating, tell OnDisappearing
 * whether to reload itineraries or switch the Worker back to favourites.
 */
using System;
using System.Collections.Generic;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using RensaDex.Model;
using RensaDex.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RoutingPage : ContentPage
	{
        /* Routing parameters variables */
        private Itenerary Itenerary;
        /// <summary>
        /// Shared source of routing targets, messages, the database and callbacks; this page
        /// replaces its RoutingReceived and MessagesReceived delegates on every appearance.
        /// </summary>
        private Worker Worker;
        /// <summary>
        /// Stop the page was opened for; its Name becomes the title and is compared with each row's
        /// Name to pick the highlighted row.
        /// </summary>
        private Target Target;
        /* Messages variables */
        private List<Message> CurrentMessages;
        /* Settings variables */
        private Configuration AppConfiguration;
        /// <summary>
        /// Upper bound on message text length handed to the banner renderer, copied from
        /// AppConfiguration.MessageMaxChar.
        /// </summary>
        private int MessageCharMaxLength;
        /* Flags */
        private bool IsFirstOpening;
        /// <summary>
        /// Becomes true on the first user scroll and stays true, so later refreshes stop
        /// re-centering the list on the highlighted stop.
        /// </summary>
        private bool HasScrolled;
        /* Page parameters */
        private string RouteCode;
        /* Dynamic font */
        OSFont FontSelected;
        /// <summary>
        /// Row height declared in XAML, captured before any font scaling and used as the base for
        /// GetRowHeigthByUserFont.
        /// </summary>
        int DefaultHeightListRow;
        SQLConnector SQL;
        /// <summary>
        /// Defaults to true in the constructor; OnDisappearing uses it to choose between reloading
        /// itineraries and returning the Worker to favourites.
        /// </summary>
        bool IsComingFromIteneraries;
        /// <summary>
        /// This flag and the next are set just before pushing the map or timetable, so leaving for
        /// those pages skips the OnDisappearing reload; OnAppearing clears both on return.
        /// </summary>
        bool IsGoingToMap;
        bool IsGoingToTimeTable;

        /*
         * Constructor default
         */
        public RoutingPage()
		{
			// Only builds the XAML; OnAppearing dereferences Worker and SQL, which only the
			// parameterized constructor assigns.
			InitializeComponent();
		}

        /*
         * Constructor
         */
        public RoutingPage(Itenerary itenerary, Worker worker, Target target, Configuration appConfiguration, bool isComingFromIteneraries = true)
        {
            InitializeComponent();
            Itenerary = itenerary;
            Worker = worker;
            Target = target;
            if (Device.RuntimePlatform == Device.iOS)
            {
                Titlelbl.Margin = new Thickness(10, 0, 0, 0);
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                Titlelbl.Margin = new Thickness(0, 0, 0, 0);
            }
            Titlelbl.Text = Target.Name;
            AppConfiguration = appConfiguration;
            IsComingFromIteneraries = isComingFromIteneraries;
            // Favourites are read and written through the Worker's database connection, not a
            // separate one.
            SQL = Worker.Database;
            CurrentMessages = new List<Message>();
            MessageCharMaxLength = AppConfiguration.MessageMaxChar;
            NoDataLbl.Text = AppResource.TextNoItenerarySchedule;
            RouteCode = Itenerary.RouteCode;
            DefaultHeightListRow = RoutingListView.RowHeight;
            // The same base row height is scaled with a factor of 1.5 on Android and 1 elsewhere;
            // the resulting OSFont drives SetTitleFontSize.
            if (Device.RuntimePlatform == Device.Android)
            {
                FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 1.5);
            } else
            {
                FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 1);
            }

            MapButton.Source = IconManager.Map;

            /* Variables initialization */
            IsBusy = false;
            // Marks the first appearance so the refresh spinner shows and the first successful
            // list render also draws the messages.
            IsFirstOpening = true;
            HasScrolled = false;
            IsGoingToMap = false;
            IsGoingToTimeTable = false;

            // Must run after FontSelected is assigned, because it reads its Status and
            // HasIncreaseFont.
            SetTitleFontSize();
        }


        /// <summary>
        /// On iOS the two largest content-size categories or any increased font give 21, the XL
        /// category gives 19, and anything else 17. Because HasIncreaseFont is checked before XL,
        /// an XL status with the increase flag yields 21. On other platforms an increased font
        /// gives the smaller 15 and the default gives 19.
        /// </summary>
        private void SetTitleFontSize()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (FontSelected.Status == "UICTContentSizeCategoryXXXL" || FontSelected.Status == "UICTContentSizeCategoryXXL")
                {
                    Titlelbl.FontSize = 21;
                }
                else if (FontSelected.HasIncreaseFont)
                {
                    Titlelbl.FontSize = 21;
                }
                else if (FontSelected.Status == "UICTContentSizeCategoryXL")
                {
                    Titlelbl.FontSize = 19;
                }
                else
                {
                    Titlelbl.FontSize = 17;
                }
            }
            else
            {
                if (FontSelected.HasIncreaseFont)
                {
                    Titlelbl.FontSize = 15;
                } else
                {
                    Titlelbl.FontSize = 19;
                }
            }
        }

        /*
         * OnAppearing actions
         */
        protected async override void OnAppearing()
        { 
            base.OnAppearing();
            // Returning from the map or timetable re-enters here, so the navigation flags are
            // cleared for the next departure.
            IsGoingToMap = false;
            IsGoingToTimeTable = false;
            // Plain assignment replaces any earlier handler, so repeated appearances never stack
            // message callbacks.
            Worker.MessagesReceived = Message_Received;
            if (Helper.IsInternetAvailable())
            {
                if (IsFirstOpening == true)
                {
                    // The spinner is shown only on the first opening; RefreshRoutingListView turns
                    // it off after the first render.
                    RoutingListView.IsRefreshing = true;
                }
                // SetList runs every time the Worker reports routing data; without internet this
                // handler is not assigned on this appearance.
                Worker.RoutingReceived = (sender, e) => {
                    SetList();
                };

                // The favourite check only sets the toggle to checked; an itinerary that is not a
                // favourite leaves the current state untouched.
                if(await SQL.ExistsIteneraryInFavorites(Itenerary))
                {
                    PreferiteAnimation.IsChecked = true;
                }
            }
            else
            {
                // Without internet the list is hidden and the no-schedule label shown; nothing is
                // loaded.
                RoutingListView.IsVisible = false;
                NoDataLbl.IsVisible = true;
            }
        }

        /*
         * OnDisappearing actions
         */
        protected override void OnDisappearing()
        {
            Helper.StopMessageTimer();
            // Leaving for the map or timetable does nothing here. Otherwise a page opened from the
            // itinerary list reloads itineraries for the target's ids with false, and a page
            // opened from favourites switches the Worker to FAVOURITES status.
            if (IsComingFromIteneraries && !IsGoingToMap && !IsGoingToTimeTable)
            {
                // Load iteneraries if back
                List<int> targetIds = Helper.GetTargetIds(Target);
                Worker.LoadIteneraries(targetIds, false);
            } else if (!IsComingFromIteneraries && !IsGoingToMap && !IsGoingToTimeTable)
            {
                // Updated favourite
                Worker.ChangeStatus(Worker.Status.FAVOURITES);
            }
            
            base.OnDisappearing();
        }

        /*
         * Message Received actions
         */
        void Message_Received(object sender, EventArgs e)
        {
            // Called by the Worker whenever messages arrive; it only redraws the banner.
            RenderMessages();
        }

        /*
         * Render messages
         */
        private void RenderMessages()
        {
            // GetMessagesByRoute takes a list, so the single itinerary is wrapped in one.
            List<Itenerary> IteneraryParameter = new List<Itenerary> { Itenerary };
            if (IteneraryParameter == null || IteneraryParameter.Count==0)
            {
                return;
            }
            // Messages come from three sources: this route, this stop's identifiers, and general
            // ones.
            List<Message> routeMessages = Helper.GetMessagesByRoute(Worker, IteneraryParameter);
            List<Message> stopMessages = Helper.GetMessagesByTarget(Worker, Target.Identifiers);
            List<Message> generalMessages = Helper.GetGeneralMessages(Worker);

           // With no messages at all the method returns early, leaving any banner already drawn as
           // it is.
           if (routeMessages.Count == 0 && stopMessages.Count == 0 && generalMessages.Count == 0)
            {
                return;
            }

           // Comparazione lista vecchia con quella da disegnare
            List<Message> messagesToDraw = Helper.ConcatMessagesList(new List<List<Message>> { routeMessages, stopMessages, generalMessages });
            // CurrentMessages keeps the last list drawn, so the next call compares against it.
            if (CurrentMessages.Count == 0 || CurrentMessages != messagesToDraw)
            {
                // Rendering messages
                Helper.RenderMessagesBanner(messagesToDraw, MessageFrame, RoutingListView, MessageLbl, MessageScrollView, MessagesNumber, MessageCharMaxLength);

                // Update variable
                CurrentMessages = messagesToDraw;
            }
        }


        /// <summary>
        /// Index 0 is the start and index Count-1 the end; with a single stop both flags become
        /// false. For example, with 5 targets, index 4 gets IsNotEndPoint false and indices 1 to 3
        /// keep both flags true.
        /// </summary>
        private void SetTargetPointStatus(RoutingTarget TargetRouting, int RecordCount)
        { 
            // Set if it is a Start point
            if (RecordCount == 0)
            {
                TargetRouting.IsNotStartPoint = false;
            } else
            {
                TargetRouting.IsNotStartPoint = true;
            }

            // Set if it is a End point
            if (RecordCount == Worker.RoutingTargets.Count - 1)
            {
                TargetRouting.IsNotEndPoint = false;
            }
            else
            {
                TargetRouting.IsNotEndPoint = true;
            }
        }


        /// <summary>
        /// Must follow SetTargetPointStatus because it reads the start and end flags. Start and end
        /// rows get a larger circle (0.65 on iOS, 0.42 elsewhere) than middle rows (0.5, 0.32). The
        /// end row hides its progress bar because no segment follows it.
        /// </summary>
        private void SetCircleStatus(RoutingTarget TargetRouting)
        {
            // Set circle icon
            TargetRouting.ImageSource = "Circle.png";
            if (Device.RuntimePlatform == Device.iOS)
            {
                TargetRouting.ImageLayout = new Thickness(5, 0, 0, 0);
            }
            else
            {
                TargetRouting.ImageLayout = new Thickness(0, -11, 0, 0);
            }

            TargetRouting.IsVisibleProgress = true;
            // On Android start and end rows get a slightly different vertical offset than middle
            // rows.
            if(!TargetRouting.IsNotStartPoint || !TargetRouting.IsNotEndPoint)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    TargetRouting.ImageLayout = new Thickness(0, -9.8, 0, 0);
                }

                if (!TargetRouting.IsNotEndPoint)
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        TargetRouting.ImageLayout = new Thickness(5, 2, 0, 0);
                    }
                    TargetRouting.IsVisibleProgress = false;
                }

                if (Device.RuntimePlatform == Device.iOS)
                {
                    TargetRouting.ImageScale = 0.65;
                }
                else
                {
                    TargetRouting.ImageScale = 0.42;
                }
                
            } else 
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    TargetRouting.ImageScale = 0.5;
                }
                else
                {
                    TargetRouting.ImageScale = 0.32;
                }
            }
        }

        /// <summary>
        /// The color is applied later on the main thread. It depends on
        /// Application.Current.RequestedTheme read at that moment: dark gets one fill, and light or
        /// unspecified share the other.
        /// </summary>
        private void SetZeroStatus(RoutingTarget TargetRouting, OSAppTheme currentTheme)
        {
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    currentTheme = Application.Current.RequestedTheme;
                    if (currentTheme == OSAppTheme.Dark)
                    {
                        TargetRouting.CircleColor = Color.FromHex("#262629");
                    }
                    else if (currentTheme == OSAppTheme.Light)
                    {
                        TargetRouting.CircleColor = Color.FromHex("#CECDD0");
                    }
                    else
                    {
                        TargetRouting.CircleColor = Color.FromHex("#CECDD0");
                    }
                });

            }
        }

        private void SetVehicleStatus(RoutingTarget TargetRouting, OSAppTheme currentTheme, RoutingTarget PreviousTargetRouting = null)
        {
            // A row directly after a status-0 row is drawn as status 0 whatever its own status,
            // and the previous row's progress bar gets a fixed color. Example: statuses [1, 0, 2,
            // 1] give zero styling to rows 1 and 2, while row 3 turns green again because its
            // predecessor's status is 2.
            if (PreviousTargetRouting != null && PreviousTargetRouting.Status == 0)
            {
                PreviousTargetRouting.BackgroundColorProgress = Color.FromHex("#A0A0A0");
                SetZeroStatus(TargetRouting, currentTheme);
                return;
            }

            // Statuses 1 to 3 fill the previous row's segment completely and draw this row green.
            // Any other status leaves only what SetCircleStatus set.
            switch (TargetRouting.Status)
            {
                case 0:
                    SetZeroStatus(TargetRouting, currentTheme);
                    break;
                case 1:
                    if(PreviousTargetRouting != null)
                    {
                        PreviousTargetRouting.ProgressGreen = 1;
                        PreviousTargetRouting.BottomDistance = 1;
                        PreviousTargetRouting.BackgroundColorProgress = Color.FromHex("#259025");
                    }

                    TargetRouting.AboveDistance = 1;
                    TargetRouting.CircleColor = Color.Green;
                    TargetRouting.ImageSource = "Circle_green.png";
                    break;
                case 2:
                    if (PreviousTargetRouting != null)
                    {
                        PreviousTargetRouting.ProgressGreen = 1;
                        PreviousTargetRouting.BottomDistance = 1;
                        PreviousTargetRouting.BackgroundColorProgress = Color.FromHex("#259025");
                    } else
                    {
                        // A first row with status 2 has no predecessor to fill, so the row itself
                        // gets the bottom distance.
                        TargetRouting.BottomDistance = 1;
                    }
                    TargetRouting.CircleColor = Color.Green;
                    TargetRouting.ImageSource = "Circle_green.png";
                    TargetRouting.AboveDistance = 1;
                    break;
                case 3:
                    if (PreviousTargetRouting != null)
                    {
                        PreviousTargetRouting.ProgressGreen = 1;
                        PreviousTargetRouting.BottomDistance = 1;
                        PreviousTargetRouting.BackgroundColorProgress = Color.FromHex("#259025");
                    }
                    // Status 3 also replaces the row's time with a placeholder.
                    TargetRouting.Time = "--:--";
                    TargetRouting.AboveDistance = 1;
                    TargetRouting.CircleColor = Color.Green;
                    TargetRouting.ImageSource = "Circle_green.png";
                    TargetRouting.BottomDistance = 1;
                    break;
            }

        }


        /// <summary>
        /// Rows are matched by Name only; if several rows share the page target's name, SetList
        /// keeps the last one as selected. BottomDistance is reset to 0 here. A following row with
        /// status 1 to 3 sets it back to 1 when it treats this row as its predecessor.
        /// </summary>
        private bool IsHighlightCell(RoutingTarget TargetRouting)
        {
            // Black is the starting text color; SetInformationImage may replace it by theme for
            // every row except the end.
            TargetRouting.ForegroundTextColor = Color.Black;
            if (TargetRouting.Name == Target.Name)
            {
                TargetRouting.BackgroundColor = Color.Yellow;
                TargetRouting.ForegroundNameColor = Color.Gold;
                TargetRouting.FrameBorderColor = Color.Gold;
                TargetRouting.StopNameFontAttributes = FontAttributes.Bold;
                TargetRouting.BottomDistance = 0;

                if (Device.RuntimePlatform == Device.iOS)
                {
                    TargetRouting.NameFontSize = 18;
                    TargetRouting.TimeFontSize = 17;
                } else
                {
                    TargetRouting.NameFontSize = 16;
                    TargetRouting.TimeFontSize = 15;
                }
                
                return true;
            }
            else
            {
                TargetRouting.BackgroundColor = Color.Transparent;
                TargetRouting.FrameBorderColor = Color.Transparent;
                TargetRouting.StopNameFontAttributes = FontAttributes.None;

                if (Device.RuntimePlatform == Device.iOS)
                {
                    TargetRouting.NameFontSize = 16;
                    TargetRouting.TimeFontSize = 15;
                } else
                {
                    TargetRouting.NameFontSize = 15;
                    TargetRouting.TimeFontSize = 14;
                }
            }
            return false;
        }



        /// <summary>
        /// The end row gets no information icon; other rows get it and a theme-based text color on
        /// the main thread, read from Application.Current.RequestedTheme.
        /// </summary>
        private void SetInformationImage(RoutingTarget TargetRouting,RoutingTarget SelectedRoutingTarget, OSAppTheme currentTheme)
        {
            if (TargetRouting.IsNotEndPoint)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    currentTheme = Application.Current.RequestedTheme;
                    TargetRouting.InformationImage = IconManager.Information;
                    if (currentTheme == OSAppTheme.Dark)
                    {
                        TargetRouting.ForegroundTextColor = Color.White;
                    }
                    else
                    {
                        TargetRouting.ForegroundTextColor = Color.Black;
                    }
                });
            }
        }


        /// <summary>
        /// Finds the first status-0 row and sets the row before it to Worker.DistancePerc. For
        /// example, statuses [1, 1, 0] with DistancePerc 0.4 set row 1's ProgressGreen to 0.4.
        /// Nothing changes if the first row is status 0 or no row is. Because it runs after the
        /// decoration loop, its value wins over anything set there.
        /// </summary>
        private void SetDistanceProgress()
        {
            int RecordCount = 0;
            double DistanceNumber = Worker.DistancePerc;
            foreach (RoutingTarget TargetRouting in Worker.RoutingTargets)
            {

                if (TargetRouting.Status == 0)
                {
                    if (RecordCount < 1)
                    {
                        break;
                    }

                    Worker.RoutingTargets[RecordCount - 1].ProgressGreen = DistanceNumber;
                    break;
                }
                RecordCount++;
            }
        }


        private void RefreshRoutingListView(RoutingTarget SelectedRoutingTarget)
        {
            // ItemsSource is reassigned on the main thread so the list picks up the decorated
            // targets.
            Device.BeginInvokeOnMainThread(() =>
            {
                
                RoutingListView.ItemsSource = Worker.RoutingTargets;
                // An earlier empty answer may have swapped the list for the no-schedule label.
                RoutingListView.IsVisible = true;
                NoDataLbl.IsVisible = false;
                if (!HasScrolled)
                {
                    // Centers on the highlighted stop only until the user scrolls. If no row
                    // matched, this is the blank RoutingTarget created in SetList.
                    RoutingListView.ScrollTo(SelectedRoutingTarget, ScrollToPosition.Center, true);
                }
                if (IsFirstOpening)
                {
                    RoutingListView.IsRefreshing = false;
                    IsFirstOpening = false;
                    // The first render also draws the message banner, after the spinner is
                    // stopped.
                    RenderMessages();
                }
            });
        }

        private void SetTimeFontSize (RoutingTarget Target)
        {
        }

        private void SetScaleProgressBar(RoutingTarget TargetRouting, int RecordCount)
        {
            TargetRouting.ProgressBarScale = 1;
        }


        private void SetOnDemandTarget(RoutingTarget TargetRouting)
        {
            // On-demand flags apply only when the configured basin equals this code. Matching is
            // by stop name across Worker.TargetList, so the last match wins and no match leaves
            // the flag as it was.
            if (AppConfiguration.BasinRequested == "FLP")
            {
                foreach (ch.pelvafen.lib.rtpiclient.Model.Target Target in Worker.TargetList)
                {
                    if (Target.Name == TargetRouting.Name)
                    {
                        TargetRouting.IsOnDemandTarget = Target.IsOnDemand;
                    }
                }
            }
        }



        /*
         * Get the routing list and show it in a ListView
         */
        private void SetList()
        {
            // Any exception while building the list is logged under "SetList", and the list keeps
            // its previous contents.
            try
            {
                OSAppTheme currentTheme = OSAppTheme.Unspecified;
                // A blank placeholder that is replaced when a row matches the page's target.
                RoutingTarget SelectedRoutingTarget = new RoutingTarget();
                if (Worker.RoutingTargets != null && Worker.RoutingTargets.Count > 0)
                {
                    int RecordCount = 0;
                    foreach (RoutingTarget TargetRouting in Worker.RoutingTargets)
                    {
                        // Order matters: circle status reads the start and end flags set just
                        // before it. The highlight runs after vehicle status so its BottomDistance
                        // reset applies.
                        SetTargetPointStatus(TargetRouting, RecordCount);
                        SetOnDemandTarget(TargetRouting);
                        
                        SetCircleStatus(TargetRouting);

                        SetScaleProgressBar(TargetRouting, RecordCount);

                        // The first row has no predecessor, so null is passed and no previous
                        // segment is filled.
                        if (RecordCount >= 1)
                        {
                            SetVehicleStatus(TargetRouting, currentTheme, Worker.RoutingTargets[RecordCount - 1]);
                        } else
                        {
                            SetVehicleStatus(TargetRouting, currentTheme, null);
                        }
                        

                        RecordCount++;


                        // Check if it is the highlighted cell
                        if (IsHighlightCell(TargetRouting))
                        {
                            SelectedRoutingTarget = TargetRouting;
                        }

                        SetInformationImage(TargetRouting, SelectedRoutingTarget, currentTheme);

                        SetTimeFontSize(TargetRouting);
                    }

                    SetDistanceProgress();
                    RefreshRoutingListView(SelectedRoutingTarget);

                }
                else
                {
                    // RefreshRoutingListView makes the list visible again when a later answer has
                    // stops.
                    RoutingListView.IsVisible = false;
                    NoDataLbl.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                Output.WriteLog("SetList", ex.Message);
            }
        }


        /*
         * Selection of a specific Route and redirect to Timetable
         */
        async void RoutingListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with null, which this check
            // ignores.
            if (e.SelectedItem != null)
            {
                // Controllo
                RoutingTarget SelectedTarget = (RoutingTarget)e.SelectedItem;
                // Selecting the last stop, compared by UID, only clears the selection.
                if (SelectedTarget.UID == Worker.RoutingTargets[Worker.RoutingTargets.Count - 1].UID)
                {
                    RoutingListView.SelectedItem = null;
                    return;
                }

                // UInt16.Parse throws when the itinerary's Route is not a number between 0 and
                // 65535.
                Route Route = Worker.GetRouteById(UInt16.Parse(Itenerary.Route));
                // IsBusy blocks a second tap while the modal push is awaited; an unknown route
                // does nothing but clear the selection.
                if (!IsBusy && Route!=null)
                {
                    IsBusy = true;
                    string ExtRoute = Route.External;
                    string Direction = Helper.MapDirectionToText(Itenerary.Dir);
                    string TargetCode = SelectedTarget.Code;
                    // TimetablePage receives the external route code, the direction text and the
                    // selected stop's code, in that order.
                    List<string> TimetableNameParts = new List<string> { ExtRoute, Direction, TargetCode };
                    if (Helper.IsInternetAvailable())
                    {
                        // The message timer is stopped before the timetable is shown modally.
                        Helper.StopMessageTimer();
                        // Set before the push so OnDisappearing skips the reload and status
                        // change.
                        IsGoingToTimeTable = true;
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            // Present modal
                            await Navigation.PushModalAsync(new NavigationPage(new TimetablePage(Worker, TimetableNameParts, SelectedTarget.Name))
                            {
                                BarBackgroundColor = Color.FromHex(AppConfiguration.SelectedTabColor)
                            });
                        }
                        else
                        {
                            // Transparent colored Navigation Bar
                            await Navigation.PushModalAsync(new NavigationPage(new TimetablePage(Worker, TimetableNameParts, SelectedTarget.Name)));
                        }
                    }
                    else
                    {
                        await DisplayAlert(AppResource.TextTitleNoInternet, AppResource.TextContentNoInternet, AppResource.TextOk);
                    }
                    IsBusy = false;
                }
                RoutingListView.SelectedItem = null;

            }
        }


        void MapButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // Without routing targets there is no end stop to build the map request from.
            if(Worker.RoutingTargets.Count == 0)
            {
                return;
            }

            // Set first so OnDisappearing, triggered by the push, leaves the Worker state alone.
            IsGoingToMap = true;
            Itenerary EndRoutingTarget = new Itenerary();
            EndRoutingTarget.Route = Itenerary.Route;
            EndRoutingTarget.Dir = Itenerary.Dir;
            // The map request targets the route's final stop; int.Parse below requires that UID to
            // be numeric.
            EndRoutingTarget.Target = Worker.RoutingTargets[Worker.RoutingTargets.Count - 1].UID;


            List<int> targetIds = new List<int> { int.Parse(EndRoutingTarget.Target) };
            // Itineraries for the end stop are requested with true before the map page is pushed,
            // and the push itself is not awaited.
            Worker.LoadIteneraries(targetIds, true);
            Navigation.PushAsync(new MapRouting(Worker, AppConfiguration, RouteCode, EndRoutingTarget, Target.Name,Itenerary));
        }

        void RoutingListView_Scrolled(System.Object sender, Xamarin.Forms.ScrolledEventArgs e)
        {
            // One-way flag: once set, it disables auto-centering for the life of the page.
            if(!HasScrolled)
            {
                HasScrolled = true;
            }
        }

        void PreferiteAnimation_Clicked(System.Object sender, System.EventArgs e)
        {   
            // The toggle is flipped by hand and then persisted. A failed save shows an alert
            // without awaiting it and unchecks the toggle again, while the result of a removal is
            // not checked.
            PreferiteAnimation.IsChecked = !PreferiteAnimation.IsChecked;
            if (PreferiteAnimation.IsChecked)
            {
                // Aggiunge nel database dei preferiti
                if (!SQL.SaveFavoriteAsync(Target.Name, Itenerary))
                {
                    _ = DisplayAlert(AppResource.TextTitleErrorSaving, AppResource.TextTargetNoSaved, "OK");
                    PreferiteAnimation.IsChecked = false;
                }
            }
            else
            {
                // Rimuove dal database dei preferiti
                // The favourite to delete is identified only by the itenerary's target UID.
                SQL.DeleteFavoriteAsyncByTargetUid(new FavoritesDatabase { TargetUid = Itenerary.Target });
            }
        }
    }
}
