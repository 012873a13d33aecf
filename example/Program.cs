// Example of the messenger library: signs in through YMsgClient, prints the contact list and what
// comes in, sends each typed line "<buddy>: <text>", and logs off on "quit" or at the end of input.
// Usage: MessengerExample <port of the messenger stand-in> <id> <password>
using System;
using System.ComponentModel;
using System.Threading;
using MessengerServer;

namespace SelveFen.YahooMessengerConnection.Example
{
    public static class Program
    {
        static YMsgClient client = YMsgClient.Instance;
        static JSonProcessor processor = JSonProcessor.Instance;
        static Timer poller;
        static ManualResetEvent loggedOff = new ManualResetEvent(false);

        public static void Main(string[] args)
        {
            LocalHosts.PointAt(int.Parse(args[0]));
            client.PropertyChanged += Notice;
            processor.PropertyChanged += Notice;
            client.Reset(false);
            client.LoginAndGetRequestToken(args[1], args[2], 0, false);

            string line;
            // ReadLine returns null at the end of input, which ends the loop just as "quit" does.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // Requiring colon > 0 rejects lines with no colon or a leading one. "bob: hi:
                // there" splits at the first colon, giving buddy "bob" and text "hi: there".
                int colon = line.IndexOf(':');
                if (colon > 0 && client.LoggedOn)
                    client.SendMessage(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                else
                    Console.WriteLine("Type <buddy>: <text>, or quit");
            }
            if (client.LoggedOn)
            {
                client.LogOff();
                // Waits at most five seconds for the "Logged Off" notice, then exits anyway.
                loggedOff.WaitOne(5000);
            }
        }

        static void Notice(object sender, PropertyChangedEventArgs e)
        {
            string[] f = e.PropertyName.Split('^');
            switch (f[0])
            {
                case "Contacts Updated":
                    foreach (Contact c in processor.ContactDictionary.Values)
                        Console.WriteLine(c.Id + " " + c.Presence + " " + c.PresenceMessage);
                    // The poller is created only once. It first fires after one second, then every
                    // second, and polls only while logged on.
                    if (poller == null)
                        poller = new Timer(_ => { if (client.LoggedOn) client.Poll(); }, null, 1000, 1000);
                    break;
                case "ContactHistory":
                    // Only messages from others are printed. The text is the rest of the notice
                    // after three fields, as in the phone app.
                    if (f[2] == ChatSource.OtherPerson.ToString())
                        Console.WriteLine(f[1] + ": " + e.PropertyName.Substring(f[0].Length + f[1].Length + f[2].Length + 3));
                    break;
                case "ContactDictionaryPresence":
                    Console.WriteLine(f[1] + " is " + processor.ContactDictionary[f[1]].Presence);
                    break;
                case "ContactDictionaryPresenceMessage":
                    Console.WriteLine(f[1] + " says " + processor.ContactDictionary[f[1]].PresenceMessage);
                    break;
                case "ContactDictionaryLogOff":
                    Console.WriteLine(f[1] + " signed off");
                    break;
                case "Error":
                case "WebException":
                    Console.WriteLine(e.PropertyName);
                    break;
                case "Logged Off":
                    loggedOff.Set();
                    break;
            }
        }
    }
}
