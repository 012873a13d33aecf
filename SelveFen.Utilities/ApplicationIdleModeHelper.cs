using Microsoft.Phone.Shell;

namespace SelveFen.Utilities
{
    /// <summary>
    /// Lets the app keep running under the lock screen. The phone cannot turn idle detection back
    /// on once it is off, so setting false only records the value.
    /// </summary>
    public class ApplicationIdleModeHelper
    {
        private static ApplicationIdleModeHelper current = new ApplicationIdleModeHelper();
        private bool runsUnderLock;

        public static ApplicationIdleModeHelper Current
        {
            get { return current; }
        }

        public bool RunsUnderLock
        {
            get { return runsUnderLock; }
            set
            {
                runsUnderLock = value;
                if (value)
                {
                    PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
                }
            }
        }
    }
}
