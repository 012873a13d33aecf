/*
 * Bundles phone-app helpers: picking a photo and showing or saving it, reading and writing text
 * and images in the app's isolated storage, UTF-8 and XML conversions, sound playback, and
 * launchers for the store, email and browser. The photo flow has two steps. A Start method records
 * in instance fields where the result should go and shows the shared chooser. The Completed
 * handler later reads those fields and either publishes the stream through PhotoFileStream, or
 * sets an Image or Panorama and saves the photo to a file. DisplayImage reads saved images back,
 * and InstallDate uses ReadFromFile and WriteStringToIsolatedStorage to keep its first-run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace SelveFen.Utilities
{
    /// <summary>
    /// Property changes go through the Notifier base, so UI bindings can watch NeedPhotoFileStream
    /// and PhotoFileStream.
    /// </summary>
    public class Utility : Notifier
    {

        /// <summary>
        /// One chooser per Utility; its Completed handler reads the _imageToSet, _panoramaToSet and
        /// _lastTargetFile fields set by the Start methods that were called last.
        /// </summary>
        PhotoChooserTask _photoChooser = new PhotoChooserTask();

        string _lastTargetFile;
        Image _imageToSet;
        Panorama _panoramaToSet;
        /// <summary>
        /// All file helpers share this per-application store, so every filename is relative to the
        /// app's own isolated storage.
        /// </summary>
        IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        Stream _lastStream = null;
        Stream _photoFileStream = null;

        /// <summary>
        /// Selects the chooser's mode: true hands the photo out as a stream, false shows and saves
        /// it.
        /// </summary>
        bool needPhotoFileStream = false;

        public bool NeedPhotoFileStream
        {
            get { return needPhotoFileStream; }
            set
            {
                needPhotoFileStream = value;
                // Only this setter raises the change event; the StartPhotoChooser overloads write
                // the field directly, so no event fires when they turn stream mode off.
                base.OnPropertyChanged("NeedPhotoFileStream");
            }
        }

        public Stream PhotoFileStream
        {
            get { return _photoFileStream;  }
            set
            {
                // Raising the event here tells listeners that a chosen photo's stream is ready to
                // read.
                _photoFileStream = value; OnPropertyChanged("PhotoFileStream");
            }
        }

        public Utility()
        {
            // Subscribed once per instance, so every Show of the reused chooser reports back to
            // this handler.
            _photoChooser.Completed += new EventHandler<PhotoResult>(_photoChooser_Completed);
        }

        public void HelpBox(string appName)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("http://www.sample-studio.example" + "\r\n");
            sb.Append(appName + "\r\n");
            sb.Append("" + "\r\n");
            sb.Append("" + "\r\n");
            sb.Append("Copyright 2010");
            MessageBox.Show(sb.ToString(), "info", MessageBoxButton.OK);
        }


        /// <summary>
        /// Example: "abc" gives "ab" and "a" gives "".
        /// </summary>
        public string RemoveLastLetter(string oldString)
        {
            string newString = oldString;
            // An empty string comes back unchanged; a null string throws.
            if (newString.Length > 0)
                newString = newString.Substring(0, newString.Length - 1);
            return newString;
        }

        //Don't forget to set "Build Action" = Content, "Copy to output directory" = Always 
        public void PlaySound(string fileName)
        {
            // Every exception is swallowed, so a missing or unreadable sound file fails silently.
            try
            {
                // XNA audio needs the framework dispatcher pumped before a SoundEffect plays
                // outside the XNA game loop.
                FrameworkDispatcher.Update();

                // The file name is relative to the app's install folder, so the sound must be
                // deployed as content.
                using (Stream stream = TitleContainer.OpenStream(fileName))
                {
                    // SoundEffect.FromStream expects WAV PCM data, so other formats end up in the
                    // catch.
                    SoundEffect s = SoundEffect.FromStream(stream);
                    s.Play();
                }
            }
            catch (Exception e)
            {

            }

        }
        

        public void StartPhotoChooserForFileStream()
        {
            // The target fields are cleared so the handler neither shows nor saves;
            // _lastTargetFile is left as it was, but the stream branch never reads it.
            _lastStream = null;
            _imageToSet = null;
            _panoramaToSet = null;
            NeedPhotoFileStream = true;
            _photoChooser.Show();
        }


        public void StartPhotoChooser(string targetFile, Image imgToSet)
        {
            _lastTargetFile = targetFile;
            _imageToSet = imgToSet;
            _panoramaToSet = null;
            // The field is cleared directly, so no PhotoFileStream change event fires here.
            _photoFileStream = null;
            needPhotoFileStream = false;
            _photoChooser.Show();
        }

        public void StartPhotoChooser(string targetFile, Panorama panoramaToSet)
        {
            _lastTargetFile = targetFile;
            _imageToSet = null;
            _panoramaToSet = panoramaToSet;
            _photoFileStream = null;
            needPhotoFileStream = false;
            _photoChooser.Show();
        }

        /// <summary>
        /// Each Start method sets only one of _imageToSet and _panoramaToSet, so at most one of the
        /// two display branches runs for a chosen photo.
        /// </summary>
        void _photoChooser_Completed(object sender, PhotoResult e)
        {
            // A cancelled chooser changes nothing.
            if (e.TaskResult == TaskResult.OK)
            {
                
                // Kept in a field so the display branches and the later save all read the same
                // stream.
                _lastStream = e.ChosenPhoto;

                // In stream mode the photo is only handed on; it is not shown and not saved.
                if (needPhotoFileStream)
                {
                    // Going through the property raises PhotoFileStream's change event.
                    PhotoFileStream = e.ChosenPhoto;
                }
                else
                {
                    if (_imageToSet != null)
                    {
                        BitmapImage bitmapImageL = new BitmapImage();
                        // SetSource reads the stream, which is why the save below has to rewind it
                        // first.
                        bitmapImageL.SetSource(_lastStream);
                        _imageToSet.Source = bitmapImageL;
                    }

                    if (_panoramaToSet != null)
                    {
                        BitmapImage bitmapImageL = new BitmapImage();
                        bitmapImageL.SetSource(_lastStream);

                        ImageBrush ib = new ImageBrush();
                        ib.ImageSource = bitmapImageL;

                        _panoramaToSet.Background = ib;
                    }

                    if (_lastTargetFile != null)
                    {
                        // Saved after the image and panorama are set from the same stream; the
                        // writer rewinds it first.
                        WriteStreamToIsolatedStorage(_lastStream, _lastTargetFile);
                    }
                }

                
            }
            else
            {
            }
        }

        /// <summary>
        /// Decodes the whole array as UTF-8; for example, the bytes C3 A9 give "é". A null array
        /// throws.
        /// </summary>
        public static string ByteArrayToStr(byte[] dBytes)
        {
            UTF8Encoding utf = new UTF8Encoding();
            return utf.GetString(dBytes, 0, dBytes.Length);
        }

        /// <summary>
        /// The inverse of ByteArrayToStr: "é" becomes the two bytes C3 A9.
        /// </summary>
        public static Byte[] StrToByteArray(string str)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(str);
        }

        public void WriteStringToIsolatedStorage(string str, string filename)
        {
            Byte[] b = StrToByteArray(str);

            // FileMode.Create replaces any existing file, so each write overwrites the whole
            // previous content.
            IsolatedStorageFileStream userStream = new IsolatedStorageFileStream(filename, FileMode.Create, isoStore);
            userStream.Write(b, 0, b.Length);
            userStream.Close();
        }

        public void WriteStreamToIsolatedStorage(Stream stream, string filename)
        {
            // The rewind is needed because BitmapImage.SetSource may already have read the stream
            // to its end.
            stream.Position = 0;
            BinaryReader b = new BinaryReader(stream);
            // The buffer is sized to the full stream length, so the stream has to be seekable, and
            // the whole photo is held in memory before it is written.
            Byte[] thedata = new byte[stream.Length];
            b.Read(thedata, 0, thedata.Length); //Now persist the byte[] into isolated storage

            // Same overwrite rule as WriteStringToIsolatedStorage.
            IsolatedStorageFileStream userStream = new IsolatedStorageFileStream(filename, FileMode.Create, isoStore);
            userStream.Write(thedata, 0, thedata.Length);
            userStream.Close();
        }

        /// <summary>
        /// Returns null if the file is missing or cannot be read, which callers use to mean "not
        /// there yet".
        /// </summary>
        public string ReadFromFile(string filename)
        {
            try
            {
                // Read in.
                IsolatedStorageFileStream isoStream = new IsolatedStorageFileStream(filename, FileMode.Open, isoStore);
                // The reader decodes as UTF-8 by default, which matches the bytes written by
                // WriteStringToIsolatedStorage. Closing the reader also closes the file stream.
                StreamReader reader = new StreamReader(isoStream);
                string s = reader.ReadToEnd();
                reader.Close();

                return s;
            }
            catch
            {
                return null;
            }
        }


        public void DisplayImage(string filename, Panorama target)
        {
            try
            {
                // FileMode.Open throws when the file does not exist, and the catch below turns
                // that into a no-op.
                using (IsolatedStorageFileStream imageDownloadStream = isoStore.OpenFile(filename, FileMode.Open))
                {
                    // A zero-length file leaves the target as it was, and any error is swallowed.
                    if ((imageDownloadStream != null) && (imageDownloadStream.Length > 0))
                    {
                        BitmapImage bitmapImageL = new BitmapImage();
                        bitmapImageL.SetSource(imageDownloadStream);

                        ImageBrush ib = new ImageBrush();
                        ib.ImageSource = bitmapImageL;

                        target.Background = ib;
                    }
                }
            }
            catch (Exception e)
            {

            }

        }

        public void DisplayImage(string filename, Image targetImageObject)
        {
            try
            {
                using (IsolatedStorageFileStream imageDownloadStream = isoStore.OpenFile(filename, FileMode.Open))
                {
                    // Same rules as the Panorama overload: an empty file or any error leaves the
                    // Image unchanged.
                    if ((imageDownloadStream != null) && (imageDownloadStream.Length > 0))
                    {
                        BitmapImage bitmapImageL = new BitmapImage();
                        bitmapImageL.SetSource(imageDownloadStream);
                        targetImageObject.Source = bitmapImageL;
                    }
                }
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Pattern example: "*.jpg" returns the names of the matching files in the store.
        /// </summary>
        public string[] GetFiles(string searchPattern)
        {
            return isoStore.GetFileNames(searchPattern);
        }

        /// <summary>
        /// Errors, including those for a file that is not there, are swallowed, so the call never
        /// throws.
        /// </summary>
        public void DeleteFile(string filename)
        {
            try
            {
                //Check for existence
                var s = isoStore.GetFileNames(filename);

                isoStore.DeleteFile(filename);
            }
            catch (Exception e)
            {

            }

        }

        //Returns image source from content dir
        public ImageSource FromContentToImageSource(string filename)
        {
            ImageSourceConverter isc = new ImageSourceConverter();
            // The path is given to the converter as a URI, so relative names resolve against app
            // content.
            return (ImageSource)isc.ConvertFromString(filename);

        }


        /// <summary>
        /// T picks the serializer's type, so it must match the runtime type of o.
        /// </summary>
        public static string ObjectToString<T>(object o)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringWriter textWriter = new StringWriter();
            serializer.Serialize(textWriter, o);
            return textWriter.ToString();
        }

        public static T DeserializeFromXml<T>(string xml)
        {
            T result;

            // The XML's root element must match what XmlSerializer expects for T; otherwise
            // Deserialize throws InvalidOperationException. This pairs with ObjectToString for a
            // round trip.
            XmlSerializer ser = new XmlSerializer(typeof(T));
            using (TextReader tr = new StringReader(xml))
            {
                result = (T)ser.Deserialize(tr);
            }
            return result;
        }

        /// <summary>
        /// Color.ToString gives hex "#AARRGGBB" text rather than names, so Colors.Red appears as
        /// "#FFFF0000". The list has 14 entries.
        /// </summary>
        public static List<string> GetColors()
        {
            List<string> l = new List<string>();

            l.Add(Colors.Black.ToString());
            l.Add(Colors.Blue.ToString());
            l.Add(Colors.Brown.ToString());
            l.Add(Colors.Cyan.ToString());
            l.Add(Colors.DarkGray.ToString());
            l.Add(Colors.Gray.ToString());
            l.Add(Colors.Green.ToString());
            l.Add(Colors.LightGray.ToString());
            l.Add(Colors.Magenta.ToString());
            l.Add(Colors.Orange.ToString());
            l.Add(Colors.Purple.ToString());
            l.Add(Colors.Red.ToString());
            l.Add(Colors.White.ToString());
            l.Add(Colors.Yellow.ToString());

            return l;
        }

        //Export ink presenter
        public bool ExportInkPresenter(InkPresenter p, string filename)
        {
            WriteableBitmap captureBitmap = new WriteableBitmap(350, 150);

            captureBitmap.Render(p, p.RenderTransform);

            Image image = new Image();
            image.Source = captureBitmap;
            return true;
        }


        /// <summary>
        /// The first read stores the current time, so later reads return that first-run time. The
        /// stored text is parsed with the current culture.
        /// </summary>
        public DateTime InstallDate
        {
            get
            {
                string s = ReadFromFile("installDate.txt");
                if (s == null)
                {
                    // The stored text and the returned value come from two separate reads of
                    // DateTime.Now.
                    WriteStringToIsolatedStorage(DateTime.Now.ToString(), "installDate.txt");
                    return DateTime.Now;
                }
                else
                    return DateTime.Parse(s);
            }
        }

        public static void Email(string appname, string appversion, string subject)
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();

            // The recipient is fixed; Show only opens the composer, and the user still has to send
            // the mail.
            emailComposeTask.To = "info@sample-studio.example";
            // Example: "Game", "1.0", "help" gives the subject "Game 1.0 help".
            emailComposeTask.Subject = appname + " " + appversion + " " + subject;
            emailComposeTask.Show();
        }

        public static bool HasNetworkConnection()
        {
            // This only reports whether some network interface is available, not whether a given
            // server can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        #region Store

        public static void WriteReview()
        {
            // With no identifier set, the review task opens the review page for the running app.
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();

            marketplaceReviewTask.Show();
        }

        public static void MoreSelveFen()
        {
            MarketplaceSearchTask marketplaceSearchTask = new MarketplaceSearchTask();

            // Searches only applications, using a fixed term.
            marketplaceSearchTask.SearchTerms = "Sample Studio";
            marketplaceSearchTask.ContentType = MarketplaceContentType.Applications;

            marketplaceSearchTask.Show();
        }

        public static void MarketPlaceDetail(string id)
        {
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            // With a null id no identifier is set on the task.
            if (id != null)
                marketplaceDetailTask.ContentIdentifier = id;

            // When no identifier is set, the detail task shows the current app's own store page.
            marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;

            marketplaceDetailTask.Show();
        }

        #endregion

        #region Social Networking

        public static void Facebook()
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();


            // Opens a fixed social-network page in the phone's browser.
            webBrowserTask.URL = "http://m.facebook.com/pages/Sample-Studio/000000000000000";

            webBrowserTask.Show();
        }

        public static string Version()
        {
            // GetCallingAssembly names the assembly whose code called Version, not necessarily
            // this library.
            string ver = System.Reflection.Assembly.GetCallingAssembly().FullName;
            return ver.Split('=')[1].Split(',')[0];
        }

        #endregion

    }
}
