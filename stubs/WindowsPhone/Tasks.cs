// Stand-in for the Windows Phone SDK (Microsoft.Phone.Tasks, Microsoft.Phone.Marketplace,
// Microsoft.Phone.Shell, Microsoft.Phone.Controls): a task's Show() writes one line to standard
// output with what the phone would open; the licence always answers trial (unpaid).
using System;
using System.IO;
using System.Windows.Media;

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public enum MarketplaceContentType { Applications, Music }

    public class PhotoResult : EventArgs
    {
        public TaskResult TaskResult { get; set; }
        public Stream ChosenPhoto { get; set; }
        public string OriginalFileName { get; set; }
    }

    public class PhotoChooserTask
    {
        /// <summary>The picture file that the next Show() chooses; null means the user cancels.</summary>
        public static string ChosenFile { get; set; }

        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            Console.WriteLine("PhotoChooserTask: " + (ChosenFile ?? "cancelled"));
            PhotoResult result = new PhotoResult { TaskResult = TaskResult.Cancel };
            if (ChosenFile != null)
            {
                result.TaskResult = TaskResult.OK;
                result.ChosenPhoto = File.OpenRead(ChosenFile);
                result.OriginalFileName = ChosenFile;
            }
            // Completed fires inside Show, before Show returns. On the phone the chooser opens and
            // Completed comes later, after the user has chosen.
            if (Completed != null)
                Completed(this, result);
        }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public void Show() { Console.WriteLine("EmailComposeTask: to " + To + ", subject " + Subject); }
    }

    public class MarketplaceReviewTask
    {
        public void Show() { Console.WriteLine("MarketplaceReviewTask: review page of this app"); }
    }

    public class MarketplaceSearchTask
    {
        public string SearchTerms { get; set; }
        public MarketplaceContentType ContentType { get; set; }
        public void Show() { Console.WriteLine("MarketplaceSearchTask: " + ContentType + " " + SearchTerms); }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }
        public void Show() { Console.WriteLine("MarketplaceDetailTask: " + ContentType + " " + (ContentIdentifier ?? "this app")); }
    }

    public class WebBrowserTask
    {
        public string URL { get; set; }
        public void Show() { Console.WriteLine("WebBrowserTask: " + URL); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        /// <summary>No store here: the app is never paid for.</summary>
        public bool IsTrial() { return true; }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class PhoneApplicationService
    {
        static readonly PhoneApplicationService current = new PhoneApplicationService();
        public static PhoneApplicationService Current { get { return current; } }
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }
    }
}

namespace Microsoft.Phone.Controls
{
    public class Panorama : System.Windows.UIElement
    {
        public Brush Background { get; set; }
    }
}
