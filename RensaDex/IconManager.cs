/*
 * Maps each icon of the app to an image file name and picks the light or dark variant on every
 * read instead of caching it. Each getter goes through ShouldIconInverted, which reads the
 * configuration through IsIconInverted. Information and Map also apply the theme check of
 * IsDarkMode. A theme or configuration change shows on the next read of a property.
 */
using System;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using RensaDex.View;

namespace RensaDex
{
    public static class IconManager
    {
        /// <summary>
        /// Overwritten from Helper.ApplicationConfiguration on each inversion check, so it only
        /// mirrors the latest read and may be null.
        /// </summary>
        private static Model.Configuration AppConfiguration;
        private static Boolean IsDarkMode()
        {
            // Only the Dark theme counts: Light and Unspecified both select the dark-on-light
            // icons.
            if (Xamarin.Forms.Application.Current.RequestedTheme != Xamarin.Forms.OSAppTheme.Dark) return false;
            return true;
        }
        private static Boolean IsIconInverted()
        {
            // Read on every access, so icons follow a reloaded configuration. With no
            // configuration loaded, icons are not inverted.
            AppConfiguration = Helper.ApplicationConfiguration;
            if (AppConfiguration == null) return false;
            return AppConfiguration.InvertIconsColor;
        }
        private static Boolean ShouldIconInverted()
        {
            // White icons are used only on Android, and only when the configuration sets
            // InvertIconsColor.
            if (Xamarin.Forms.Device.RuntimePlatform != Xamarin.Forms.Device.Android || !IsIconInverted()) return false;
            return true;
        }

        public static String Bars
        {
            get
            {
                // On Android with InvertIconsColor set, this gives bars_white.png; on iOS it gives
                // bars_black.png whatever the configuration says.
                if (ShouldIconInverted())
                    return "bars_white.png";
                return "bars_black.png";
            }
        }

        public static String Done
        {
            get
            {
                if (ShouldIconInverted())
                    return "done_white.png";
                // The plain variant of Done carries no colour suffix, unlike Bars.
                return "done.png";
            }
        }

        public static String Information
        {
            get
            {
                // Information and Map also switch to their light variant in dark theme on any
                // platform. The other icons follow inversion only.
                if (IsDarkMode() || ShouldIconInverted())
                    return "information.png";
                // On Android with inversion off and a light theme, the black file is chosen.
                return "information_black.png";
            }
        }

        public static String Map
        {
            get
            {
                if (IsDarkMode() || ShouldIconInverted())
                    return "map_white_new.png";
                return "map.png";
            }
        }

        public static String NearMePin
        {
            get
            {
                if (ShouldIconInverted())
                    return "near_me_pin_24_white.png";
                return "near_me_pin_24.png";
            }
        }

        public static String Satellite
        {
            get
            {
                if (ShouldIconInverted())
                    return "satellite_white.png";
                return "satellite.png";
            }
        }

        public static String Street
        {
            get
            {
                if (ShouldIconInverted())
                    return "street_white.png";
                return "street.png";
            }
        }
    }   
}
