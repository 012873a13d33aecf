/*
 * Checks that ApplicationPresenter takes its settings from config.xml in isolated storage and its
 * name suffix from the licence check. Each test sets Current to null, so the next read of Current
 * builds the presenter anew, as a fresh start would.
 */
using Microsoft.Phone.Shell;
using SelveFen.IM.Direct.Phone;
using SelveFen.Utilities;
using Xunit;

namespace SelveFen.Tests
{
    public class AppTests
    {
        [Fact]
        public void SettingsSavedAsConfigPageSavesThemAreReadAtTheNextStart()
        {
            Utility util = new Utility();
            // Without config.xml the first start has the defaults: no vibration and no user name.
            util.DeleteFile("config.xml");
            ApplicationPresenter.Current = null;
            Assert.False(ApplicationPresenter.Current.ConfigSettings.Vibrate);
            Assert.Null(ApplicationPresenter.Current.ConfigSettings.UserName);

            ConfigFile saved = new ConfigFile { UserName = "alice", Vibrate = true, TextToSpeech = true };
            util.WriteStringToIsolatedStorage(Utility.ObjectToString<ConfigFile>(saved), "config.xml");
            ApplicationPresenter.Current = null;
            ConfigFile read = ApplicationPresenter.Current.ConfigSettings;
            util.DeleteFile("config.xml");

            Assert.Equal("alice", read.UserName);
            Assert.True(read.Vibrate && read.TextToSpeech);
            // PlayAudio was never set in the saved settings, so it keeps its default of false.
            Assert.False(read.PlayAudio);
            Assert.Equal("1.11.0.0", ApplicationPresenter.Current.VersionString);
            Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
        }

        [Fact]
        public void AppNameCarriesTheTrialOrFreeSuffix()
        {
            ApplicationPresenter.Current = null;
            // The licence always answers trial, so without ForceFree the suffix is Trial.
            Assert.Equal("IM Buddy Trial", ApplicationPresenter.Current.AppName);
            TrialCheck.ForceFree = true;
            try
            {
                ApplicationPresenter.Current = null;
                Assert.Equal("IM Buddy Free", ApplicationPresenter.Current.AppName);
            }
            finally
            {
                // ForceFree is static, so it is reset here; otherwise later tests would see Free.
                TrialCheck.ForceFree = false;
            }
        }
    }
}
