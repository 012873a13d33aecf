/*
 * Settings page that copies the shared ApplicationPresenter's ConfigSettings into six checkboxes
 * when it is built. Each checkbox click copies all six boxes back and saves the whole settings
 * object as "config.xml" in isolated storage. Because the presenter is shared, other code reading
 * ConfigSettings, such as the log-off-on-close check or text-to-speech in chat tabs, sees a change
 * as soon as the box is clicked. The other buttons show an about box, open a help page or phone
 * tasks, and reload the debug log list from the LogFile singleton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using SelveFen.Utilities;

namespace SelveFen.IM.Direct.Phone
{
    public partial class ConfigPage: PhoneApplicationPage
    {
        /// <summary>
        /// Shared presenter instance, not a copy, so edits to ap.ConfigSettings apply app-wide at
        /// once.
        /// </summary>
        ApplicationPresenter ap = ApplicationPresenter.Current;
        Utility util = new Utility();

        public ConfigPage()
        {
            InitializeComponent();
            ApplicationTitle.Text = ap.AppName + " " + ap.VersionString;
            ConfigFileToSettingsScreen();
            // Only the DataContext is set here; the list's items come from RefreshLog assigning
            // History as ItemsSource.
            lbDebugLog.DataContext = LogFile.Instance;
        }

        private void History_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshLog();
        }

        public void ConfigFileToSettingsScreen()
        {
            checkBoxVibrate.IsChecked = ap.ConfigSettings.Vibrate;
            checkBoxLogoffOnClose.IsChecked = ap.ConfigSettings.LogOffOnClose;
            checkBoxConnectOnStart.IsChecked = ap.ConfigSettings.ConnectOnStart;
            checkBoxPlaySound.IsChecked = ap.ConfigSettings.PlayAudio;
            checkBoxSigninAsInvisible.IsChecked = ap.ConfigSettings.SigninAsInvisible;
            checkBoxTextToSpeech.IsChecked = ap.ConfigSettings.TextToSpeech;
        }

        /// <summary>
        /// Every checkbox is written back, not only the one clicked, so any click saves the full
        /// screen state. A box whose IsChecked is null makes its (bool) cast throw; the catch then
        /// skips the remaining assignments and the file write.
        /// </summary>
        public void SettingsScreenToConfigFile()
        {
            try
            {
                ap.ConfigSettings.TextToSpeech = (bool)(checkBoxTextToSpeech.IsChecked);
                ap.ConfigSettings.LogOffOnClose = (bool)(checkBoxLogoffOnClose.IsChecked);
                ap.ConfigSettings.Vibrate = (bool)(checkBoxVibrate.IsChecked);
                ap.ConfigSettings.PlayAudio = (bool)(checkBoxPlaySound.IsChecked);
                ap.ConfigSettings.SigninAsInvisible = (bool)(checkBoxSigninAsInvisible.IsChecked);
                ap.ConfigSettings.ConnectOnStart = (bool)(checkBoxConnectOnStart.IsChecked);
                // The whole ConfigFile is serialized with Utility.ObjectToString and overwrites
                // "config.xml".
                util.WriteStringToIsolatedStorage(Utility.ObjectToString<ConfigFile>(ap.ConfigSettings), "config.xml");
            }
            catch
            { }
        }

        private void checkBoxPlaySound_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox click handlers all lead to the same full save.
            SettingsScreenToConfigFile();
        }

        private void buttonAbout_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(ap.AppName + " " + ap.VersionString + "\r\n" + "\r\n" + "support@messenger-app.example" , "About" , MessageBoxButton.OK);
        }

        private void checkBoxSigninAsInvisible_Click(object sender, RoutedEventArgs e)
        {
            SettingsScreenToConfigFile();
        }

        private void buttonWebHelp_Click(object sender, RoutedEventArgs e)
        {
             // Opens a browser page from the Utilities assembly, passing the page address, page
             // title and application title as query string parameters.
             Uri toNavigateTo = new Uri("/SelveFen.Utilities;component/WebBrowserPage.xaml?url=http://www.messenger-app.example/IM_Buddy/IM_Buddy_FAQ.htm&pageTitle=FAQ&applicationTitle=IM Buddy", UriKind.Relative);
             NavigationService.Navigate(toNavigateTo);
        }

        private void buttonReview_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceReviewTask mkt = new MarketplaceReviewTask();
            mkt.Show();
        }

        private void checkBoxConfiguration_Click(object sender, RoutedEventArgs e)
        {
            SettingsScreenToConfigFile();
        }

        private void buttonContactUs_Click(object sender, RoutedEventArgs e)
        {
            Utility.Email(ap.AppName, ap.VersionString,"Contact Us");            
        }

        private void buttonFacebook_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask wb = new WebBrowserTask();
            wb.URL = "http://www.facebook.com/pages/Messenger-App-Example/100000000000000";
            wb.Show();
        }

        private void buttonRefreshLog_Click(object sender, RoutedEventArgs e)
        {
            RefreshLog();
        }

        /// <summary>
        /// Assigning History again makes the list show entries logged since the last refresh; any
        /// exception is ignored, leaving the list unchanged.
        /// </summary>
        private void RefreshLog()
        {
            try
            {
                lbDebugLog.ItemsSource = LogFile.Instance.History;
            }
            catch
            {
            }
        }
    }


}
