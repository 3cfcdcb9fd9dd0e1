/*
 * Shows the upcoming departures at one stop (Target) and lets the user open a routing or timetable
 * page from a row. The constructor collects the basin's routes and flattens the stop's theoretical
 * directions into TheoricTargets. OnAppearing hooks Worker.ItenerariesReceived to FillList.
 * FillList groups Worker.ItenerariesList by route code and destination and builds one row per
 * group with up to three times. It appends placeholder rows for theoretical directions that have
 * no live prediction, sorts the rows by Time1 and binds them on the main thread. Messages are
 * rendered once on the first fill and again on each Worker.MessagesReceived. The IsGoingTo flags
 * tell OnDisappearing whether to keep the Worker status and message timer running.
 */
using System;
using System.Collections.Generic;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RensaDex.Model;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargetIteneraryPage : ContentPage
    {
        readonly Target Target;
        readonly Worker Worker;
        /// <summary>
        /// True until the first FillList; while it is set, GetPredictions shows the refresh
        /// spinner, and the first fill clears the spinner and renders messages.
        /// </summary>
        bool IsFirstOpening;
        readonly int MessageCharMaxLength;
        /// <summary>
        /// Last list handed to the messages banner; it starts empty, so the first non-empty set of
        /// messages is always rendered.
        /// </summary>
        List<Message> CurrentMessages;
        /// <summary>
        /// Routes of the Worker's BasinOrigin, searched linearly by ShortCode for live rows and by
        /// Uid for placeholder rows.
        /// </summary>
        List<Route> Routes;
        SQLConnector SQL;
        Configuration AppConfiguration;
        /// <summary>
        /// Every RouteDirection of every identifier of the stop, duplicates included; used to find
        /// directions without predictions and to resolve a placeholder row's direction.
        /// </summary>
        List<RouteDirection> TheoricTargets;
        /// <summary>
        /// Both flags are set just before navigating away, read in OnDisappearing and reset in
        /// OnAppearing.
        /// </summary>
        bool IsGoingToRouting;
        bool IsGoingToTimetable;
        string StackRootPage;
        OSFont FontSelected;
        /// <summary>
        /// Base row height fed to Helper.GetRowHeigthByUserFont; BuildTargetIteneraries also
        /// compares against it plus 20 to choose the large-font iOS layout.
        /// </summary>
        int DefaultListRow;

        /// <summary>
        /// Does not call InitializeComponent and leaves every field at its default value.
        /// </summary>
        public TargetIteneraryPage()
        {
        }

        /// <summary>
        /// Order matters here: InitializeComponent runs before any named control is touched, Worker
        /// is set before Routes and SQL read from it, and DefaultListRow is set before
        /// FontSelected, which SetTitleFontSize then reads.
        /// </summary>
        public TargetIteneraryPage(Target target, Worker worker, Configuration appConfiguration, string stackRootPage)
        {
            InitializeComponent();
            Target = target;
            Worker = worker;
            Routes = Worker.GetRoutes(Worker.BasinOrigin);
            IsFirstOpening = true;
            CurrentMessages = new List<Message>();
            AppConfiguration = appConfiguration;
            SQL = Worker.Database;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the title gets a 10-unit left margin; Android uses none.
                Titlelbl.Margin = new Thickness(10, 0, 0, 0);

            } else if (Device.RuntimePlatform == Device.Android)
            {
                Titlelbl.Margin = new Thickness(0, 0, 0, 0);
            }

            Titlelbl.Text = Target.Name;
            NoDataLbl.Text = RensaDex.Resources.AppResource.TextNoItenerarySchedule;

            MessageCharMaxLength = AppConfiguration.MessageMaxChar;
            TheoricTargets = new List<RouteDirection>();
            // TheoricTargets must be created on the line above before it is filled here.
            GenerateListOfAllTargetStop();
            StackRootPage = stackRootPage;

            AllTimeTableButton.Source = IconManager.Information;

            DefaultListRow = 66;
            // Circular route icons on Android use a 60-unit base row instead of 66.
            if(Device.RuntimePlatform == Device.Android && AppConfiguration.IsRouteIconCircular)
            {
                DefaultListRow = 60;
            }

            // FontSelected supplies RowHeight, HasIncreaseFont, Status and Platform, which the
            // title sizing and row building below all read.
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultListRow);
            SetTitleFontSize();

            IsGoingToTimetable = false;
            IsGoingToRouting = false;
        }

        /// <summary>
        /// Picks the title size from the user's font setting. On iOS the XXL or XXXL content size
        /// categories, or any increased font, give 21; XL gives 19; anything else gives 17. On
        /// Android an increased font gives 15 and a normal one gives 19, so the title shrinks as
        /// the system font grows.
        /// </summary>
        private void SetTitleFontSize()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                // These Status values are iOS UIContentSizeCategory names for the largest
                // accessibility-free text sizes.
                if (FontSelected.Status == "UICTContentSizeCategoryXXXL" || FontSelected.Status == "UICTContentSizeCategoryXXL")
                {
                    Titlelbl.FontSize = 21;
                }
                else
                {
                    if (FontSelected.HasIncreaseFont)
                    {
                        Titlelbl.FontSize = 21;
                    }
                    else
                    {
                        if (FontSelected.Status == "UICTContentSizeCategoryXL")
                        {
                            Titlelbl.FontSize = 19;
                        }
                        else
                        {
                            Titlelbl.FontSize = 17;
                        }
                    }
                }

            }
            else
            {
                // For Android the font-size is different that in iOS
                if (FontSelected.HasIncreaseFont)
                {
                    Titlelbl.FontSize = 15;
                }
                else
                {
                    Titlelbl.FontSize = 19;
                }
            }
        }

        /// <summary>
        /// Flattens directions in identifier order; a direction listed under two identifiers
        /// appears twice.
        /// </summary>
        private void GenerateListOfAllTargetStop()
        {
            foreach (Identifier identifier in Target.Identifiers)
            {
                foreach (RouteDirection routeDirection in identifier.RoutesDirections)
                {
                    TheoricTargets.Add(routeDirection);
                }
            }
        }

        /// <summary>
        /// Called through Worker.ItenerariesReceived. The grouping runs on the calling thread, and
        /// every control update is marshalled onto the main thread.
        /// </summary>
        public void FillList()
        {
            Dictionary<Tuple<string, string>, List<Itenerary>> lines = BuildLinesStructure(Worker.ItenerariesList);
            Device.BeginInvokeOnMainThread(() =>
            {
                PredictionList.IsVisible = true;
                NoDataLbl.IsVisible = false;

                PredictionList.RowHeight = FontSelected.RowHeight;
                PredictionList.ItemsSource = SortIteneraries(BuildTargetIteneraries(lines));

                // Only the first fill stops the spinner that GetPredictions started and renders
                // messages; later message updates arrive through Message_Received.
                if (IsFirstOpening)
                {
                    PredictionList.IsRefreshing = false;
                    IsFirstOpening = false;
                    RenderMessages();
                }
            });
        }

        /// <summary>
        /// Only turns on the list's refresh indicator for the first load; the data itself arrives
        /// later through FillList.
        /// </summary>
        public void GetPredictions()
        {
            if (IsFirstOpening)
            {
                PredictionList.IsRefreshing = true;
            }
        }

        /// <summary>
        /// Groups predictions by the pair (RouteCode, Dest), keeping the Worker's order inside each
        /// group, so index 0 is the first listed departure for that line. Tuple equality compares
        /// its components by value. For example, A→X, B→Y, A→X gives {(A,X): [first, third], (B,Y):
        /// [second]}.
        /// </summary>
        private Dictionary<Tuple<string, string>, List<Itenerary>> BuildLinesStructure(List<Itenerary> iteneraries)
        {
            Dictionary<Tuple<string, string>, List<Itenerary>> lines = new Dictionary<Tuple<string, string>, List<Itenerary>>();

            foreach (Itenerary itenerary in iteneraries)
            {
                Tuple<string, string> lineKey = Tuple.Create(itenerary.RouteCode, itenerary.Dest);
                if (lines.ContainsKey(lineKey))
                {
                    lines[lineKey].Add(itenerary);
                } else
                {
                    lines.Add(lineKey, new List<Itenerary>() { itenerary });
                }
            }
            return lines;
        }

        /// <summary>
        /// Builds one display row per (route code, destination) group. Missing second or third
        /// departures become empty strings, and route colours come from the matching Route.
        /// </summary>
        private List<TargetItenerary> BuildTargetIteneraries(Dictionary<Tuple<string, string>, List<Itenerary>> lines)
        {
            List<TargetItenerary> targetIteneraries = new List<TargetItenerary>();

            foreach(Tuple<string, string> key in lines.Keys)
            {
                // Every group was created with one element, so index 0 always exists.
                string line = lines[key][0].RouteCode;
                // GetRouteProperties returns null when no route has this ShortCode; the row then
                // takes a blank route, so default colours and no icon.
                Route routeProperties = GetRouteProperties(line) ?? new Route();
                string destination = lines[key][0].Dest;
                string time1 = "";
                string time2 = "";
                string time3 = "";
                string delay1 = "";
                string delay2 = "";
                int pred;
                bool IsTimePrevisioned = true;

                // When PredictionType equals "Pianificato", the StartTime and Delay of the first
                // two departures and the StartTime of the third are shown. Any other value uses
                // Time and leaves both delays empty.
                if(AppConfiguration.PredictionType == "Pianificato")
                {
                    try
                    {
                        time1 = lines[key][0].StartTime;
                    }
                    catch (Exception)
                    {
                        time1 = "";
                    }

                    try
                    {
                        delay1 = lines[key][0].Delay;
                    }
                    catch (Exception)
                    {
                        delay1 = "";
                    }

                    // A group with fewer than two or three departures throws
                    // ArgumentOutOfRangeException at index 1 or 2, which is caught here and
                    // becomes an empty string. For example, a two-departure group ends with time3
                    // set to "".
                    try
                    {
                        time2 = lines[key][1].StartTime;
                    }
                    catch (Exception)
                    {
                        time2 = "";
                    }

                    try
                    {
                        delay2 = lines[key][1].Delay;
                    }
                    catch (Exception)
                    {
                        delay2 = "";
                    }

                    try
                    {
                        time3 = lines[key][2].StartTime;
                    } catch (Exception) { 
                        time3 = ""; 
                    }
                } else
                {
                    try
                    {
                        time1 = lines[key][0].Time;
                    }
                    catch (Exception)
                    {
                        time1 = "";
                    }

                    try
                    {
                        time2 = lines[key][1].Time;
                    }
                    catch (Exception)
                    {
                        time2 = "";
                    }

                    try
                    {
                        time3 = lines[key][2].Time;
                    }
                    catch (Exception)
                    {
                        time3 = "";
                    }
                }

                // Pred is read from the first departure; -1 is only a fallback if that read
                // throws.
                try
                {
                    pred = lines[key][0].Pred;
                } catch (Exception)
                {
                    pred = -1;
                }

                // A non-empty delay gets a plus sign, so "2" is shown as "+2".
                if(delay1 != "" && delay1 != null)
                {
                    delay1 = "+" + delay1;
                }

                if (delay2 != "" && delay2 != null)
                {
                    delay2 = "+" + delay2;
                }

                // Only a Pred of exactly 0 marks the row as not predicted; -1 and every other
                // value leave IsTimePrevisioned true.
                if(pred == 0)
                {
                    IsTimePrevisioned = false;
                }

                // Uses the platform's Large label size unless the user font is increased, which
                // fixes the size at 20 on iOS and 19 elsewhere.
                double lineFontSize = Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Label));

                if (FontSelected.HasIncreaseFont)
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        lineFontSize = 20.0;
                    } else
                    {
                        lineFontSize = 19.0;
                    }
                }

                // Colours are stored without a leading "#", so it is prepended to form hex colour
                // strings; Line holds the route code used to find the route.
                var TargetIteneraryRes = new TargetItenerary
                {
                    Target = lines[key][0].Target,
                    Route = lines[key][0].Route,
                    Dir = lines[key][0].Dir,
                    Line = line,
                    ForegroundColor = "#" + routeProperties.Forecolor,
                    BackgroundColor = "#" + routeProperties.Backcolor,
                    Destination = destination,
                    Time1 = time1,
                    Time2 = time2,
                    Time3 = time3,
                    Delay1 = delay1,
                    Delay2 = delay2,
                    Pred = IsTimePrevisioned,
                    Time1ColumnSpan = 1,
                    Time3ColumnSpan = 1,
                    DelayFontSize = 11,
                    FontSize = Xamarin.Forms.FontAttributes.Bold,
                    InversePred = !IsTimePrevisioned,
                    IsVisibleInformation = false,
                    LineFontSize = lineFontSize
                };

                // A route with an icon shows the image; otherwise a coloured frame is shown,
                // square by default, or rounded with radius 35 on Android and 30 elsewhere when
                // icons are configured as circular.
                if (Helper.HasRouteIcon(routeProperties))
                {
                    TargetIteneraryRes.IsIconAvailable = true;
                    TargetIteneraryRes.IsFrameAvailable = false;
                    TargetIteneraryRes.ImageSource = routeProperties.Icon;
                }
                else
                {
                    TargetIteneraryRes.IsIconAvailable = false;
                    TargetIteneraryRes.IsFrameAvailable = true;
                    TargetIteneraryRes.FrameCornerRadius = 0;

                    if (AppConfiguration.IsRouteIconCircular)
                    {
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            TargetIteneraryRes.FrameCornerRadius = 35;
                        }
                        else
                        {
                            TargetIteneraryRes.FrameCornerRadius = 30;
                        }
                    }
                }

                // With one visible prediction, both the second and third time columns are hidden.
                if(AppConfiguration.NumberOfPredictionVisible == 1)
                {
                    TargetIteneraryRes.IsVisibleTime2 = false;
                    TargetIteneraryRes.IsVisibleTime3 = false;
                }
                else
                {
                    if (FontSelected.HasIncreaseFont)
                    {
                        // On iOS with an increased font and a row at least DefaultListRow + 20
                        // tall (for example 66 + 20 = 86), the second time moves into the third
                        // slot. The first and third times each span two columns and the second
                        // column is hidden. This shows two wider, non-bold times with 16-point
                        // delays, and the original third time is not shown.
                        if (FontSelected.Platform == Device.iOS && FontSelected.RowHeight >= (DefaultListRow + 20))
                        {
                            TargetIteneraryRes.Time3 = TargetIteneraryRes.Time2;
                            TargetIteneraryRes.FontSize = Xamarin.Forms.FontAttributes.None;
                            TargetIteneraryRes.DelayFontSize = 16;
                            TargetIteneraryRes.Time1ColumnSpan = 2;
                            TargetIteneraryRes.Time3ColumnSpan = 2;
                            TargetIteneraryRes.IsVisibleTime2 = false;
                            TargetIteneraryRes.IsVisibleTime3 = true;
                        }
                        else if (FontSelected.Platform == Device.Android)
                        {
                            // Android with an increased font keeps all three times but drops bold
                            // and uses 14-point delays.
                            TargetIteneraryRes.FontSize = Xamarin.Forms.FontAttributes.None;
                            TargetIteneraryRes.DelayFontSize = 14;
                            TargetIteneraryRes.IsVisibleTime2 = true;
                            TargetIteneraryRes.IsVisibleTime3 = true;
                        } else
                        {
                            TargetIteneraryRes.IsVisibleTime2 = true;
                            TargetIteneraryRes.IsVisibleTime3 = true;
                        }
                    }
                    else
                    {
                        TargetIteneraryRes.IsVisibleTime2 = true;
                        TargetIteneraryRes.IsVisibleTime3 = true;
                    }
                }
               
                targetIteneraries.Add(TargetIteneraryRes);
            }

            // Placeholder rows are appended to the same list before sorting, so they are sorted
            // together with the live rows.
            CheckIfMissingTheoriticalTargetStops(targetIteneraries);
            return targetIteneraries;
        }

        /// <summary>
        /// Returns true as soon as any row covers the direction. Rows with a Target are compared by
        /// key or by destination unless ShowAllNotPreviewedIteneraries is set. Rows without a
        /// Target, which includes placeholder rows, are compared by destination and route uid.
        /// </summary>
        private bool IsTheoriticalPrediction(RouteDirection Direction, List<TargetItenerary> Predictions)
        {
            foreach (TargetItenerary Prediction in Predictions)
            {
                if(Prediction.Target != null && !AppConfiguration.ShowAllNotPreviewedIteneraries)
                {
                    Identifier identifierTargetStop = Worker.GetTargetIdentifier(Prediction.Target);
                    // Prediction.Route must parse as a ushort (0–65535), otherwise ushort.Parse
                    // throws.
                    Route routeReadedToTarget = Worker.GetRouteById(ushort.Parse(Prediction.Route));
                    //Check if theoretical prediction is the same that the target stop
                    if ((routeReadedToTarget?.External + "_" + Helper.MapDirectionToText(Prediction.Dir) + "_" + identifierTargetStop.Code) == Direction.ttfn || Direction.des == Prediction.Destination)
                    {
                        return true;
                    }

                }
                else
                {
                    // Route is parsed as a number and compared with the direction's uid, so "12"
                    // matches uid 12.
                    double routeId = double.Parse(Prediction.Route);
                    if (Direction.des == Prediction.Destination && Direction.uid == routeId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /***
         * 
         * Here we have the real time messages. 
         * Why real time messages?
         * Because this function check the theorical targets for this stop
         * if there is a target that is missing then we have real time messages
         *  
         * **/
        private void CheckIfMissingTheoriticalTargetStops(List<TargetItenerary> Predictions)
        {
            // Adds a placeholder row for each theoretical direction that no row covers, skipping
            // directions whose destination is this stop itself.
            foreach (RouteDirection Direction in TheoricTargets)
            {
                if (!IsTheoriticalPrediction(Direction, Predictions) && Direction.des != Target.Name)
                {
                    // Looked up by uid; a uid missing from Routes gets no row.
                    Route routeToRealTimeTarget = GetRoutePropertiesByUid(Direction.uid);
                    if (routeToRealTimeTarget == null) continue;

                    // Placeholder rows put the no-schedule text in Time1 across three columns and
                    // show the information icon. IsVisibleInformation marks them for the selection
                    // handler, and Route carries the route uid as text.
                    TargetItenerary TargetIteneraryRealTime = new TargetItenerary
                    {
                        Destination = Direction.des,
                        Route = routeToRealTimeTarget.Uid.ToString(),
                        Line = routeToRealTimeTarget.Code,
                        ForegroundColor = "#" + routeToRealTimeTarget.Forecolor,
                        BackgroundColor = "#" + routeToRealTimeTarget.Backcolor,
                        IsVisibleInformation = true,
                        Pred = true,
                        InversePred = false,
                        Time1ColumnSpan = 3,
                        FontSize = Xamarin.Forms.FontAttributes.None,
                        Time1 = RensaDex.Resources.AppResource.TextNoItenerarySchedule,
                        Time3ColumnSpan = 1,
                        DelayFontSize = 11,
                        InformationIcon = IconManager.Information
                    };

                    if (Helper.HasRouteIcon(routeToRealTimeTarget))
                    {
                        TargetIteneraryRealTime.IsIconAvailable = true;
                        TargetIteneraryRealTime.IsFrameAvailable = false;
                        TargetIteneraryRealTime.ImageSource = routeToRealTimeTarget.Icon;
                    }
                    else
                    {
                        TargetIteneraryRealTime.IsIconAvailable = false;
                        TargetIteneraryRealTime.IsFrameAvailable = true;
                        TargetIteneraryRealTime.FrameCornerRadius = 0;

                        if (AppConfiguration.IsRouteIconCircular)
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                TargetIteneraryRealTime.FrameCornerRadius = 35;
                            }
                            else
                            {
                                TargetIteneraryRealTime.FrameCornerRadius = 30;
                            }
                        }
                    }

                    // This mutates the caller's list, and later directions are also checked
                    // against these placeholders. A repeated des/uid pair therefore yields only
                    // one placeholder, because the second check matches the first placeholder by
                    // destination and uid.
                    Predictions.Add(TargetIteneraryRealTime);
                }
            }
        }

        /// <summary>
        /// Linear search that returns the first route with this Uid, or null.
        /// </summary>
        private Route GetRoutePropertiesByUid(int uid)
        {
            foreach (Route Route in Routes)
            {
                if (Route.Uid == uid)
                {
                    return Route;
                }
            }

            return null;
        }
        /// <summary>
        /// Matches a prediction's RouteCode against Route.ShortCode; the first match wins, and null
        /// means no route matched.
        /// </summary>
        private Route GetRouteProperties(string Line)
        {
            foreach (Route Route in Routes)
            {
                if (Route.ShortCode == Line)
                {
                    return Route;
                }
            }

            return null;
        }

        /// <summary>
        /// Sorts in place by Time1 as text with string.CompareTo, which is culture-sensitive. An
        /// empty Time1 sorts before any non-empty one, and List.Sort may reorder rows with equal
        /// times.
        /// </summary>
        private List<TargetItenerary> SortIteneraries(List<TargetItenerary> iteneraries)
        {
            iteneraries.Sort((a, b) => a.Time1.CompareTo(b.Time1));

            return iteneraries;
        }

        async void PreferiteAnimation_Clicked(System.Object sender, System.EventArgs e)
        {
            // The checkbox is flipped first and then persisted. A failed save shows an alert and
            // flips it back, and unchecking deletes the favourite by the stop name.
            PreferiteAnimation.IsChecked = !PreferiteAnimation.IsChecked;

            if (PreferiteAnimation.IsChecked)
            {
                if(!SQL.SaveFavoriteAsync(Target))
                {
                    await DisplayAlert(RensaDex.Resources.AppResource.TextTitleErrorSaving, RensaDex.Resources.AppResource.TextTargetNoSaved, "OK");
                    PreferiteAnimation.IsChecked = false;
                } 
            }
            else
            {
                await SQL.DeleteFavoriteAsync(new FavoritesDatabase { Name = Target.Name });
            }
        }

        /// <summary>
        /// Runs on first display and on every return from a pushed page, which is why the
        /// navigation flags are reset here. Offline, the list is hidden and the no-data label
        /// shown, but the messages handler is still attached.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            IsGoingToTimetable = false;
            IsGoingToRouting = false;

            if (Helper.IsInternetAvailable())
            {
                GetPredictions();

                // Plain assignment replaces any earlier handler, so only this page's FillList
                // receives new departures.
                Worker.ItenerariesReceived = delegate
                {
                    FillList();
                };

                // Only ever sets the favourite mark to checked; it is never cleared here.
                if (await SQL.ExistsTargetInFavorites(Target))
                {
                    PreferiteAnimation.IsChecked = true;
                }
            } else
            {
                PredictionList.IsVisible = false;
                NoDataLbl.IsVisible = true;
            }
            
            // Plain assignment, so this page replaces any previously registered messages handler.
            Worker.MessagesReceived = Message_Received;
        }

        void Message_Received(object sender, EventArgs e)
        {
            RenderMessages();
        }

        /// <summary>
        /// Gathers route, stop and general messages for the current departures and shows them in
        /// the banner.
        /// </summary>
        private void RenderMessages()
        {
            List<Itenerary> iteneraries = Worker.ItenerariesList;

            // Without departures the method returns early, so messages wait until departures are
            // loaded.
            if(iteneraries == null || iteneraries.Count == 0)
            {
                // To avoid messages veto and not
                // appears when the routes are ready
                return;
            }

            List<Message> routesMessages = Helper.GetMessagesByRoute(Worker, iteneraries);
            List<Message> targetsMessages = Helper.GetMessagesByTarget(Worker, Target.Identifiers);
            List<Message> generalMessages = Helper.GetGeneralMessages(Worker);

            if (routesMessages.Count == 0 && targetsMessages.Count == 0 && generalMessages.Count == 0)
            {
                return;
            }
            
            // Route messages come first, then stop messages, then general messages.
            List<Message> messages = Helper.ConcatMessagesList(new List<List<Message>>() { routesMessages, targetsMessages, generalMessages });

            if (CurrentMessages.Count == 0 || CurrentMessages != messages)
            {
                // The banner is drawn only when there is no previous set or the new list differs
                // from CurrentMessages.
                Helper.RenderMessagesBanner(messages, MessageFrame, PredictionList, MessageLbl, MessageScrollView, MessagesNumber, MessageCharMaxLength);
                CurrentMessages = messages;
            }
        }

        /// <summary>
        /// Placeholder rows open the theoretical timetable image for their direction. Live rows
        /// load routings for that departure and push the routing page.
        /// </summary>
        private void PredictionList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end re-raises this event with null, which returns here.
            if (e.SelectedItem == null)
                return;


            TargetItenerary targetItenerary = (TargetItenerary)e.SelectedItem;
            // Set for both branches, so OnDisappearing keeps the Worker status while either pushed
            // page is shown.
            IsGoingToRouting = true;

            if (targetItenerary.IsVisibleInformation)
            {
                // Placeholder rows carry the route uid in Route and the route's Code in Line, so
                // the route is looked up by uid.
                Route route = GetRoutePropertiesByUid(int.Parse(targetItenerary.Route));
                // The route uid and destination pick the direction from TheoricTargets; its ttfn
                // names the timetable image.
                RouteDirection routeDirection = GetRouteDirection(route, targetItenerary.Destination);

                if (Helper.IsInternetAvailable())
                {
                    // The image address is built from the direction's ttfn with a .png extension,
                    // and the page is only opened when online.
                    string urlTimetable = "http://timetables.example/images/theoretical/" + routeDirection.ttfn + ".png";
                    Navigation.PushModalAsync(new NavigationPage(new TimetablePage(urlTimetable, Target.Name)));
                }
            }
            else
            {
                // The row is converted back to an Itenerary, and the routings are requested before
                // the routing page is pushed.
                Itenerary itenerary = ConvertTargetIteneraryToItenerary(targetItenerary);
                Worker.LoadRoutings(itenerary, false);
                Navigation.PushAsync(new RoutingPage(itenerary, Worker, Target, AppConfiguration, true));
            }

            // Clearing the selection lets the same row be tapped again.
            PredictionList.SelectedItem = null;
        }

        /// <summary>
        /// Returns the first theoretical direction with this destination and route uid, or null.
        /// </summary>
        RouteDirection GetRouteDirection(Route route, string targetDestination)
        {
            foreach (RouteDirection routeDirection in TheoricTargets)
            {
                if (routeDirection.des == targetDestination && routeDirection.uid == route.Uid)
                {
                    return routeDirection;
                }
            }

            return null;
        }

        /// <summary>
        /// Null identifiers become empty strings; Destination is copied as is.
        /// </summary>
        Itenerary ConvertTargetIteneraryToItenerary(TargetItenerary targetItenerary)
        {
            return new Itenerary
            {
                Target = targetItenerary.Target ?? "",
                Route = targetItenerary.Route ?? "",
                Dir = targetItenerary.Dir ?? "",
                Dest = targetItenerary.Destination,
                RouteCode = targetItenerary.Line ?? ""
            };
        }

        protected override bool OnBackButtonPressed()
        {
            // The Worker returns to the station status before the default back handling pops the
            // page.
            Worker.ChangeStatus(Worker.Status.Station);
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Leaving for the routing or timetable page keeps the Worker status and message timer
        /// running; any other exit resets the status and stops the message timer.
        /// </summary>
        protected override void OnDisappearing()
        {
            if(!IsGoingToRouting && !IsGoingToTimetable)
            {
                Worker.ChangeStatus(Worker.Status.Station);
                Helper.StopMessageTimer();
            }

            base.OnDisappearing();
        }

        /// <summary>
        /// Opens the full timetable for all of the stop's identifiers as a modal page, only when
        /// online.
        /// </summary>
        void AllTimeTableButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // Set before any check, so leaving for the timetable keeps the Worker status even if
            // no page is pushed.
            IsGoingToTimetable = true;

            if (Helper.IsInternetAvailable())
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    var timetablePage = new NavigationPage(new TimetablePage(Worker, Target.Identifiers, Target.Name));
                    // On Android the modal's navigation bar takes the configured tab colour; iOS
                    // keeps the default bar.
                    timetablePage.BarBackgroundColor = Color.FromHex(AppConfiguration.SelectedTabColor);
                    Navigation.PushModalAsync(timetablePage);
                }
                else
                {
                    Navigation.PushModalAsync(new NavigationPage(new TimetablePage(Worker, Target.Identifiers, Target.Name)));
                }
            }
        }
    }
}
