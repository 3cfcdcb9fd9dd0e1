/*
 * Fills a contact page from a Configuration object: company details and contact lines share one
 * configured color, and an HTML block carries extra information in Italian or English. Buttons
 * dial the phone, open the website or the mail app, and close the modal page. The logo runs
 * through RenderImage, then LoadImage, which picks the cached copy or calls GetImageFromServer.
 * That method waits on LoadImageFromServer and, on success, writes the image and today's date
 * stamp to the cache.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using RensaDex.Model;
using RensaDex.Resources;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactPage : ContentPage
    {
        Configuration AppConfiguration;
        /// <summary>
        /// This constructor leaves AppConfiguration unset, but the handlers and image loading read
        /// it, so the page needs the public constructor.
        /// </summary>
        private ContactPage()
        {
            InitializeComponent();
        }

        public ContactPage(Configuration appConfiguration, bool IsAndroid)
        {
            InitializeComponent();
            AppConfiguration = appConfiguration;
            Title = AppResource.TextContacts;
            CompanyNameLbl.Text = AppConfiguration.CompanyName;
            StreetLbl.Text = AppConfiguration.Street;
            CityLbl.Text = AppConfiguration.City;
            TelephoneLbl.Text = "Tel.  "+AppConfiguration.TelephoneNumber;
            FaxLbl.Text = "Fax "+AppConfiguration.FaxNumber;
            InfoMailLbl.Text = AppConfiguration.InfoMail;
            WebsiteLbl.Text = AppConfiguration.Website.Replace("https://","");
            Color color = Color.FromHex(AppConfiguration.SelectedTabColor);
            CompanyNameLbl.TextColor = color;
            StreetLbl.TextColor = color;
            CityLbl.TextColor = color;
            TelephoneLbl.TextColor = color;
            FaxLbl.TextColor = color;
            InfoMailLbl.TextColor = color;
            WebsiteLbl.TextColor = color;
            OtherInformationsLbl.TextType = TextType.Html;

            // Only an Italian current culture selects the IT text; every other language falls back
            // to the EN text.
            if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower() == "it")
            {
                OtherInformationsLbl.Text = AppConfiguration.ClientOtherInformationIT;
            }
            else
            {
                OtherInformationsLbl.Text = AppConfiguration.ClientOtherInformationEN;
            }
            OtherInformationsLbl.TextColor = color;
            RenderImage();

            // The back button text changes to Done only when the caller reports a non-Android
            // platform.
            if(!IsAndroid)
            {
                BackBtn.Text = AppResource.TextDone;
            }
            
            
        }

        private void CallBtn_Clicked(object sender, EventArgs e)
        {
            var phoneDialer = CrossMessaging.Current.PhoneDialer;
            if (phoneDialer.CanMakePhoneCall)
            {
                // "(0)" is removed before dialing, so a stored "+39 (0)12 345" dials "+39 12 345".
                phoneDialer.MakePhoneCall(AppConfiguration.TelephoneNumber.Replace("(0)",""));
            }
        }

        private async void WebsiteBtn_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(AppConfiguration.Website);
        }

        private void BackBtn_Clicked(object sender, EventArgs e)
        {
             Navigation.PopModalAsync();
        }

        private void RenderImage()
        {          
            var Image = LoadImage();
            if (Image != null)
            {
                LogoImage.Source = ImageSource.FromStream(() => new MemoryStream(Image));
            }
        }

        private byte[] LoadImage()
        {
            var cachedImage = Helper.LoadImage(Helper.CachedLogoImagePath);
            var cachedImageDate = Helper.LoadFile(Helper.CachedLogoImageLastModified); 

            // If either the image or its date stamp is missing, the cache is ignored and the
            // server is asked.
            if (cachedImage == null || cachedImageDate == null)
            {
                return GetImageFromServer();
            }
            else  
            {
                // While offline, a cached logo is returned whatever its age.
                if (!Helper.IsInternetAvailable())
                {
                    return cachedImage;
                }
                else
                {
                    // The stamps are compared as strings, so any stored date other than today's
                    // triggers a refetch, and that fetch's result is returned as is, even null.
                    if (Helper.GetTodayDate() == cachedImageDate)
                    {  
                        return cachedImage;
                    }
                    else
                    {                   
                        return GetImageFromServer();                       
                    }
                }
            }
        }

        private byte[] GetImageFromServer()
        {
            // LoadImageFromServer contains no await, so its task has already finished when Result
            // is read.
            byte[] Image = LoadImageFromServer().Result;
            string today = Helper.GetTodayDate();
            if (Image != null)
            {
                // Only a non-null image updates the cache and stamp, so a failed fetch leaves the
                // previous files in place.
                Helper.SaveFile(Helper.CachedLogoImagePath, Image);
                Helper.SaveFile(Helper.CachedLogoImageLastModified, today);
            }

            return Image;

        }
        private async Task<byte[]> LoadImageFromServer() 
        {
            if (Helper.IsInternetAvailable())
                return Helper.GetImageFromServer(AppConfiguration.ImageUrl+"/"+AppConfiguration.ClientLogo);
            else
            {
                // The alert is discarded rather than awaited, so null returns at once while the
                // dialog shows.
                _ = DisplayAlert(AppResource.TextTitleNoInternet, AppResource.TextContentNoInternet, "OK");
                return null;
            }
                
        }

        private void InfoMailLbl_Clicked(object sender, EventArgs e)
        {
            // The mailto scheme makes the platform open its mail app addressed to InfoMail.
            Launcher.OpenAsync("mailto:"+AppConfiguration.InfoMail);
        }
    }
}
