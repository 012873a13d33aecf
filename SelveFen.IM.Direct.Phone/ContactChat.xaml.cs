/*
 * Chat tab for one contact: it draws message bubbles, sends text, "<ding>" and chosen photos
 * through the shared YMsgClient, and shows the contact's picture. The picture loads in two
 * dispatcher steps. While the contact has no Bitmap, one is built from ImageString and stored on
 * the contact. A later "BitmapDone" from the client, or a new ImageString once a Bitmap exists,
 * puts it on imagePic and sends an update for the contact's Id. The owning MainPage supplies the
 * panorama used to decide on speech prefixes, the toast sink for incoming lines, and RemoveTab,
 * which the close button calls after both event subscriptions are dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using SelveFen.YahooMessengerConnection;
using SelveFen.Utilities;
using System.ComponentModel;
using Microsoft.Phone.Tasks;

namespace SelveFen.IM.Direct.Phone
{
    public partial class ContactChat : UserControl
    {
        /// <summary>
        /// One chooser per tab; its Completed handler is attached once, in the constructor.
        /// </summary>
        PhotoChooserTask pct = new PhotoChooserTask();

        Contact contact;
        string target = string.Empty;
        MainPage mp;
        /// <summary>
        /// Starts at construction time, so a message arriving within the first minute gets no time
        /// stamp above it.
        /// </summary>
        DateTime lastMessageTime = DateTime.Now;

        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old contact to the new one;
        /// the value must not be null, since the new handler is attached without a check.
        /// </summary>
        public Contact Contact
        {
            get { return contact; }
            set
            {
                if (contact != null)
                {
                    try
                    {
                        contact.PropertyChanged -= contact_PropertyChanged;
                    }
                    catch (Exception)
                    {
                    }
                }
                contact = value;
                contact.PropertyChanged += contact_PropertyChanged;
            }
        }

        private void TriggerGetBitmapFromImageString()
        {
            // Queued on the Dispatcher so the bitmap work and the imagePic update run on the UI
            // thread that owns them.
            Dispatcher.BeginInvoke(GetBitmapFromImageString);
        }

        private void TriggerSetBitmapAsSource()
        {
            Dispatcher.BeginInvoke(SetBitmapAsSource);
        }

        private void GetBitmapFromImageString()
        {
            try
            {
                // The bitmap is only stored on the contact here, not shown; showing it waits for
                // "BitmapDone" or an ImageString change. A missing or non-absolute ImageString
                // makes the Uri constructor throw, and the picture is cleared.
                contact.Bitmap = new BitmapImage(new Uri(Contact.ImageString, UriKind.Absolute));
            }
            catch (Exception)
            {
                imagePic.Source = null;
            }
        }

        private void SetBitmapAsSource()
        {
            try
            {
                imagePic.Stretch = Stretch.Fill;
                imagePic.Source = contact.Bitmap;
                // Runs after the picture is shown, sending the update for this contact's Id.
                YMsgClient.Instance.SendUpdateContactBitmap(contact.Id);
            }
            catch (Exception)
            {
            }
        }

        private void contact_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ImageString changes matter; a stored Bitmap means the new image can be shown
            // directly.
            if (e.PropertyName == "ImageString")
            {
                if (Contact.Bitmap == null)
                {
                    TriggerGetBitmapFromImageString();
                }
                else
                {
                    TriggerSetBitmapAsSource();
                }
            }
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This handler is on the shared client, so any "BitmapDone" makes each open tab show
            // its own contact's current Bitmap again.
            if (e.PropertyName == "BitmapDone")
            {
                TriggerSetBitmapAsSource();
            }
        }

        public DateTime LastMessageTime
        {
            get
            {
                return lastMessageTime;
            }
            set
            {
                lastMessageTime = value;
            }
        }

        public string Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }

        public ContactChat(MainPage main, Contact cont)
        {
            InitializeComponent();
            // This handler stays on the shared client instance until the tab is closed.
            YMsgClient.Instance.PropertyChanged += new PropertyChangedEventHandler(Instance_PropertyChanged);

            Contact = cont;
            pct.Completed += new EventHandler<PhotoResult>(pct_Completed);

            // A contact with no ImageString starts with no picture until its ImageString is set.
            if (Contact.ImageString != null)
            {
                if (Contact.Bitmap == null)
                {
                    TriggerGetBitmapFromImageString();
                }
                else
                {
                    TriggerSetBitmapAsSource();
                }
            }

            if (!TrialCheck.IsTrialOrFree())
            {
                // Only for a copy that is neither trial nor free, row 1 grows by 80 pixels, e.g. a
                // height of 400 becomes 480.
                LayoutRoot.RowDefinitions[1].Height = new GridLength(LayoutRoot.RowDefinitions[1].Height.Value + 80);
            }
            mp = main;
            chatHistory.SizeChanged += new SizeChangedEventHandler(chatHistory_SizeChanged);
        }

        private void chatHistory_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (chatHistory.Children.Count > 0)
            {
                // Asking for an offset past the content height leaves the view at the bottom, so
                // the newest bubble stays visible.
                scroller.ScrollToVerticalOffset(chatHistory.ActualHeight + 100);
            }
        }

        public void AddText(ChatMessage cm)
        {
            AddText(cm.Message, cm.Source);
        }

        /// <summary>
        /// Builds one bubble whose side and colours depend on the source: the other person left on
        /// the accent colour, me right, and suppressed lines centred in gray on black.
        /// </summary>
        public void AddText(string str, ChatSource cs)
        {
            var sp = new StackPanel();
            var tb = new TextBlock();
            tb.Text = str;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Width = 300;
            sp.Width = 300;

            var foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            SolidColorBrush accent = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;

            sp.Margin = new Thickness(2);

            if (cs == ChatSource.OtherPerson)
            {
                sp.Background = accent;
                sp.HorizontalAlignment = HorizontalAlignment.Left;
                // Dings are never spoken. When this tab is not the selected panorama item, the
                // sender's name comes first, e.g. target "bob" and text "hi" are spoken as
                // "bob\r\nhi".
                if ((str != "<ding>") && ApplicationPresenter.Current.ConfigSettings.TextToSpeech)
                {
                    string whoItsFrom = "";
                    var t = new Translation(mp.Bing_api);
                    var p = mp.panoramaControl.SelectedItem as PanoramaItem;
                    if (p.Content != this)
                    {
                        whoItsFrom = whoItsFrom + target + "\r\n";
                    }
                    whoItsFrom = whoItsFrom + str;
                    t.Speak(whoItsFrom, "en", "audio/wav");
                }
            }

            if (cs == ChatSource.Me)
            {
                sp.HorizontalAlignment = HorizontalAlignment.Right;
                tb.HorizontalAlignment = HorizontalAlignment.Right;
                tb.Foreground = accent;
                sp.Background = foreground;
            }
            if (cs == ChatSource.Surpress)
            {
                sp.HorizontalAlignment = HorizontalAlignment.Center;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.Foreground = new SolidColorBrush(Colors.Gray);
                sp.Background = new SolidColorBrush(Colors.Black);
            }

            // A time stamp goes in when at least a minute has passed since the previous message
            // from either side; a message 59 seconds after the last gets none.
            var timeSpan = DateTime.Now.Subtract(LastMessageTime);
            if (timeSpan.TotalMinutes >= 1)
            {
                var tp = new TextBlock();
                tp.Text = DateTime.Now.ToShortTimeString();
                chatHistory.Children.Add(tp);
            }

            // Messages from the other person and suppressed lines both raise a toast; only my own
            // messages do not.
            if (cs != ChatSource.Me)
            {
                mp.FakeToast.AddToast(target, str);
            }
            // Updated for every message, so a steady conversation shows no stamps between its
            // lines.
            LastMessageTime = DateTime.Now;

            sp.Children.Add(tb);
            chatHistory.Children.Add(sp);

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SendText();
        }

        private void Button_Ding(object sender, RoutedEventArgs e)
        {
            // A ding is sent as the literal text "<ding>", the same text AddText treats as a ding
            // when it arrives.
            YMsgClient.Instance.SendMessage(target, "<ding>");
            textBoxMessage.Text = "";
        }

        private void SendText()
        {
            if (textBoxMessage.Text.Length > 0)
            {
                YMsgClient.Instance.SendMessage(target, textBoxMessage.Text);
                textBoxMessage.Text = "";
            }
        }

        private void textBoxMessage_KeyDown(object sender, KeyEventArgs e)
        {
            // After sending, the key is marked handled.
            if (e.Key == Key.Enter ||  e.PlatformKeyCode == 10)
            {
                SendText();
                e.Handled = true;
            }
        }

        private void buttonClose_Click_1(object sender, RoutedEventArgs e)
        {
            // Both handlers are removed before the tab goes, so neither the shared client nor the
            // contact keeps calling into this control.
            YMsgClient.Instance.PropertyChanged -= Instance_PropertyChanged;
            contact.PropertyChanged -= contact_PropertyChanged;
            mp.RemoveTab(target);
        }

        private void SendFile()
        {
            pct.Show();
        }
        
        private void pct_Completed(object sender, PhotoResult e)
        {
            // A cancelled or failed photo choice sends nothing.
            if (e.TaskResult == TaskResult.OK)
            {
                YMsgClient.Instance.SendImage(target, e.ChosenPhoto, e.OriginalFileName);
            }
        }

    }
}
