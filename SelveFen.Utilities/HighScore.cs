/*
 * Keeps a fixed-size table of top scores and persists it as XML in isolated storage. Current hands
 * out one lazily created shared instance, which starts with blank entries and does not read
 * storage until Load is called. AddScore merges a new entry into the sorted list, trims it to
 * MaxEntries and saves; Save serializes the whole object, writes it, then reloads Entries from
 * what was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveFen.Utilities
{
    public class HighScore
    {
        //Singleton instance
        static HighScore current = null;
        public static HighScore Current
        {
            get
            {
                if (current == null)
                    current = new HighScore();

                return current;
            }
        }

        int maxEntries = 10;
        public int MaxEntries
        {
            get { return maxEntries; }
            set { maxEntries = value; }
        }

        HighScoreEntry[] entries;
        public HighScoreEntry[] Entries
        {
            get { return entries; }
            set { entries = value; }
        }

        //Ctor
        public HighScore()
        {
            Init();
        }

        //Init award controller
        private void Init()
        {
            entries = new HighScoreEntry[maxEntries];
            for (int i = 0; i < maxEntries; i++)
            {
                entries[i] = new HighScoreEntry();
            }
        }

        //Reset us
        public void Reset()
        {
            // Blank entries carry score 0 and an empty name, so they sort below any positive
            // score.
            for (int i = 0; i < maxEntries; i++)
            {
                entries[i] = new HighScoreEntry();
            }
            this.Save();
        }

        //Add score
        public void AddScore(int score, string name)
        {
            List<HighScoreEntry> hs = GetHighScores();
            HighScoreEntry a = new HighScoreEntry();
            a.Score = score;
            a.Name = name;
            hs.Add(a);
            // Example with 10 entries: the list grows to 11, is sorted by Score and reversed to
            // descending, and only the first 10 are copied back, so a score below all current ones
            // drops off.
            hs.Sort();
            hs.Reverse();

            for (int i = 0; i < maxEntries; i++)
            {
                entries[i] = hs[i];
            }
            this.Save();
        }

        //Save settings
        public void Save()
        {
            string output = Utility.ObjectToString<HighScore>(this);
            Console.WriteLine(output);
            Utility u = new Utility();
            u.WriteStringToIsolatedStorage(output, "highScore.xml");
            // Reloading replaces Entries with the deserialized copy, so the array in memory
            // matches the stored file.
            this.Load();
        }

        //Load settings
        public void Load()
        {
            Utility u = new Utility();
            string data = u.ReadFromFile("highScore.xml");
            // When the read yields null, the current entries are kept.
            if (data != null)
                Entries = Utility.DeserializeFromXml<HighScore>(data).Entries;
        }

        //Get high scores
        public List<HighScoreEntry> GetHighScores()
        {
            List<HighScoreEntry> hs = new List<HighScoreEntry>();
            foreach (HighScoreEntry h in entries)
            {
                hs.Add(h);
            }
            hs.Sort();
            hs.Reverse();
            return hs;
        }

    }


    public class HighScoreEntry : IComparable<HighScoreEntry>
    {
        int score = 0;
        public int Score
        {
            get { return score; }
            set { score = value; }
        }

        string name = string.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Orders by Score alone, ascending; callers reverse after sorting to get highest first.
        /// </summary>
        public int CompareTo(HighScoreEntry other)
        {
            return this.Score.CompareTo(other.Score);
        }

    }
}
