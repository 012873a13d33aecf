/*
 * Shows a titled message with an optional sound. Callers set the static values through
 * SetParameters before navigating here, and OnNavigatedTo reads them; they stay in place for later
 * visits until set again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace SelveFen.Utilities
{
    public partial class MessagePage : PhoneApplicationPage
    {
        private static string sound = null;
        private static string title = null;
        private static string text = null;

        /// <summary>
        /// The title and text parameters hide the static fields of the same names, so values are
        /// assigned through the properties.
        /// </summary>
        public static void SetParameters(string snd, string title, string text)
        {
            Sound = snd;
            Title1 = title;
            Text = text;
        }

        public static string Sound
        {
            get { return sound; }
            set { sound = value; }
        }

        public static string Title1
        {
            get { return title; }
            set { title = value; }
        }

        public static string Text
        {
            get { return text; }
            set { text = value; }
        }


        // Constructor
        public MessagePage()
        {
            InitializeComponent();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            //Back to main
            this.NavigationService.GoBack();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // A null title falls back to "Message" and null text to an empty block; the sound
            // plays on every navigation to the page while it is set.
            if (title == null)
                PageTitle.Text = "Message";
            else
                PageTitle.Text = title;

            if (text == null)
                textBlock1.Text = "";
            else
                textBlock1.Text = text;

            if (sound != null)
            {
                Utility u = new Utility();
                u.PlaySound(sound);
            }
        }
    }
}
