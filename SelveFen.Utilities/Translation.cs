/*
 * Requests spoken audio and the list of speakable languages from a language web service, and plays
 * the audio it gets back. Speak sends an asynchronous request, and its completion handler records
 * the returned audio URL in SpeechUrls. The same handler then downloads the audio with a
 * WebClient, writes it to a numbered .wav file in isolated storage, plays it as an XNA SoundEffect
 * and deletes the file. GetLanguages replaces Languages when its reply arrives. Both replies are
 * routed through the handlers that the constructor attaches to the one shared client.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using SelveFen.Utilities.MsTranslatorRef;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Threading;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;


namespace SelveFen.Utilities
{
    /// <summary>
    /// OnPropertyChanged, which the property setters call, comes from Notifier.
    /// </summary>
    public class Translation : Notifier
    {
        /// <summary>
        /// One client serves every request, so its completion events are subscribed only once, in
        /// the constructor.
        /// </summary>
        LanguageServiceClient client = new LanguageServiceClient();

        ObservableCollection<SpeechObject> speechUrls = new ObservableCollection<SpeechObject>();
        public ObservableCollection<SpeechObject> SpeechUrls
        {
            get { return speechUrls; }
            set
            {
                speechUrls = value;
                
                OnPropertyChanged("SpeechUrls");
            }
        }
        private void AddSpeechUrl(string url)
        {
            speechUrls.Add(new SpeechObject(url));
        }

        ObservableCollection<string> languages = new ObservableCollection<string>();
        public ObservableCollection<string> Languages
        {
            get { return languages; }
            set
            {  
                languages = value;
                OnPropertyChanged("Languages");
            }
        }

        
        string bingAppId = null;
        /// <summary>
        /// appId is passed as the first argument of every service call.
        /// </summary>
        public Translation(string appId)
        {
            bingAppId = appId;
            client.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(client_SpeakCompleted);
            client.GetLanguagesForSpeakCompleted += new EventHandler<GetLanguagesForSpeakCompletedEventArgs>(client_GetLanguagesForSpeakCompleted);
            speechUrls.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(speechUrls_CollectionChanged);
        }

        void speechUrls_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        void client_GetLanguagesForSpeakCompleted(object sender, GetLanguagesForSpeakCompletedEventArgs e)
        {
            // On a failed call the list is left as it was.
            if (e.Error != null)
                return;
            // Assigning through the property raises a change notification, so bound views pick up
            // the new list.
            Languages = e.Result;
        }

        /// <summary>
        /// On success e.Result is the audio URL, which is both recorded and fetched for playback.
        /// </summary>
        void client_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // A failed call adds no entry and plays nothing.
            if (e.Error != null)
                return;
            speechUrls.Add(new SpeechObject(e.Result));

            // Each reply gets its own WebClient, so downloads that overlap finish independently.
            var wc = new WebClient();
            wc.OpenReadCompleted += WcOpenReadCompleted;
            wc.OpenReadAsync(new Uri(e.Result, UriKind.Absolute));
        }

        public void Speak(string text, string language, string format)
        {
            // The check runs before any request is sent, so a missing id fails at once rather than
            // in the callback.
            if (bingAppId == null)
            {
                throw new Exception("Translation: Bing App ID needs to be set");
            }
            client.SpeakAsync(bingAppId, text, language, format);
        }

        public void GetLanguages()
        {
            client.GetLanguagesForSpeakAsync(bingAppId);
        }

        /// <summary>
        /// Static, so file names stay distinct across all instances: test0.wav, test1.wav, and so
        /// on.
        /// </summary>
        static int iFileIndex = 0;
        /// <summary>
        /// Copies in 32 KB chunks until Read returns zero or less; neither stream is closed here.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0) return;
                output.Write(buffer, 0, read);
            }
        }

        private void WcOpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            MediaElement mediaElement1 = new MediaElement();
            mediaElement1.Source = null;               

            const string filename = "test";
            // With iFileIndex at 3 the name is "test3.wav" and the counter moves on to 4.
            string filename_local = filename + iFileIndex + ".wav";
            iFileIndex++;

            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // A leftover file with the same name is removed before CreateFile.
                    if (isoFile.FileExists(filename_local))
                        isoFile.DeleteFile(filename_local);
                    using (var isoStream = isoFile.CreateFile(filename_local))
                    {
                        CopyStream(e.Result, isoStream);
                        e.Result.Close();
                        isoStream.Close();
                    }
                    while (isoFile.FileExists(filename_local) == false)
                        Thread.Sleep(100);
                    // Pumps the XNA framework dispatcher before SoundEffect is used outside an XNA
                    // game loop.
                    FrameworkDispatcher.Update();

                    using (IsolatedStorageFileStream fileStream = isoFile.OpenFile(filename_local, FileMode.Open))
                    {
                        // The sound is loaded from the file stream, and the file is then deleted
                        // after Play is called.
                        SoundEffect sound = SoundEffect.FromStream(fileStream);
                        sound.Play();
                        fileStream.Close();
                        isoFile.DeleteFile(filename_local);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed, including reading e.Result after a
                    // failed download.
                    LogFile.Instance.Add("WcOpenReadCompleted:" + ex.Message);
                }
            }
        }
    }

    public enum TrialType
    {
        Trial,
        Free,
        Full
    }

    /// <summary>
    /// Pairs an audio URL with a playback flag; PlayDone starts false, and nothing in this class
    /// sets it.
    /// </summary>
    public class SpeechObject
    {
        public SpeechObject(string u)
        {
            Url = u;
            PlayDone = false;
        }
        string url;
        public string Url
        {
            get { return url; } 
            set { url = value; } 
        } 
        bool playDone;
        public bool PlayDone
        {
            get { return playDone; } 
            set { playDone = value; }
        } 
    }
}
