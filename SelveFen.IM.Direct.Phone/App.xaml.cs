using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SelveFen.Utilities;
using SelveFen.YahooMessengerConnection;
using System.Threading;
using Microsoft.Phone.Tasks;

namespace SelveFen.IM.Direct.Phone
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; } 

        private bool phoneApplicationInitialized = false;
 
        public App()
        {
            // Subscribed before InitializeComponent so that errors raised while the XAML loads
            // still reach the handler.
            UnhandledException += Application_UnhandledException;

            // The frame rate counter is shown only when a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }

            InitializeComponent();
            InitializePhoneApplication();
        }

        /// <summary>
        /// Signs off only when the user chose "log off on close". The three second wait gives the
        /// sign-off message time to leave before the process is suspended or ends. Errors are
        /// swallowed so closing is never blocked.
        /// </summary>
        private void LogOffNow()
        {
            try
            {
                if (ApplicationPresenter.Current.ConfigSettings.LogOffOnClose == true)
                {
                    if (YMsgClient.Instance.LoggedOn)
                    {
                        YMsgClient.Instance.LogOff();
                    }

                    Thread.Sleep(3000);
                }
            }
            catch
            { }
        }


        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        { }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {}

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // Deactivation runs the same sign-off as closing, so a connection is not left open
            // while the app is in the background.
            LogOffNow();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            LogOffNow();
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        private void InitializePhoneApplication()
        {
            // Guards against a second call, which would create another frame and attach the
            // handlers twice.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // RootVisual is set only after the first navigation, so the splash screen stays up
            // until the first page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;

            // Idle detection is disabled so the app keeps running under the lock screen and the
            // chat connection is not dropped.
            PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled; 
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
        #endregion
    }
}
