/*
 * Gathers static helpers that pages share: row height for the system font size, navigation-stack
 * clearing, file caching under local app data, configuration loading, distance math, a rotating
 * message banner and message filtering. Configuration comes from the saved file, or from the
 * embedded resource when no file exists. It is then refreshed from the server at its JSONUrl, and
 * a fetched result is saved back and kept in ApplicationConfiguration. IsChannelEnabled later
 * reads the database name from it. The banner keeps its state in the static MessageTimer and
 * ViewedMessages, so one rotation runs at a time.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ch.pelvafen.lib.rtpiclient;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Timers;
using ch.pelvafen.lib.rtpiclient.Model;
using System.Reflection;
using RensaDex.Model;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace RensaDex
{
    /// <summary>
    /// Result of the font-size lookup. It holds whether the system font is enlarged, the row height
    /// to use, the platform name ("iOS", "Android", or null elsewhere) and, on iOS only, the raw
    /// size category string.
    /// </summary>
    public class OSFont
    {
        public Boolean HasIncreaseFont { get; set; }
        public int RowHeight { get; set; }
        public String Platform { get; set; }
        public String Status { get; set; }
    }

    public static class Helper
    {
        /// <summary>
        /// Every persisted file lives under local application data. SaveConfigurationFile writes
        /// this one, and LoadStartConfigutation reads it first at startup.
        /// </summary>
        private readonly static String ConfigurationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "configuration.json");
        public readonly static String CachedMapPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Map.png");
        /// <summary>
        /// Each cached image path has a text file path beside it. The helpers here only read and
        /// write these as plain files.
        /// </summary>
        public readonly static String CachedMapLastModified = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Last-Modified.txt");
        public readonly static String CachedCustomImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Custom.png");
        public readonly static String CachedCustomImageLastModified = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Custom-Last-Modified.txt");
        public readonly static String CachedLogoImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logo.png");
        public readonly static String CachedLogoImageLastModified = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logo-Last-Modified.txt");
        public readonly static String UserPrivacyAccepted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privacy.txt");


        /// <summary>
        /// Set by GetApplicationConfiguration. IsChannelEnabled reads its DatabaseName, so
        /// configuration must be loaded before any channel check.
        /// </summary>
        public static Configuration ApplicationConfiguration;

        /// <summary>
        /// This method allows to set the correct row height of the table
        /// according to the dimension of the font that user select from setting
        /// </summary>
        /// <param name="DefaultHeight"></param>
        /// <param name="Scale"></param>
        /// <returns></returns>
        public static OSFont GetRowHeigthByUserFont(int DefaultHeight, double Scale =1 )
        {
            // Asks the platform font service for the user's size setting as a string. The platform
            // branch then turns that string into a row height. On other platforms the default
            // height comes back with no status.
            String sizeDimension = DependencyService.Get<IFontHelper>().GetUserFont();
            if (Device.RuntimePlatform == Device.Android)
                return GetRowHeightFromAndroid(sizeDimension, DefaultHeight,Scale);

            if (Device.RuntimePlatform == Device.iOS)
                return GetRowHeightFromiOS(sizeDimension, DefaultHeight,Scale);

            return new OSFont() { HasIncreaseFont = false, RowHeight = DefaultHeight, Platform = null };
        }

        private static OSFont GetRowHeightFromiOS(String sizeDimension, int DefaultHeight,double Scale)
        {
            OSFont os = new OSFont();
            os.HasIncreaseFont = false;
            os.RowHeight = DefaultHeight;
            os.Platform = "iOS";
            os.Status = sizeDimension;

            // Only these five accessibility categories enlarge the row; any other category keeps
            // DefaultHeight. Example: DefaultHeight 40, Scale 1.5 and the XL category give 40 + 30
            // * 1.5 = 85.
            switch (sizeDimension)
            {
                case "UICTContentSizeCategoryAccessibilityM":
                    os.HasIncreaseFont = true;
                    os.RowHeight = (int)(DefaultHeight + 10 * Scale);
                    break;
                case "UICTContentSizeCategoryAccessibilityL":
                    os.HasIncreaseFont = true;
                    os.RowHeight = (int)(DefaultHeight + 20 * Scale);
                    break;
                case "UICTContentSizeCategoryAccessibilityXL":
                    os.HasIncreaseFont = true;
                    os.RowHeight = (int)(DefaultHeight + 30 * Scale);
                    break;
                case "UICTContentSizeCategoryAccessibilityXXL":
                    os.HasIncreaseFont = true;
                    os.RowHeight = (int)(DefaultHeight + 50 * Scale);
                    break;
                case "UICTContentSizeCategoryAccessibilityXXXL":
                    os.HasIncreaseFont = true;
                    os.RowHeight = (int)(DefaultHeight + 60 * Scale);
                    break;
                default:
                    break;
            }

            return os;
        }

        private static OSFont GetRowHeightFromAndroid(String sizeDimension, int DefaultValue,double Scale)
        {
            OSFont os = new OSFont();
            os.HasIncreaseFont = false;
            os.Platform = "Android";
            os.RowHeight = DefaultValue;
            // Any value containing "fontup", in any letter case, adds 15 scaled points, truncated
            // to an int. For example, DefaultValue 40 with Scale 1.5 gives 40 + 22.5 = 62.5,
            // stored as 62.
            if (sizeDimension.ToLower().Contains("fontup"))
            {
                os.HasIncreaseFont = true;
                os.RowHeight = (int)(DefaultValue + 15 * Scale);
            }
            return os;
        }

        /// <summary>
        /// Only Delete Iteneraries and Routing Page
        /// </summary>
        public static void DeleteItenerariesOpen()
        {
            // Walks each registered navigation stack. A stack is popped to its root only when it
            // holds a TargetIteneraryPage or RoutingPage, so stacks without them keep their pages.
            foreach (String k in ApplicationStack.Keys)
            {
                foreach (Page o in ApplicationStack[k].NavigationStack)
                {
                    if (o.GetType() == typeof(View.TargetIteneraryPage) || o.GetType() == typeof(View.RoutingPage))
                    {
                        // The pop is started but not awaited. The break ends the scan of this
                        // stack, so each matching stack gets a single pop request.
                        ApplicationStack[k].PopToRootAsync();
                        break;
                    }
                }

            }
        }

        public static void ClearApplicationStack()
        {
            // Unlike DeleteItenerariesOpen, this pops every registered stack to its root whatever
            // pages it holds, without awaiting the pops.
            foreach (String k in ApplicationStack.Keys)
            {
                ApplicationStack[k].PopToRootAsync();
            }
        }

        /// <summary>
        /// Named navigation stacks, keyed by string, that both clearing methods walk entry by
        /// entry.
        /// </summary>
        public static Dictionary<string, Xamarin.Forms.INavigation> ApplicationStack = new Dictionary<string, INavigation>();

        public static List<int> GetTargetIds(Target target)
        {
            List<int> ret = new List<int>();
            foreach (var v in target.Identifiers)
            {
                // Each identifier Id must be an integer string. int.Parse throws FormatException
                // otherwise, so one bad Id aborts the whole list.
                ret.Add(int.Parse(v.Id));
            }
            return ret;
        }

        /// <summary>
        /// For Internet Availability Check
        /// </summary>
        /// <returns></returns>
        public static Boolean IsInternetAvailable()
        {
            // True only when full internet access is reported. Local or constrained access counts
            // as unavailable.
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        /// <summary>
        /// Translate direction in string value
        /// </summary>
        /// <param name="Dir"></param>
        /// <returns></returns>
        public static String MapDirectionToText(String Dir)
        {
            // Direction "1" maps to "A" and "2" maps to "R". Any other value, including null,
            // gives null.
            if (Dir == "1") return "A";
            if (Dir == "2") return "R";
            return null;
        }

        /// <summary>
        /// Check Route icon 
        /// </summary>
        /// <param name="CurrentRoute"></param>
        /// <returns></returns>
        public static Boolean HasRouteIcon(Route CurrentRoute)
        {
            // Both null and the empty string count as no icon, but a whitespace string counts as
            // an icon.
            if (CurrentRoute.Icon != null && CurrentRoute.Icon != "")
                return true;
            return false;
        }

        /// <summary>
        /// Generate url icon when it doesn't have direction
        /// </summary>
        /// <param name="Server"></param>
        /// <param name="Attributes"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static String GetUrlImage(String Server, List<String> Attributes, String delimiter, String Extension)
        {
            // Plain concatenation with no separator added after Server, so Server must end with
            // its own. Example: Server "s/", Attributes ["a","b"], delimiter "_" and Extension
            // "png" give "s/a_b.png".
            return Server + String.Join(delimiter, Attributes) + "." + Extension;
        }

        /// <summary>
        /// Get image via url
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static byte[] GetImageFromServer(String Url)
        {
            var client = new HttpClient();
            HttpResponseMessage response = null;
            byte[] Buffer = null;
            try
            {
                // Blocks on the request. Any failure, including an invalid Url, is caught and
                // logged, and a non-200 status leaves Buffer null, so callers get null rather than
                // an exception.
                response = client.GetAsync(new Uri(Url)).Result;
                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Buffer = response.Content.ReadAsByteArrayAsync().Result;
                    }
                }
            }
            catch (Exception e)
            {
                Output.WriteLog("GetImageFromServer", "Error in IsValidUrl: " + e.Message);
            }
            return Buffer;
        }

        /// <summary>
        /// Save image inside the Path
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="Image"></param>
        public static void SaveFile(String Path, byte[] Image)
        {
            // Overwrites any existing file at Path. Unlike the download helpers, errors here are
            // not caught.
            File.WriteAllBytes(Path, Image);
        }

        /// <summary>
        /// Overloading method to save text File
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="FileContent"></param>
        public static void SaveFile(String Path, String FileContent)
        {
            File.WriteAllText(Path, FileContent);
        }

        /// <summary>
        /// Load image from Inner Path
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public static byte[] LoadImage(String Path)
        {
            // A missing file gives null instead of an exception, so callers test for null to
            // detect an absent cache.
            if (File.Exists(Path))
                return File.ReadAllBytes(Path);
            return null;
        }

        /// <summary>
        /// Method to load a text File
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public static String LoadFile(String Path)
        {
            // Same rule as LoadImage: a missing file gives null rather than throwing.
            if (File.Exists(Path))
                return File.ReadAllText(Path);
            return null;
        }

        /// <summary>
        /// Check file in Path
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public static Boolean ExistsFile(String Path)
        {
            if (File.Exists(Path))
                return true;
            return false;
        }

        /// <summary>
        /// Return Today date
        /// </summary>
        /// <returns></returns>
        public static String GetTodayDate()
        {
            DateTime Today = DateTime.Now.Date;
            // Day and month are not zero-padded: the fifth of March gives "5.3." followed by the
            // four-digit year.
            return String.Format("{0}.{1}.{2}", Today.Day, Today.Month, Today.Year);
        }

        /// <summary>
        /// Deserialize FileContent based on class Configuration, founded in Models.
        /// </summary>
        /// <param name="FileContent"></param>
        /// <returns></returns>
        private static Configuration DeserializeConfiguration(String FileContent)
        {
            // Uses the System.Text.Json defaults, so JSON property names must match
            // Configuration's exactly, case included. Malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<Configuration>(FileContent);
        }

        /// <summary>
        /// Serialize SelectedConfiguration
        /// </summary>
        /// <param name="SelectedConfiguration"></param>
        /// <returns></returns>
        private static String SerializeConfiguration(Configuration SelectedConfiguration)
        {
            return JsonSerializer.Serialize(SelectedConfiguration);
        }

        /// <summary>
        /// Load Configuration Embedded Resource.
        /// </summary>
        /// <returns></returns>
        private static Configuration GetStartUpApplicationConfiguration()
        {
            try
            {
                // Reads the configuration embedded in the assembly that defines Configuration. Any
                // failure, such as a missing resource making the reader throw, is logged and
                // yields null.
                Stream stream = typeof(Configuration).GetTypeInfo().Assembly.GetManifestResourceStream("RensaDex.configuration.json");
                string text;
                using (var reader = new StreamReader(stream))
                {
                    text = reader.ReadToEnd();

                }
                return DeserializeConfiguration(text);
            }
            catch (Exception e)
            {
                Output.WriteLog("GetStartUpApplicationConfiguration", "Exception in GetStartUpApplicationConfiguration: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Retrieve Json in JsonUrl.
        /// </summary>
        /// <param name="DefaultConfiguration"></param>
        /// <returns></returns>
        private static Configuration GetAppConfigurationFromServer(Configuration DefaultConfiguration)
        {
            var client = new HttpClient();
            HttpResponseMessage response = null;
            Configuration CurrentConfiguration = null;
            try
            {
                // The server address comes from the starting configuration's JSONUrl, so a saved
                // file can redirect later fetches. A null DefaultConfiguration also fails inside
                // the try and yields null.
                response = client.GetAsync(new Uri(DefaultConfiguration.JSONUrl)).Result;
                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        CurrentConfiguration = DeserializeConfiguration(response.Content.ReadAsStringAsync().Result);
                    }
                }
            }
            catch (Exception e)
            {
                Output.WriteLog("GetAppConfigurationFromServer", "Exception in GetAppConfigurationFromServer: " + e.Message);
            }
            return CurrentConfiguration;
        }

        public static void SaveConfigurationFile(Configuration AppConfiguration)
        {
            String FileContent = SerializeConfiguration(AppConfiguration);
            SaveFile(ConfigurationPath, FileContent);
        }

        /// <summary>
        /// Util to load the last used confituration.
        /// </summary>
        /// <returns></returns>
        private static Configuration LoadStartConfigutation()
        {
            // A previously saved file takes priority over the embedded default, which is read only
            // when no file exists. Deserialization errors from a saved file are not caught here.
            String FileContent = LoadFile(ConfigurationPath);
            if (FileContent != null)
                return DeserializeConfiguration(FileContent);

            return GetStartUpApplicationConfiguration();
        }

        /// <summary>
        /// First use the Start Configuration to retrieve the Json Configuration
        /// then keep the local test token and set the configuration.
        /// </summary>
        /// <returns></returns>
        public static Configuration GetApplicationConfiguration()
        {
            // The start configuration supplies the server URL, so it must load before the fetch.
            Configuration StartConfiguration = LoadStartConfigutation();
            Configuration CurrentConfiguration = null;
            if (IsInternetAvailable())
                CurrentConfiguration = GetAppConfigurationFromServer(StartConfiguration);

            if (CurrentConfiguration != null)
            {
                // The server copy would replace the local TestToken, so the token from the start
                // configuration is carried across before saving.
                if (StartConfiguration.TestToken != CurrentConfiguration.TestToken)
                    CurrentConfiguration.TestToken = StartConfiguration.TestToken;

                // Saving makes the fetched configuration the start configuration of the next
                // launch, so offline launches reuse it.
                SaveConfigurationFile(CurrentConfiguration);
                ApplicationConfiguration = CurrentConfiguration;
                return CurrentConfiguration;
            }

            // With no internet or a failed fetch, the start configuration is used unchanged and
            // nothing is written.
            ApplicationConfiguration = StartConfiguration;
            return ApplicationConfiguration;
        }

        /// <summary>
        /// Base method to calculate the distance between 2 coordinates
        /// </summary>
        /// <param name="lat1"></param>
        /// <param name="lon1"></param>
        /// <param name="lat2"></param>
        /// <param name="lon2"></param>
        /// <returns></returns>
        public static double GetDistanceFromLatLonInKm(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula on a sphere of radius 6371 km: a is the squared half-chord and c
            // the central angle in radians. Example: two points one degree of latitude apart on
            // one meridian give c = π/180 and d ≈ 111.19 km.
            int R = 6371; // Radius of the earth in km
            double dLat = Deg2Rad(lat2 - lat1);  // deg2rad below
            double dLon = Deg2Rad(lon2 - lon1);
            double a =
              Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
              Math.Cos(Deg2Rad(lat1)) * Math.Cos(Deg2Rad(lat2)) *
              Math.Sin(dLon / 2) * Math.Sin(dLon / 2)
              ;
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double d = R * c; // Distance in km
            return d;
        }

        private static double Deg2Rad(double deg)
        {
            return deg * (Math.PI / 180);
        }

        /// <summary>
        /// Shared by every banner: one timer and one message index. Rendering a new banner resets
        /// the index that the running rotation uses.
        /// </summary>
        private static Timer MessageTimer = new Timer();
        private static int ViewedMessages = 0;

        /// <summary>
        /// Show the messages banner and scroll through the messages every 5 seconds.
        /// </summary>
        /// <param name="Messages"></param>
        /// <param name="MessageFrame"></param>
        /// <param name="CurrentListView"></param>
        /// <param name="MessageLbl"></param>
        /// <param name="MessageScrollView"></param>
        /// <param name="MessagesNumber"></param>
        /// <param name="MaxChar"></param>
        public static void RenderMessagesBanner(List<Message> Messages, Frame MessageFrame, ListView CurrentListView, Label MessageLbl, ScrollView MessageScrollView, Label MessagesNumber, int MaxChar)
        {
            // With no messages the banner hides, the list takes both grid rows and the timer
            // stops.
            if (Messages == null || Messages.Count == 0)
            {
                MessageFrame.IsVisible = false;
                Grid.SetRowSpan(CurrentListView, 2);
                MessageTimer.Enabled = false;
                return;
            }

            MessageFrame.IsVisible = true;
            Grid.SetRowSpan(CurrentListView, 1);
            // Starts from the first message and shows it at once, before the first five-second
            // tick.
            ViewedMessages = 0;
            FillLabelText(Messages, MessageLbl, ViewedMessages, MessagesNumber, MessageScrollView, MaxChar);

            ScrollToPosition DestinationPosition = ScrollToPosition.Start;
            MessageTimer.Enabled = true;
            MessageTimer.Interval = 5000;
            // Elapsed runs off the UI thread, so every view change below goes through
            // BeginInvokeOnMainThread. Each call adds another handler to the same timer, and
            // StopMessageTimer drops them by replacing the timer.
            MessageTimer.Elapsed += (sender, e) =>
            {
                // The list is captured by reference. If it is emptied elsewhere, the banner hides
                // on the main thread and the timer stops on the next tick.
                if (Messages == null || Messages.Count == 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MessageFrame.IsVisible = false;
                        Grid.SetRowSpan(CurrentListView, 2);
                    });
                    MessageTimer.Enabled = false;
                    return;
                }

                // Wraps the index back to the first message after the last one. This also covers a
                // list that shrank between ticks.
                if (ViewedMessages >= Messages.Count)
                    ViewedMessages = 0;

                // MakeVisible means the previous tick finished a message, so the label is refilled
                // with the next message before scrolling.
                if (DestinationPosition == ScrollToPosition.MakeVisible)
                    FillLabelText(Messages, MessageLbl, ViewedMessages, MessagesNumber, MessageScrollView, MaxChar);

                // Uses the full text length, not the truncated label. Over 99 characters, ticks
                // step Start, Center, End; shorter texts go straight to End. Trace: the first long
                // message goes to Center then End (two ticks, 10 s). Later long ones begin from
                // MakeVisible, which ScrollMessage maps to Start, so they take three ticks; short
                // ones take one tick.
                if (Messages[ViewedMessages].text.Length > 99)
                    DestinationPosition = ScrollMessage(DestinationPosition);
                else
                    DestinationPosition = ScrollToPosition.End;

                Device.BeginInvokeOnMainThread(() =>
                {
                    MessageScrollView.ScrollToAsync(MessageLbl, DestinationPosition, true);
                });

                // Reaching End finishes the current message. The index advances, and MakeVisible
                // tells the next tick to refill the label.
                if (DestinationPosition == ScrollToPosition.End)
                {
                    DestinationPosition = ScrollToPosition.MakeVisible;
                    ViewedMessages++;
                }
            };
        }

        /// <summary>
        /// Stop the messages banner rotation
        /// </summary>
        public static void StopMessageTimer()
        {
            // Disabling alone would leave the old Elapsed handlers attached, while the new Timer
            // starts with none. ViewedMessages is not reset here; RenderMessagesBanner resets it.
            MessageTimer.Enabled = false;
            MessageTimer = new Timer();
        }

        /// <summary>
        /// Write the current message and its counter inside the banner
        /// </summary>
        /// <param name="Messages"></param>
        /// <param name="MessageLbl"></param>
        /// <param name="ViewedMessages"></param>
        /// <param name="MessagesNumber"></param>
        /// <param name="MessageScrollView"></param>
        /// <param name="MaxChar"></param>
        private static void FillLabelText(List<Message> Messages, Label MessageLbl, int ViewedMessages, Label MessagesNumber, ScrollView MessageScrollView, int MaxChar)
        {
            // The parameter ViewedMessages hides the static field, so the queued lambda uses the
            // index passed at call time.
            Device.BeginInvokeOnMainThread(() =>
            {
                // A counter such as "2/5" shows only when there are several messages. A single
                // message spans both grid rows with an empty counter.
                if (Messages.Count > 1)
                {
                    Grid.SetRowSpan(MessageScrollView, 1);
                    MessagesNumber.Text = String.Format("{0}/{1}", ViewedMessages + 1, Messages.Count);
                }
                else
                {
                    Grid.SetRowSpan(MessageScrollView, 2);
                    MessagesNumber.Text = "";
                }

                // Texts shorter than MaxChar show whole; otherwise the first MaxChar characters
                // plus "..." appear. For example, with MaxChar 10 a 10-character text becomes 13
                // characters.
                if (Messages[ViewedMessages].text.Length < MaxChar)
                    MessageLbl.Text = Messages[ViewedMessages].text;
                else
                    MessageLbl.Text = Messages[ViewedMessages].text.Substring(0, MaxChar) + "...";
            });
        }

        /// <summary>
        /// Next scroll position for a long message
        /// </summary>
        /// <param name="DestinationPosition"></param>
        /// <returns></returns>
        private static ScrollToPosition ScrollMessage(ScrollToPosition DestinationPosition)
        {
            // Cycles Start to Center to End. End or any other position, including MakeVisible,
            // restarts at Start.
            if (DestinationPosition == ScrollToPosition.Start)
                return ScrollToPosition.Center;
            if (DestinationPosition == ScrollToPosition.Center)
                return ScrollToPosition.End;
            return ScrollToPosition.Start;
        }

        /// <summary>
        /// Retrive all messages come from Rest api and keep those that have a route.
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        private static List<Message> GetRouteMessages(Worker worker)
        {
            List<Message> RouteMessages = new List<Message>();
            foreach (Message m in worker.MessageList)
            {
                // Any routeuid other than the empty string counts as routed. A message with both
                // route and target uids therefore lands in both filtered lists.
                if (m.routeuid != "")
                    RouteMessages.Add(m);
            }
            return RouteMessages;
        }

        private static List<Message> GetTargetMessages(Worker worker)
        {
            List<Message> TargetMessages = new List<Message>();
            foreach (Message m in worker.MessageList)
            {
                if (m.targetuid != "")
                    TargetMessages.Add(m);
            }
            return TargetMessages;
        }

        /// <summary>
        /// Retrive all messages come from Rest api and filter those. Show only General Message not Target or Route's one.
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public static List<Message> GetGeneralMessages(Worker worker)
        {
            List<Message> GeneralMessages = new List<Message>();
            foreach (Message m in worker.MessageList)
            {
                // Only messages whose route and target uids are both exactly empty count as
                // general.
                if (m.routeuid == "" && m.targetuid == "")//General has no route and target uids
                    GeneralMessages.Add(m);
            }
            return GeneralMessages;
        }

        /// <summary>
        /// Get Messages by current Route
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Iteneraries"></param>
        /// <returns></returns>
        public static List<Message> GetMessagesByRoute(Worker worker, List<Itenerary> Iteneraries)
        {

            // Keyed by message uid, so a message matching several routes or itineraries is added
            // once.
            Dictionary<String, Message> TargetRouteMessage = new Dictionary<String, Message>();//To avoid double Message
            List<Message> RouteMessages = GetRouteMessages(worker);
            foreach (Message message in RouteMessages)
            {
                // routeuid is a comma-separated list compared exactly with each itinerary's Route,
                // with no trimming. So "4, 9" splits into "4" and " 9", and matches Route "4" but
                // not Route "9".
                String[] Routes = message.routeuid.Split(',');
                foreach (string route in Routes)
                {
                    foreach (Itenerary ite in Iteneraries)
                    {
                        if (route == ite.Route && !TargetRouteMessage.ContainsKey(message.uid))
                        {
                            TargetRouteMessage.Add(message.uid, message);
                        }
                    }
                }
            }

            return ConvertMessageDictionaryToList(TargetRouteMessage);
        }

        /// <summary>
        /// Convert TargetDictionary to List
        /// </summary>
        /// <param name="Dict"></param>
        /// <returns></returns>
        private static List<Message> ConvertMessageDictionaryToList(Dictionary<String, Message> Dict)
        {
            List<Message> TargetList = new List<Message>();
            // Yields one entry per distinct uid collected by the caller.
            foreach (String k in Dict.Keys)
            {
                TargetList.Add(Dict[k]);
            }
            return TargetList;
        }

        /// <summary>
        /// Get Messages by current Target
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="Identifiers"></param>
        /// <returns></returns>
        public static List<Message> GetMessagesByTarget(Worker worker, List<Identifier> Identifiers)
        {

            Dictionary<String, Message> TargetMessage = new Dictionary<String, Message>();//To avoid double Message
            List<Message> TargetMessages = GetTargetMessages(worker);
            foreach (Message message in TargetMessages)
            {
                // targetuid is split on commas, and each part must equal an identifier Id exactly.
                // Example: "12,15" with an identifier "15" adds the message once.
                String[] Targets = message.targetuid.Split(',');
                foreach (string target in Targets)
                {
                    foreach (Identifier t in Identifiers)
                    {
                        if (target == t.Id && !TargetMessage.ContainsKey(message.uid))
                        {
                            TargetMessage.Add(message.uid, message);
                        }
                    }
                }
            }

            return ConvertMessageDictionaryToList(TargetMessage);
        }

        /// <summary>
        /// Mix All list that we have retrieve in one unique list
        /// </summary>
        /// <param name="AllMessages"></param>
        /// <returns></returns>
        public static List<Message> ConcatMessagesList(List<List<Message>> AllMessages)
        {
            List<Message> Messages = new List<Message>();

            // Lists are appended in the given order with no de-duplication. A message present in
            // both the route and target lists appears twice.
            foreach (List<Message> mlist in AllMessages)
            {
                foreach (Message m in mlist)
                {
                    Messages.Add(m);
                }
            }

            return Messages;
        }

        /// <summary>
        /// Method to check test token
        /// </summary>
        /// <param name="AppConfiguration"></param>
        /// <returns></returns>
        public static Boolean CheckTestToken(Configuration AppConfiguration)
        {
            String Token = AppConfiguration.TestToken;
            DateTime Today = DateTime.Now;

            // The expected code counts down from fixed bases: 13 minus the month, 32 minus the
            // day, and 200 minus the years since 1900. For the fifth of March, Month is "10" and
            // Day is "27".
            String Month = String.Format("{0}", 13 - Today.Month);
            String Day = String.Format("{0}", 32 - Today.Day);
            String Year = String.Format("{0}", 200 - (Today.Year - 1900));

            //Format Verify code
            if (Day.Length == 1)
                Day = "0" + Day;
            if (Month.Length == 1)
                Month = "0" + Month;

            // Day and month are padded to two digits but the year part is not, and the code joins
            // year, month and day. It changes with the current date.
            String Code = Year + Month + Day;
            String PartialToken = "";
            // Only the characters at odd positions 1, 3, 5 and so on are compared, and the even
            // positions are ignored. A matching token is therefore about twice the code's length.
            for (int index = 1; index < Token.Length; index += 2)
            {
                PartialToken += Token[index].ToString();
            }
            return PartialToken == Code;
        }

        /// <summary>
        /// Check the access at the Channel. Based on access rights
        /// </summary>
        /// <param name="ChannelId"></param>
        /// <returns></returns>
        public static Boolean IsChannelEnabled(String ChannelId)
        {
            // Both queries block on Result. The record with uid 0 acts as a general switch: if it
            // is missing or its Status is on, every channel is enabled.
            SQLConnector sQLConnector = new SQLConnector(ApplicationConfiguration.DatabaseName);
            NotificationDatabase GeneralNotification = sQLConnector.GetNotificationDatabaseByUid(0).Result;

            if (GeneralNotification == null)
                return true;

            if (GeneralNotification.Status)
                return true;

            // Past the general switch, a null channel list is disabled, and an empty one falls
            // through to false.
            if (ChannelId == null)
                return false;

            List<NotificationDatabase> All = sQLConnector.GetAllNotificationDatabase().Result;
            if (ChannelId != "")
            {

                // ChannelId is a comma-separated list of integer uids; int.Parse throws on any
                // non-numeric part. The first uid whose record has Status on enables the channel,
                // so "3,7" with record 7 on returns true.
                String[] Channels = ChannelId.Split(',');
                foreach (String c in Channels)
                {
                    int Uid = int.Parse(c);
                    foreach (NotificationDatabase nd in All)
                    {
                        if (Uid == nd.Uid)
                        {
                            if (nd.Status)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check if url is a valid image.
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static async Task<System.IO.Stream> IsValidUrl(String Url)
        {
            // Returns the response body stream for a 200 reply and null otherwise. The content
            // type is not examined.
            var client = new HttpClient();
            HttpResponseMessage response = null;
            System.IO.Stream stream = null;
            try
            {
                // The request blocks on Result inside the async method. Only the request sits in
                // the try, so a failure while opening the body stream reaches the caller.
                response = client.GetAsync(new Uri(Url)).Result;
            }
            catch (Exception e)
            {
                Output.WriteLog("IsValidUrl", "Error: " + e.Message);
            }

            if (response != null)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    stream = await response.Content.ReadAsStreamAsync();
                }
            }

            return stream;
        }

        /// <summary>
        /// Check if is present a permit about geolocation
        /// </summary>
        /// <returns></returns>
        public static async Task<Boolean> HasGeolocationPermissionEnabledAsync()
        {
            try
            {
                // Checks the current status only and never prompts. Any status other than Granted,
                // or an exception, gives false.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>();
                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
