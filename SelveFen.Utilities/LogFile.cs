using System;
using System.Collections.Generic;

namespace SelveFen.Utilities
{
    /// <summary>
    /// The app's debug log, kept in memory. Lines come from web-response threads as well as the UI
    /// thread, so every access takes the lock.
    /// </summary>
    public class LogFile
    {
        private static LogFile instance = new LogFile();
        private List<string> history = new List<string>();

        public static LogFile Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A copy of the lines so far, oldest first; binding it again shows the lines added since.
        /// </summary>
        public List<string> History
        {
            get
            {
                lock (history)
                {
                    return new List<string>(history);
                }
            }
        }

        public void Add(string line)
        {
            lock (history)
            {
                history.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line);
            }
        }
    }
}
