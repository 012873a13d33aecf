/*
 * Tests the Utility helpers, the high-score table and the Translation speech calls against the
 * phone SDK classes and isolated storage. It also holds WaitUntil, which MessengerTests uses.
 * Tests delete the files they check before they start, so a leftover from an earlier run can't
 * make them pass. The assembly attribute turns off parallel runs because tests across the assembly
 * share static state: the client and processor singletons, ApplicationPresenter.Current,
 * PhotoChooserTask.ChosenFile and Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Audio;
using SelveFen.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelveFen.Tests
{
    public class UtilitiesTests
    {
        static void Delete(string file)
        {
            new Utility().DeleteFile(file);
        }

        internal static void WaitUntil(Func<bool> done)
        {
            // Checks at most 200 times, 50 ms apart, for about 10 seconds in all. done is called
            // once more for the assert, so a condition that turned true at the last moment still
            // passes.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void HighScoreKeepsTheTenHighestAndReloadsThem()
        {
            Delete("highScore.xml");
            HighScore table = new HighScore();
            // Scores 10 to 120 go in, and only the ten highest, 120 down to 30 in falling order,
            // survive. A second table gets them through Load.
            for (int score = 1; score <= 12; score++)
                table.AddScore(score * 10, "p" + score);

            HighScore loaded = new HighScore();
            loaded.Load();
            Assert.Equal(new[] { 120, 110, 100, 90, 80, 70, 60, 50, 40, 30 }, loaded.Entries.Select(e => e.Score));
            Assert.Equal("p12", loaded.Entries[0].Name);
        }

        [Fact]
        public void PhotoChooserSavesTheChosenPicture()
        {
            Delete("photo.jpg");
            string picture = Path.GetTempFileName();
            File.WriteAllBytes(picture, new byte[] { 1, 2, 3, 4, 5 });
            // The static ChosenFile makes the next Show choose this file. It is reset in finally
            // so that later tests see a cancel.
            PhotoChooserTask.ChosenFile = picture;
            try
            {
                Image image = new Image();
                new Utility().StartPhotoChooser("photo.jpg", image);
                Assert.NotNull(image.Source);

                // Stream mode hands the photo on; the panorama overload afterwards shows and saves it.
                Utility util = new Utility();
                List<string> notices = new List<string>();
                util.PropertyChanged += (s, e) => notices.Add(e.PropertyName);
                util.StartPhotoChooserForFileStream();
                Assert.NotNull(util.PhotoFileStream);
                Assert.Contains("PhotoFileStream", notices);
                // photo.jpg is deleted again so that the final check reads the file written by the
                // panorama overload, not the first one.
                Delete("photo.jpg");
                Panorama panorama = new Panorama();
                util.StartPhotoChooser("photo.jpg", panorama);
                Assert.NotNull(panorama.Background);
            }
            finally
            {
                PhotoChooserTask.ChosenFile = null;
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream saved = store.OpenFile("photo.jpg", FileMode.Open))
            {
                MemoryStream bytes = new MemoryStream();
                saved.CopyTo(bytes);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, bytes.ToArray());
            }
        }

        [Fact]
        public void PhoneTasksOpenWithTheValuesSet()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Each task's Show only writes to Console.Out, so the output is captured here, and
            // Console.Out is restored even if a call throws.
            Console.SetOut(output);
            try
            {
                Utility.Email("IM Buddy", "1.11.0.0", "Contact Us");
                Utility.MoreSelveFen();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("EmailComposeTask: to info@sample-studio.example, subject IM Buddy 1.11.0.0 Contact Us", output.ToString());
            Assert.Contains("MarketplaceSearchTask: Applications Sample Studio", output.ToString());
        }

        [Fact]
        public void SpeakFetchesAndPlaysTheSpokenAudio()
        {
            // PlayedCount is static and counts across tests, so only the rise by one is checked.
            int played = SoundEffect.PlayedCount;
            Translation translation = new Translation("app-id");
            translation.Speak("hello there", "en", "audio/wav");

            WaitUntil(() => SoundEffect.PlayedCount == played + 1);
            Assert.Single(translation.SpeechUrls);
            Assert.True(new Uri(translation.SpeechUrls[0].Url).IsAbsoluteUri);
            Assert.Empty(new Utility().GetFiles("test*.wav"));
            Assert.DoesNotContain(LogFile.Instance.History, line => line.Contains("WcOpenReadCompleted:"));
        }

        [Fact]
        public void SpeakNeedsAnAppId()
        {
            // Assert.Throws needs exactly Exception, not a subtype, so a more specific exception
            // type would fail this test.
            Assert.Throws<Exception>(() => new Translation(null).Speak("hi", "en", "audio/wav"));
        }

        [Fact]
        public void GetLanguagesListsTheSpokenLanguages()
        {
            Translation translation = new Translation("app-id");
            translation.GetLanguages();
            // GetLanguages returns before the list fills, so this waits for it.
            WaitUntil(() => translation.Languages.Count > 0);
            Assert.Contains("en", translation.Languages);
        }
    }
}
