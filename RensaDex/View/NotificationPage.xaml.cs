using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Xamarin.Essentials;
using RensaDex.Resources;
using ch.pelvafen.lib.rtpiclient.Model;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Model;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationPage : ContentPage
    {
        ch.pelvafen.lib.rtpiclient.Worker Worker;
        RensaDex.Model.Configuration AppConfiguration;

        private SQLConnector SqlConnector;

        //configure route selection
        List<Model.Notification> Notifications;

        List<Route> Routes;

        //set first page render
        bool IsFirstOpen;

        //row setup
        int DefaultHeightListRow;
        OSFont FontSelected;

        private NotificationPage()
        {
            InitializeComponent();
        }

        public NotificationPage(Worker worker, Model.Configuration appConfiguration, bool IsAndroid)
        {
            InitializeComponent();          

            Worker = worker;

            //set app config
            AppConfiguration = appConfiguration;

            if(IsAndroid == false)
            {
                //configure cancel button text
                BackBtn.Text = AppResource.TextDone;
            }
        }

        /// <summary>
        /// The list is rebuilt from the database every time the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            //worker
            SqlConnector = Worker.Database;

            //title
            Title = AppResource.TextNotifications;

            //configure route selection

            Notifications = new List<Model.Notification>();

            // Blocks database writes from Toggled events raised while rows first bind to their
            // IsEnabled values. RenderList clears this flag at its end.
            IsFirstOpen = true;

            DefaultHeightListRow = RouteNotificationList.RowHeight;
            // Row height follows the user's font size, starting from the XAML default of 40.
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 1);

            //execute main function
            LoadNotifications();

            //print on page
            RenderList();
        }

        /// <summary>
        /// Metodo principale per l'esecuzione della pagina
        /// </summary>
        void LoadNotifications()
        {
            //reset list
            Notifications.Clear();

            List<Route> Routes = Worker.GetRoutes(AppConfiguration.BasinOrigin);

            //order by uid
            Routes.Sort((a, b) => a.Uid.CompareTo(b.Uid));

            // The local list shadows the field, so it is copied back here.
            this.Routes = Routes; //sync

            //notification current list
            var RoutesStatus = GetCurrentConfiguration(Routes); //last updated

            //configuration list
            FillAllNotificationList();
            FillAllRoutesList(Routes, RoutesStatus ?? new List<NotificationDatabase>());
        }

        void RenderList()
        {
            // Notifications[0] is always the master entry built from the Uid 0 row. While it is on,
            // only that row is shown and every route entry is switched off in memory.
            if (Notifications[0].IsEnabled == true)
            {
                //render only first      
                RouteNotificationList.RowHeight = FontSelected.RowHeight;
                RouteNotificationList.ItemsSource = new List<Model.Notification> { Notifications[0] };

                //disable others (no output)
                for (int i = 1; i < Notifications.Count; i++)
                {
                    // These entries are not rendered and no Toggled event fires for them, so this
                    // change is not written to the database.
                    Notifications[i].IsEnabled = false;
                }
            }
            else
            {
                //Render full list
                RouteNotificationList.RowHeight = FontSelected.RowHeight;
                RouteNotificationList.ItemsSource = Notifications;
            }

            IsFirstOpen = false;
        }

        List<NotificationDatabase> GetCurrentConfiguration(List<Route> Routes)
        {
            //check if already exists
            List<NotificationDatabase> NotificationList = SqlConnector.GetAllNotificationDatabase().Result;
            // The table holds one row per route plus the master row (Uid 0), so a count of
            // Routes.Count + 1 means it is already set up. Any other count rebuilds it from the
            // current routes. For example, 12 routes need 13 rows.
            if (NotificationList.Count == Routes.Count + 1)
            {
                return NotificationList;
            }
            else
            {
                if (!SqlConnector.InitializeNotificationAsync(Routes))
                {
                    // Returns null when initialization fails.
                    return null;
                }

                return SqlConnector.GetAllNotificationDatabase().Result;
            }
        }

        void FillAllNotificationList()
        {
            //reset list
            Notifications.Clear();

            //all notification setup
            NotificationDatabase AllNotification = SqlConnector.GetNotificationDatabaseByUid(0).Result;
            // Added first so that RenderList can find the master entry at index 0.
            Notifications.Add(new Model.Notification
            {
                Id = AllNotification.Uid,
                RouteName = AppResource.TextEnableAllNotifications,
                IsEnabled = AllNotification.Status
            });
        }

        void FillAllRoutesList(List<Route> Routes, List<NotificationDatabase> RoutesStatus)
        {
            foreach (var route in Routes)
            {
                // A route with no database row stays null and gets no entry.
                NotificationDatabase SelectedRoute = null;

                foreach(var dbRoute in RoutesStatus)
                {
                    if(dbRoute.Uid == route.Uid)
                    {

                        SelectedRoute = dbRoute; // element found
                        break; //exit for
                    }
                }

                if (SelectedRoute != null)
                {
                    if (!SelectedRoute.Uid.Equals(null))
                    {
                        Notifications.Add(new Model.Notification
                        {
                            Id = SelectedRoute.Uid,
                            RouteName = $"{AppResource.TextRoute} {route.ShortCode}",
                            IsEnabled = SelectedRoute.Status
                        });
                    }
                }
            }
        }

        private void NotificationSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Model.Notification SelectedItem = ((Switch)sender).BindingContext as Model.Notification;

            // The switch is bound one way, so a Toggled raised by a row binding it carries the
            // value the item already holds; only a flip by the user goes on.
            if(SelectedItem == null || SelectedItem.IsEnabled == e.Value)
            {
                return;
            }

            //update value when loaded
            SelectedItem.IsEnabled = e.Value;

            //save
            if(IsFirstOpen == false)
            {
                UpdateNotificationConfiguration(SelectedItem);
            }            

            //update list
            RenderList();
        }

        async void UpdateNotificationConfiguration(Model.Notification SelectedItem)
        {
            await SqlConnector.UpdateNotification(new NotificationDatabase
            {
                Uid = SelectedItem.Id,
                Status = SelectedItem.IsEnabled
            });
        }

        /// <summary>
        /// The page is shown modally, so closing it pops the modal stack.
        /// </summary>
        private void BackBtn_Clicked(object sender, EventArgs e)
        {
            //exit from notification page
            Navigation.PopModalAsync();
        }
    }
}
