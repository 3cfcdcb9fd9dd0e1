/*
 * Loads the custom navigation image for this page and follows the same cache-or-download rule as
 * the map viewer. RenderImage gets bytes from LoadImage. LoadImage reuses the cached copy when the
 * device is offline or when the stored date matches today. Otherwise GetImageFromServer fetches
 * the image listed for the tab whose page name is "ImageViewer2" and saves it together with
 * today's date. All of this happens inside the constructor before the page is shown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Model;
using RensaDex.Resources;

namespace RensaDex.View
{
    public partial class ImageViewer2 : ContentPage
    {
        private Worker Worker;
        private Configuration AppConfiguration;

        private ImageViewer2()
        {
            InitializeComponent();
        }

        public ImageViewer2(Worker worker, Configuration appConfiguration)
        {
            // The fields are assigned before InitializeComponent, and both happen before
            // RenderImage, which needs AppConfiguration.
            Worker = worker;
            AppConfiguration = appConfiguration;
            InitializeComponent();
            Title = AppResource.TextCustomNav;
            RenderImage();
        }

        private void RenderImage()
        {
            var Image = LoadImage();

            if (Image != null)
            {
                // A fresh stream is built from the byte array whenever the image source asks for
                // one.
                ImageViewer.Source = ImageSource.FromStream(() => new MemoryStream(Image));
            }
        }

        private byte[] LoadImage()
        {
            var Image = Helper.LoadImage(Helper.CachedCustomImagePath);
            var LastUpdate = Helper.LoadFile(Helper.CachedCustomImageLastModified);

            // The cache is only usable when both the image and its date file load.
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
                        // The stored date equals today's, so the image was fetched today and is
                        // kept.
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
            // With no await inside, the returned task is already complete, so reading Result does
            // not wait on pending work.
            byte[] Image = LoadImageFromServer().Result;
            var Today = Helper.GetTodayDate();

            if (Image != null)
            {
                Helper.SaveFile(Helper.CachedCustomImagePath, Image);
                // Saving today's date with the image lets the next load on the same day skip the
                // download.
                Helper.SaveFile(Helper.CachedCustomImageLastModified, Today);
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

            // Null means the configuration lists no tab for the requested page.
            return null;
        }

        private async Task<byte[]> LoadImageFromServer()
        {
            if (Helper.IsInternetAvailable())
            {
                Tab ImageTab = GetTabByPageName("ImageViewer2");
                return Helper.GetImageFromServer(AppConfiguration.ImageUrl + "/" + ImageTab.Image);
            }
            else
            {
                // Reached offline only when no cached copy exists, because LoadImage otherwise
                // returns the cache.
                // Not awaited: the constructor waits for this task on the main thread, which the
                // alert needs.
                _ = DisplayAlert(AppResource.TextTitleNoInternet, AppResource.TextContentNoInternet, "OK");
            }

            return null;
        }
    }
}
