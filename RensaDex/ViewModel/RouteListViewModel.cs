/*
 * Opens a modal timetable page for a tapped route, with the page URL built from the app
 * configuration and the link passed with the tap.
 */
namespace RensaDex.ViewModel
{
    using System;
    using System.Windows.Input;
    using RensaDex.View;
    using Xamarin.Forms;

    public class RouteListViewModel
    {
        public ICommand ClickCommand { get; set; }

        public RouteListViewModel()
        {
            ClickCommand = new Command(Parameters =>
            {
                try
                {
                    // The parameter must be a string pair (route, link); null or any other type
                    // throws, so the error is logged below and no page opens.
                    var (route, link) = (Tuple<string, string>)Parameters;
                    var configuration = Helper.ApplicationConfiguration;
                    // For example, with ImageUrl "base", BasinOrigin "b1" and link "r7" this gives
                    // "base/maps/b1/r7".
                    var url = $"{configuration.ImageUrl}/maps/{configuration.BasinOrigin}/{link}";

                    // Only Android tints the navigation bar, with SelectedTabColor.
                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                    {
                        Helper.ApplicationStack["RouteList"].PushModalAsync(new NavigationPage(new TimetablePage(url, $"{RensaDex.Resources.AppResource.TextRoute} {route}")) { BarBackgroundColor = Color.FromHex(configuration.SelectedTabColor) });
                    }
                    else
                    {
                        Helper.ApplicationStack["RouteList"].PushModalAsync(new NavigationPage(new TimetablePage(url, $"{RensaDex.Resources.AppResource.TextRoute} {route}")));
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, tagged with the class name.
                    ch.pelvafen.lib.rtpiclient.Output.WriteLog(nameof(RouteListViewModel), e.Message);
                }
            });
        }
    }
}
