/*
 * Shows one image on this page, taken from a local cache or downloaded when needed. The
 * constructor calls RenderImage, which gets bytes from LoadImage. LoadImage keeps the cached image
 * when the device is offline or when the stored date equals today's. Otherwise it calls
 * GetImageFromServer, which downloads from the configured image base URL joined with the image of
 * the tab named "ImageViewer1", and caches the result. All of this runs synchronously during
 * construction.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Model;
using RensaDex.Resources;
using System.IO;

namespace RensaDex.View
{
    public partial class ImageViewer1 : ContentPage
    {
        private Worker Worker;
        private Configuration AppConfiguration;

        private ImageViewer1()
        {
            InitializeComponent();
        }

        public ImageViewer1(Worker worker, Configuration appConfiguration)
        {
            InitializeComponent();
            Worker = worker;
            AppConfiguration = appConfiguration;
            Title = AppResource.TextMap;
            // Called after the fields are set, since the download path reads AppConfiguration.
            RenderImage();
        }

        private void RenderImage()
        {
            var Image = LoadImage();
            if (Image != null)
            {
                // The factory opens a new MemoryStream over the same array each time the source is
                // read.
                MapImage.Source = ImageSource.FromStream(() => new MemoryStream(Image));
            }
        }

        private byte[] LoadImage()
        {
            var Image = Helper.LoadImage(Helper.CachedMapPath);
            var LastUpdate = Helper.LoadFile(Helper.CachedMapLastModified);

            // A missing image or a missing date both count as no cache, so an image without its
            // date is fetched again.
            if (Image == null || LastUpdate == null)
            {
                return GetImageFromServer();
            }
            else
            {
                if (Image != null && LastUpdate != null)
                {
                    if (!Helper.IsInternetAvailable())
                    {
                        return Image;
                    }
                    else if ((Helper.GetTodayDate() == LastUpdate))
                    {
                        // The cache is fresh only when it was saved on the same day, so any
                        // earlier date leads to a new download.
                        return Image;
                    }
                    else
                    {
                        return GetImageFromServer();
                    }
                }
                else
                {
                    return GetImageFromServer();
                }
            }
        }

        private byte[] GetImageFromServer()
        {
            // LoadImageFromServer has no await, so its task has already finished and Result gives
            // the bytes, or null when offline.
            byte[] Image = LoadImageFromServer().Result;
            var Today = Helper.GetTodayDate();

            if (Image != null)
            {
                // Only a successful download replaces the cache; a null result leaves any earlier
                // files in place.
                Helper.SaveFile(Helper.CachedMapPath, Image);
                Helper.SaveFile(Helper.CachedMapLastModified, Today);
            }

            return Image;
        }

        private Tab GetTabByPageName(string PageName)
        {
            foreach (Tab tab in AppConfiguration.Tabs)
            {
                if (tab.ContentPage == PageName)
                {
                    return tab;
                }
            }

            // Returns null when no configured tab has this page name.
            return null;
        }

        private async Task<byte[]> LoadImageFromServer()
        {
            if (Helper.IsInternetAvailable())
            {
                Tab ImageTab = GetTabByPageName("ImageViewer1");
                return Helper.GetImageFromServer(AppConfiguration.ImageUrl + "/" + ImageTab.Image);
            }
            else
            {
                // LoadImage returns the cache when offline, so this alert is reached only when no
                // cached copy exists.
                // Not awaited: the constructor waits for this task on the main thread, which the
                // alert needs.
                _ = DisplayAlert(AppResource.TextTitleNoInternet, AppResource.TextContentNoInternet, "OK");
            }

            return null;
        }

    }
}
