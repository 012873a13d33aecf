/*
 * Reports whether the app runs as free, trial or full, asking the phone's license once and caching
 * the answer. ForceFree overrides everything on every call. Setting ForceTrial clears the cache
 * and asks again at once, so a full license then reports as trial.
 */
namespace SelveFen.Utilities
{
    public static class TrialCheck
    {
        private static bool isTrial;
        private static bool forceFree = false;
        private static bool forceTrial = false;
        private static bool isTrialSet = false;

        public static bool ForceFree
        {
            set { forceFree = value; }
        }

        public static bool ForceTrial
        {
            set { forceTrial = value; isTrialSet = false; GetTrialType(); }
        }

        public static TrialType GetTrialType()
        {
            if (forceFree)
                return TrialType.Free;


            if (!isTrialSet)
            {
                var license = new Microsoft.Phone.Marketplace.LicenseInformation();
                isTrial = license.IsTrial();
                // ForceTrial is applied only when the cache is refilled, which is why its setter
                // clears isTrialSet.
                if (forceTrial)
                    isTrial = true;
                isTrialSet = true;
            }

            if (isTrial)
                return TrialType.Trial;
            return TrialType.Full;
        }

        public static bool IsTrialOrFree()
        {
            TrialType t = GetTrialType();
            
            if (t == TrialType.Free || t == TrialType.Trial)
                return true;

            return false;
        }
    }
}
