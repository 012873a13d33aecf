// Stand-in for the translator web service client (its speech calls), which can't be had here:
// the text is spoken by Debian's espeak-ng into a WAV file, and the file's address is the result.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SelveFen.Utilities.MsTranslatorRef
{
    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        public SpeakCompletedEventArgs(string result, Exception error) : base(error, false, null)
        {
            Result = result;
        }

        /// <summary>The absolute address of the spoken audio.</summary>
        public string Result { get; private set; }
    }

    public class GetLanguagesForSpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        public GetLanguagesForSpeakCompletedEventArgs(ObservableCollection<string> result, Exception error) : base(error, false, null)
        {
            Result = result;
        }

        public ObservableCollection<string> Result { get; private set; }
    }

    public class LanguageServiceClient
    {
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        public event EventHandler<GetLanguagesForSpeakCompletedEventArgs> GetLanguagesForSpeakCompleted;

        /// <summary>
        /// appId is ignored in this stub, and any format but audio/wav fails. The translator
        /// service checks the appId and can also speak audio/mp3.
        /// </summary>
        public void SpeakAsync(string appId, string text, string language, string format)
        {
            Task.Run(() =>
            {
                string result = null;
                Exception error = null;
                try
                {
                    if (format != "audio/wav")
                        throw new NotSupportedException("Only audio/wav is spoken here, not " + format);
                    string file = Path.Combine(Path.GetTempPath(), "speak-" + Guid.NewGuid().ToString("N") + ".wav");
                    ESpeak("-v", language, "-w", file, text);
                    result = new Uri(file).AbsoluteUri;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (SpeakCompleted != null)
                    SpeakCompleted(this, new SpeakCompletedEventArgs(result, error));
            });
        }

        /// <summary>
        /// The languages come from the voices of the installed espeak-ng, not from the service's
        /// own list, and appId is ignored.
        /// </summary>
        public void GetLanguagesForSpeakAsync(string appId)
        {
            Task.Run(() =>
            {
                ObservableCollection<string> result = null;
                Exception error = null;
                try
                {
                    // Each line after the heading: "Pty Language Age/Gender VoiceName File (other 2)...",
                    // where each "(other N)" is a language that the voice also speaks.
                    result = new ObservableCollection<string>();
                    foreach (string line in ESpeak("--voices").Split('\n'))
                    {
                        string[] columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 1; i < columns.Length && columns[0] != "Pty"; i++)
                        {
                            string language = i == 1 ? columns[i] : columns[i].StartsWith("(") ? columns[i].Substring(1) : null;
                            if (language != null && !result.Contains(language))
                                result.Add(language);
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = null;
                    error = ex;
                }
                if (GetLanguagesForSpeakCompleted != null)
                    GetLanguagesForSpeakCompleted(this, new GetLanguagesForSpeakCompletedEventArgs(result, error));
            });
        }

        static string ESpeak(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("espeak-ng");
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("espeak-ng: " + (output + error.Result).Trim());
                return output;
            }
        }
    }
}
