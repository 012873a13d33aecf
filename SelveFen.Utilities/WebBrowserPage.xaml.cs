using System;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace SelveFen.Utilities
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        // Constructor
        public WebBrowserPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// "url", "pageTitle" and "applicationTitle" must all be in the query string or the indexer
        /// throws.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ApplicationTitle.Text = NavigationContext.QueryString["applicationTitle"];
            PageTitle.Text = NavigationContext.QueryString["pageTitle"];
            webBrowser1.Navigate(new Uri(NavigationContext.QueryString["url"], UriKind.Absolute));
        }
    }
}
