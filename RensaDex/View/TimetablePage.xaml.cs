/*
 * Shows one or more timetable images in a carousel on a modal page, with a Done button that closes
 * it. Each constructor except the parameterless one builds the image list in its own way: from a
 * ready URL, from attribute parts, or from every route direction of the given identifiers,
 * resolved through the Worker. The list is filled on a background task, and RefreshCarouselView
 * then hands it to the carousel on the main thread and hides the loading indicator. On Android,
 * the pinch handlers switch carousel swiping off while a pinch lasts.
 */
using RensaDex.Resources;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimetablePage : ContentPage
    {
        /// <summary>
        /// Shared between the background task that fills it and the carousel that shows it. It
        /// stays null for the parameterless constructor, so the render methods can't run on such a
        /// page.
        /// </summary>
        public List<Uri> Items = null;
        /// <summary>
        /// Set only by the two constructors that take a Worker. GetImageUrl reads it to resolve
        /// route ids.
        /// </summary>
        Worker Worker = null;

        public TimetablePage()
        {
            InitializeComponent();
        }
        public TimetablePage(string imageUrl, string LineName)
        {
            InitializeComponent();
            Items = new List<Uri>();
            Title = LineName;
            CarouselViewList.IsSwipeEnabled = false;
            Grid.SetRowSpan(CarouselViewList, 2);

            if (Device.RuntimePlatform == Device.iOS)
            {
                DoneBtn.Text = AppResource.TextDone;
            }
            else
            {
                DoneBtn.IconImageSource = IconManager.Done;
            }
            RenderSinglePage(imageUrl);
        }
        public TimetablePage(Worker worker, List<Identifier> Identifiers, string TargetName)
        {
            InitializeComponent();
            Items = new List<Uri>();
            Title = TargetName;
            if (Device.RuntimePlatform == Device.iOS)
            {
                DoneBtn.Text = AppResource.TextDone;
            }
            else
            {
                DoneBtn.IconImageSource = IconManager.Done;
            }
            // This must be assigned before the task starts, because GetImageUrl reads the field
            // and not the parameter.
            Worker = worker;
            LoadingActivityIndicator.IsRunning = true;
            // Route lookups and URL building run on a pool thread. The UI is touched only later,
            // through RefreshCarouselView.
            Task.Run(() => {
                RenderComponent(worker, Identifiers);
            });
        }
        public TimetablePage(Worker worker, List<string> Attributes, string TargetName)
        {
            InitializeComponent();
            Items = new List<Uri>();
            Title = TargetName;
            Worker = worker;
            CarouselViewList.IsSwipeEnabled = false;
            if (Device.RuntimePlatform == Device.iOS)
            {
                DoneBtn.Text = AppResource.TextDone;
            }
            else
            {
                DoneBtn.IconImageSource = IconManager.Done;
            }

            string BaseUrl = "http://timetables.example/images/theoretical/";
            Grid.SetRowSpan(CarouselViewList, 2);
            string url = Helper.GetUrlImage(BaseUrl, Attributes, "_", "png");
            RenderSinglePage(url);

            // This is the only constructor that binds the page to itself.
            BindingContext = this;
        }
        private void RenderComponentSinglePage(Uri imageSource)
        {
            Items.Add(imageSource);
            RefreshCarouselView();
        }

        private void RenderSinglePage(string imageUrl)
        {
            LoadingActivityIndicator.IsRunning = true;
            Task.Run(() =>
            {
                RenderComponentSinglePage(new Uri(imageUrl));
            });
        }

        private string GetImageUrl(Identifier identifier, RouteDirection routeDirection)
        {
            string BaseUrl = "http://timetables.example/images/theoretical/";
            string Direction = Helper.MapDirectionToText(routeDirection.dir.ToString());
            // A route missing from the loaded list gives no address.
            Route route = Worker.GetRouteById(routeDirection.uid);
            if (route == null) return null;
            // The image name is built from the route's external code, then the direction text,
            // then the identifier code.
            List<string> Params = new List<string> { route.External, Direction, identifier.Code };
            return Helper.GetUrlImage(BaseUrl, Params, "_", "png");
        }
        private void RenderComponent(Worker worker, List<Identifier> Identifiers)
        {
            // Used only as a set of URLs already added, so an identifier whose route directions
            // resolve to the same route and direction text gets a single image.
            Dictionary<string, string> UrlDictionary = new Dictionary<string, string>();
            foreach (Identifier itemIdentifier in Identifiers)
            {
                foreach (RouteDirection routeDirection in itemIdentifier.RoutesDirections)
                {
                    var UrlImage = GetImageUrl(itemIdentifier, routeDirection);
                    if (UrlImage != null && !UrlDictionary.ContainsKey(UrlImage))
                    {
                        Output.WriteLog("RenderComponent", UrlImage);
                        UrlDictionary.Add(UrlImage, "");
                        Items.Add(new Uri(UrlImage));
                    }
                }
            }

            // Sorting by path makes the carousel order independent of the identifier order. All
            // paths share BaseUrl, so in practice the file names are compared, route code first.
            Items.Sort(delegate (Uri a, Uri b)
            {
                return a.AbsolutePath.
                CompareTo(b.AbsolutePath);
            });

            RefreshCarouselView();
        }
        void RefreshCarouselView()
        {
            // The callers run inside Task.Run, so the view changes are posted to the main thread.
            Device.BeginInvokeOnMainThread(() => {
                CarouselViewList.IsVisible = true;
                LoadingActivityIndicator.IsVisible = false;
                CarouselViewList.ItemsSource = Items;
                // The threshold equals the item count, so it covers the whole list.
                CarouselViewList.RemainingItemsThreshold = Items.Count;
            });
        }
        private void DoneBtn_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void ZoomGestureContainer_PinchStarted(object sender, EventArgs e)
        {
            if ((Device.RuntimePlatform == Device.Android))
            {
                CarouselViewList.IsSwipeEnabled = false;
            }
        }

        private void ZoomGestureContainer_PinchEnded(object sender, EventArgs e)
        {
            // At the end of a pinch, swiping is turned back on, also on pages whose constructor
            // had turned it off.
            if ((Device.RuntimePlatform == Device.Android))
            {
                CarouselViewList.IsSwipeEnabled = true;
            }
        }
    }
}
