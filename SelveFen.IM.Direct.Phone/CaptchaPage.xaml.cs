/*
 * Shows the captcha image from the shared client's CaptchaUrl and, on submit, stores the typed
 * answer on that client and sets LoginWithCaptcha before returning to the previous page; cancel
 * clears the flag instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;
using SelveFen.YahooMessengerConnection;
using SelveFen.Utilities;

namespace SelveFen.IM.Direct.Phone
{
    public partial class CaptchaPage : PhoneApplicationPage
    {
        public CaptchaPage()
        {
            InitializeComponent();
            Title = ApplicationPresenter.Current.AppName;
            // CaptchaUrl must be an absolute URI string, or the Uri constructor throws while the
            // page is being built.
            imageCaptcha.Source = new BitmapImage(new Uri(YMsgClient.Instance.CaptchaUrl, UriKind.Absolute));
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            // An empty answer does nothing, so the page stays open until text is entered or Cancel
            // is pressed.
            if (textBoxCaptchaWord.Text != null && textBoxCaptchaWord.Text.Length > 0)
            {
                YMsgClient.Instance.LoginWithCaptcha = true;
                YMsgClient.Instance.CaptchaAnswer = textBoxCaptchaWord.Text;
                NavigationService.GoBack();
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            YMsgClient.Instance.LoginWithCaptcha = false;
            LogFile.Instance.Add("User cancelled on captcha");
            NavigationService.GoBack();
        }
    }
}
