using System;
using System.Windows;
using Microsoft.Phone.Controls;
using System.IO;
using System.IO.IsolatedStorage;
using SelveFen.Utilities;
using System.Net.NetworkInformation; 

namespace SelveFen.IM.Direct.Phone
{
    /// <summary>
    /// XML Configuration settings
    /// </summary>
    public class ConfigFile
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool SaveUsername { get; set; }
        public bool SavePassword { get; set; }
        public bool Vibrate { get; set; }
        /// <summary>
        /// Separate from the presenter's own LogOffOnClose field, which defaults to true; the
        /// constructor does not copy this value into it.
        /// </summary>
        public bool LogOffOnClose { get; set; }
        public bool ShowOfflineContacts { get; set; }
        public bool ConnectOnStart { get; set; }
        public bool PlayAudio { get; set; }
        public bool SigninAsInvisible { get; set; }
        public bool TextToSpeech { get; set; }
    }

    /// <summary>
    /// Main Presenter class
    /// </summary>
    public class ApplicationPresenter
    {
        /// <summary>
        /// Actual object instance of class
        /// </summary>
        private static ApplicationPresenter current = null; 

        /// <summary>
        /// Main Configuration object
        /// </summary>
        private ConfigFile cs;

        /// <summary>
        /// Flag denoting if the user should be logged off the IM service
        /// when the application is closed.
        /// </summary>
        public bool LogOffOnClose = true;

        /// <summary>
        /// Internal string of application name
        /// </summary>
        private string appName = string.Empty;

        /// <summary>
        /// Provide access to the object
        /// </summary>
        public static ApplicationPresenter Current
        {
            get
            {
                // Created on first access, which also reads the settings file and turns on running
                // under the lock screen.
                if (current == null)
                    current = new ApplicationPresenter();
                return current;
            }
            // Setting this to null makes the next read build a new instance, which reads the
            // settings file again.
            set
            {
                current = value;
            }
        }

        /// <summary>
        /// Main config object for user settings
        /// </summary>
        public ConfigFile ConfigSettings
        {
            get { return cs; }
            set { cs = value; }
        }

        /// <summary>
        /// Utility object
        /// </summary>
        private SelveFen.Utilities.Utility util;

        /// <summary>
        /// Property that returns the application name, customized
        /// per App store version of the app ie. Trial Version, free
        /// etc. Use this to have a single app and customize the name
        /// per app store version.
        /// </summary>
        public string AppName
        {
            get
            {
                // Empty means the name has not been built yet, so the trial check runs only on
                // first access and the result is kept for the life of this instance.
                if (appName == string.Empty)
                {
                    appName = "IM Buddy";
                    if (TrialCheck.IsTrialOrFree())
                    {
                        TrialType trt = TrialCheck.GetTrialType();
                        switch (trt)
                        {
                            case TrialType.Free:
                                appName = appName + " Free";
                                break;
                            // Every trial type other than Free gets the " Trial" suffix.
                            default:
                                appName = appName + " Trial";
                                break;
                        }
                    }
                }
                return appName;
            }

        }

        /// <summary>
        /// Interal string of currently running File Version
        /// </summary>
        private string versionString = "N/A";

        /// <summary>
        /// Property that returns the current version of the
        /// running application.
        /// </summary>
        public string VersionString
        {
            get
            {
                return versionString;
            }
        }
        
        /// <summary>
        /// Constructor for the presenter
        /// </summary>
        private ApplicationPresenter()
        {
            util = new SelveFen.Utilities.Utility();
            versionString = SelveFen.Utilities.Utility.Version(); 
            string configtext = util.ReadFromFile("config.xml");
            // When no text is read, all settings start at their defaults: flags false and strings
            // null.
            if (configtext == null)
            {
                ConfigSettings = new ConfigFile();
            }
            else
            {
                ConfigSettings = SelveFen.Utilities.Utility.DeserializeFromXml<ConfigFile>(configtext);
            }
            // Keeps the app running while the phone is locked.
            ApplicationIdleModeHelper.Current.RunsUnderLock = true; 

        }
    }
}
