/*
 * Carries the application's settings as plain read-write properties. They cover server and data
 * endpoints, tab colours and icon options, limits for the departures display, contact details, and
 * the lists of tabs and setting pages. Nothing here sets a default or checks a value, so a
 * property never assigned stays null, false or 0.
 */
using System.Collections.Generic;

namespace RensaDex.Model
{
    /// <summary>
    /// The application configuration: embedded as configuration.json, refreshed from JSONUrl and
    /// saved in the local data folder.
    /// </summary>
    public class Configuration
    {
        public string ApplicationName { get; set; }
        public string ProjectName { get; set; }
        public string ServerUrl { get; set; }
        public string JSONUrl { get; set; }
        public string ImageUrl { get; set; }
        public string BasinOrigin { get; set; }
        public string BasinRequested { get; set; }
        public string DatabaseName { get; set; }
        public string TestToken { get; set; }
        public string SelectedTabColor { get; set; }
        public string UnselectedTabColor { get; set; }
        public bool InvertIconsColor { get; set; }
        public bool IsRouteIconCircular { get; set; }
        /// <summary>
        /// Typed int, unlike the bool flags around it.
        /// </summary>
        public int IsRouteVisibleOnMap { get; set; }
        public bool ShowAllNotPreviewedIteneraries { get; set; }
        public int NumberOfPredictionVisible { get; set; }
        public string PredictionType { get; set; }
        public double NearStopsDistance { get; set; }
        public int MessageMaxChar { get; set; }
        public string CompanyName { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string TelephoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public string InfoMail { get; set; }
        public string Website { get; set; }
        public string PELVAFENWebsite { get; set; }
        public string ClientLogo { get; set; }
        /// <summary>
        /// Client text exists in two languages, EN and IT, held as separate properties.
        /// </summary>
        public string ClientOtherInformationEN { get; set; }
        public string ClientOtherInformationIT { get; set; }
        /// <summary>
        /// Both lists start null; this class never creates them.
        /// </summary>
        public List<Tab> Tabs { get; set; }
        public List<SettingPage> Settings { get; set; }
    }
}
