/*
 * Signs a user in to the messenger client, shows the contact list and opens one chat tab per
 * contact in the panorama. The constructor loads the stored settings into the controls, and SignIn
 * and the offline toggle write them back to config.xml. YMsgClient and JSonProcessor report
 * progress as PropertyChanged notices whose names are '^'-separated fields. Each notice is queued
 * onto the UI thread and dispatched on its first field. A "Contacts Updated" notice that arrives
 * while the timer is stopped hides the sign-in panel and starts two-second polling, and "Error" or
 * "Logged Off" stops polling and shows the panel again. A captcha reply opens CaptchaPage, and
 * OnNavigatedTo resumes the sign-in with the saved credentials when the user comes back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using SelveFen.Utilities;
using SelveFen.YahooMessengerConnection;

namespace SelveFen.IM.Direct.Phone
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// App id of the speech service that ContactChat reads incoming messages aloud with.
        /// </summary>
        public string Bing_api = "YOUR_BING_APP_ID";

        ApplicationPresenter ap = ApplicationPresenter.Current;
        Utility util = new Utility();
        DispatcherTimer pollTimer = new DispatcherTimer();
        /// <summary>
        /// Loaded can fire again each time the page is returned to, so this flag limits the
        /// automatic sign-in to the first load.
        /// </summary>
        bool firstLoad = true;

        /// <summary>
        /// Kept from the last sign-in, so that a sign-in after a captcha uses the same values.
        /// </summary>
        string userName;
        string password;
        bool signinAsInvisible;

        public MainPage()
        {
            InitializeComponent();
            panoramaControl.Title = ap.AppName;
            // Null settings become empty text, which SignIn then rejects as a missing user name or
            // password.
            textBoxUserName.Text = ap.ConfigSettings.UserName ?? "";
            passwordBox.Password = ap.ConfigSettings.Password ?? "";
            checkBoxSaveUsername.IsChecked = ap.ConfigSettings.SaveUsername;
            checkBoxSavePassword.IsChecked = ap.ConfigSettings.SavePassword;
            checkBoxShowOffline.IsChecked = ap.ConfigSettings.ShowOfflineContacts;

            pollTimer.Interval = TimeSpan.FromSeconds(2);
            pollTimer.Tick += new EventHandler(pollTimer_Tick);
            YMsgClient.Instance.PropertyChanged += new PropertyChangedEventHandler(Instance_PropertyChanged);
            JSonProcessor.Instance.PropertyChanged += new PropertyChangedEventHandler(Instance_PropertyChanged);
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Automatic sign-in needs both stored values, because SignIn reads the text boxes, and
            // the constructor filled them from these same settings.
            if (firstLoad && ap.ConfigSettings.ConnectOnStart && !String.IsNullOrEmpty(ap.ConfigSettings.UserName) && !String.IsNullOrEmpty(ap.ConfigSettings.Password))
            {
                SignIn();
            }
            firstLoad = false;
        }

        /// <summary>
        /// Back from CaptchaPage with an answer: the sign-in goes on without Reset, which would
        /// clear the captcha data.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (YMsgClient.Instance.LoginWithCaptcha)
            {
                YMsgClient.Instance.LoginWithCaptcha = false;
                // The flag is cleared before the call, so returning to this page later without a
                // new captcha does not sign in a second time.
                YMsgClient.Instance.LoginAndGetRequestToken(userName, password, 0, signinAsInvisible);
            }
        }

        private void buttonSignIn_Click(object sender, RoutedEventArgs e)
        {
            SignIn();
        }

        private void SignIn()
        {
            // Both fields are checked before anything is saved or sent, so a rejected attempt
            // leaves the stored settings unchanged.
            if (textBoxUserName.Text.Length == 0 || passwordBox.Password.Length == 0)
            {
                MessageBox.Show("Please enter your user name and password");
                return;
            }
            userName = textBoxUserName.Text;
            password = passwordBox.Password;
            signinAsInvisible = ap.ConfigSettings.SigninAsInvisible;

            // Each value is stored only while its box is ticked. An unticked box stores null, and
            // the constructor shows that as an empty field next time.
            ap.ConfigSettings.SaveUsername = (bool)checkBoxSaveUsername.IsChecked;
            ap.ConfigSettings.SavePassword = (bool)checkBoxSavePassword.IsChecked;
            ap.ConfigSettings.UserName = ap.ConfigSettings.SaveUsername ? userName : null;
            ap.ConfigSettings.Password = ap.ConfigSettings.SavePassword ? password : null;
            SaveSettings();

            YMsgClient.Instance.Reset(false);
            YMsgClient.Instance.LoginAndGetRequestToken(userName, password, 0, signinAsInvisible);
        }

        private void SaveSettings()
        {
            // The whole ConfigFile is serialised and overwrites config.xml on every save.
            util.WriteStringToIsolatedStorage(Utility.ObjectToString<ConfigFile>(ap.ConfigSettings), "config.xml");
        }

        private void buttonSignOff_Click(object sender, RoutedEventArgs e)
        {
            YMsgClient.Instance.LogOff();
        }

        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/ConfigPage.xaml", UriKind.Relative));
        }

        private void checkBoxShowOffline_Click(object sender, RoutedEventArgs e)
        {
            ap.ConfigSettings.ShowOfflineContacts = (bool)checkBoxShowOffline.IsChecked;
            SaveSettings();
            // The list is rebuilt at once so the toggle takes effect without waiting for the next
            // notice.
            RefreshContacts();
        }

        private void pollTimer_Tick(object sender, EventArgs e)
        {
            // Ticks that arrive while signed off do nothing, because only Error or Logged Off
            // notices stop the timer.
            if (YMsgClient.Instance.LoggedOn)
            {
                YMsgClient.Instance.Poll();
            }
        }

        /// <summary>
        /// The client's notices come from web-response threads; they are handled on the UI thread.
        /// </summary>
        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string notice = e.PropertyName;
            // The notice name is copied into a local, and BeginInvoke queues the handler without
            // blocking the calling web thread.
            Dispatcher.BeginInvoke(() => HandleNotice(notice));
        }

        private void HandleNotice(string notice)
        {
            // A notice reads "Kind^field^field…". For example, "ContactDictionaryLogOff^bob" gives
            // fields {"ContactDictionaryLogOff", "bob"}. Kinds not listed below fall through and
            // are ignored.
            string[] fields = notice.Split('^');
            switch (fields[0])
            {
                case "Error":
                    StopPolling();
                    MessageBox.Show(fields[1]);
                    break;
                case "SystemMessage":
                case "Warning":
                    FakeToast.AddToast(fields[0], fields[1]);
                    break;
                case "Contacts Updated":
                    RefreshContacts();
                    // The running timer doubles as the signed-in marker. Only the first contact
                    // update after sign-in hides the panel, starts polling and requests every
                    // contact's image; later updates just refresh the list.
                    if (!pollTimer.IsEnabled)
                    {
                        signInPanel.Visibility = Visibility.Collapsed;
                        pollTimer.Start();
                        // The keys are copied first, so the loop does not enumerate the dictionary
                        // itself while the image requests go out.
                        foreach (string id in JSonProcessor.Instance.ContactDictionary.Keys.ToList())
                        {
                            YMsgClient.Instance.GetImage(id);
                        }
                    }
                    break;
                case "ContactDictionaryPresence":
                case "ContactDictionaryPresenceMessage":
                case "ProcessLogoffUser: Done":
                    RefreshContacts();
                    break;
                case "ContactDictionaryLogOff":
                    RefreshContacts();
                    // Only a contact whose chat tab is open gets the sign-off line.
                    PanoramaItem tab = FindTab(fields[1]);
                    if (tab != null)
                    {
                        ((ContactChat)tab.Content).AddText(fields[1] + " signed off", ChatSource.Surpress);
                    }
                    break;
                // The kind must match a ChatSource name exactly, or Enum.Parse throws. For
                // "ContactHistory^bob^OtherPerson^hi^there", the offset is 14+3+11+3 = 31, which
                // leaves "hi^there".
                case "ContactHistory":
                    // The message is the rest of the notice, since it may hold '^' itself.
                    AddHistory(fields[1], (ChatSource)Enum.Parse(typeof(ChatSource), fields[2], false), notice.Substring(fields[0].Length + fields[1].Length + fields[2].Length + 3));
                    break;
                case "WebException":
                    // Everything after "WebException^" is passed on as the reply, so any '^'
                    // inside it is kept.
                    ShowCaptcha(notice.Substring(fields[0].Length + 1));
                    break;
                case "Logged Off":
                    StopPolling();
                    break;
            }
        }

        private void StopPolling()
        {
            pollTimer.Stop();
            signInPanel.Visibility = Visibility.Visible;
        }

        private void RefreshContacts()
        {
            bool showOffline = ap.ConfigSettings.ShowOfflineContacts;
            // A new list is bound each time. Offline contacts are left out unless the setting asks
            // for them.
            listBoxContacts.ItemsSource = JSonProcessor.Instance.ContactDictionary.Values.Where(c => showOffline || c.Presence != presenceValue.Offline).ToList();
        }

        private void AddHistory(string user, ChatSource source, string message)
        {
            ((ContactChat)OpenTab(user).Content).AddText(message, source);
            // Sound and vibration are only for messages from the other person, so the user's own
            // echoed lines stay silent.
            if (source == ChatSource.OtherPerson)
            {
                if (ap.ConfigSettings.PlayAudio)
                {
                    util.PlaySound("message.wav");
                }
                if (ap.ConfigSettings.Vibrate)
                {
                    VibrateController.Default.Start(TimeSpan.FromMilliseconds(300));
                }
            }
        }

        /// <summary>
        /// A sign-in that needs a captcha fails with CaptchaUrl= and CaptchaData= lines in the
        /// reply; any other failure has already been shown.
        /// </summary>
        private void ShowCaptcha(string reply)
        {
            string url = null;
            string data = null;
            // Splitting on both '\r' and '\n' leaves empty strings between CRLF pairs, and these
            // match neither prefix.
            foreach (string line in reply.Split('\r', '\n'))
            {
                if (line.StartsWith("CaptchaUrl="))
                    url = line.Substring("CaptchaUrl=".Length);
                if (line.StartsWith("CaptchaData="))
                    data = line.Substring("CaptchaData=".Length);
            }
            // The captcha page opens only when both lines were found; otherwise the failure ends
            // here with nothing shown.
            if (url != null && data != null)
            {
                YMsgClient.Instance.CaptchaUrl = url;
                YMsgClient.Instance.CaptchaData = data;
                NavigationService.Navigate(new Uri("/CaptchaPage.xaml", UriKind.Relative));
            }
        }

        private void listBoxContacts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Contact contact = listBoxContacts.SelectedItem as Contact;
            if (contact != null)
            {
                // Setting DefaultItem brings the contact's tab into view.
                panoramaControl.DefaultItem = OpenTab(contact.Id);
                // Clearing the selection lets a second tap on the same contact raise
                // SelectionChanged again. The re-entry this causes finds null and does nothing.
                listBoxContacts.SelectedItem = null;
            }
        }

        private PanoramaItem FindTab(string target)
        {
            foreach (object item in panoramaControl.Items)
            {
                PanoramaItem tab = item as PanoramaItem;
                // Tabs are matched on Target, the contact id, and items that are not chats are
                // skipped.
                if (tab != null && tab.Content is ContactChat && ((ContactChat)tab.Content).Target == target)
                    return tab;
            }
            return null;
        }

        /// <summary>
        /// The contact's chat tab, opened at the end of the panorama when there is none.
        /// </summary>
        private PanoramaItem OpenTab(string target)
        {
            PanoramaItem tab = FindTab(target);
            if (tab == null)
            {
                ContactChat chat = new ContactChat(this, JSonProcessor.Instance.ContactDictionary[target]);
                chat.Target = target;
                tab = new PanoramaItem();
                // A new tab is headed with the contact id and added after all existing items.
                tab.Header = target;
                tab.Content = chat;
                panoramaControl.Items.Add(tab);
            }
            return tab;
        }

        public void RemoveTab(string target)
        {
            PanoramaItem tab = FindTab(target);
            if (tab != null)
            {
                // The panorama is moved back to its first item before the tab is removed, so the
                // removed tab is not left as the default item.
                panoramaControl.DefaultItem = panoramaControl.Items[0];
                panoramaControl.Items.Remove(tab);
            }
        }
    }
}
