/*
 * Offers a trial user the choice of buying the app in the marketplace or continuing. Navigation
 * supplies 'pid' and 'title' query values, which Configure uses for the product id and button
 * text; the upgrade button opens the marketplace detail page for that id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace SelveFen.Utilities
{
    public partial class UpgradePage : PhoneApplicationPage
    {
        string pid;
        /// <summary>
        /// Static, so it outlives page instances: after the first display, any later navigation
        /// here goes straight back, showing the page at most once per run.
        /// </summary>
        static bool hasShown = false;
        public static bool HasShown
        {
            get
            {
                return hasShown;
            }
        }

        public void Configure(string productId, string title)
        {
            pid = productId;
            ApplicationTitle.Text = title;
            string type = TrialCheck.GetTrialType().ToString();

            // A Full result is labelled Free, so the button reads "Continue with Free" rather than
            // Full.
            if (TrialCheck.GetTrialType() == TrialType.Full)
                type = TrialType.Free.ToString();

            buttonContinue.Content = "Continue with " + type;
        }

        public UpgradePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            pid = NavigationContext.QueryString["pid"];
            this.Title = NavigationContext.QueryString["title"];

            Configure(pid, this.Title);

            if (hasShown)
            {
                NavigationService.GoBack();
            }
            hasShown = true;
        }

        private void buttonUpgradeNow_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceDetailTask task = new MarketplaceDetailTask();
            task.ContentIdentifier = pid;
            task.Show();
        }

        private void buttonContinue_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
