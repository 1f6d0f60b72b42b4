/*
 * Keeps a resource dictionary's Source on the theme URI that matches App.Skin, choosing again
 * whenever DefaultTheme or LightTheme is set.
 */
using System;
using System.Windows;
namespace PlayerClient
{
    //Skin selector for theming
    public class ThemesResourceDictionary : ResourceDictionary
    {
        private Uri default_theme;
        private Uri light_theme;

        public Uri DefaultTheme
        {
            get
            {
                return default_theme;
            }
            set
            {
                default_theme = value;
                UpdateSource();
            }
        }
        public Uri LightTheme
        {
            get
            {
                return light_theme;
            }
            set
            {
                light_theme = value;
                UpdateSource();
            }
        }

        /// <summary>
        /// App.Skin is read only here, so it must be set before the XAML assigns the URIs. With
        /// Light, setting DefaultTheme first finds LightTheme null and keeps Source; setting
        /// LightTheme then loads it.
        /// </summary>
        private void UpdateSource()
        {
            Uri uri = App.Skin == Skin.Default ? DefaultTheme : LightTheme;

            if (uri != null && Source != uri)
            {
                Source = uri;
            }
        }
    }
}
