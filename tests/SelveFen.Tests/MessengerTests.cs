/*
 * Runs YMsgClient against an in-process MessengerServer and plays the buddies' side through that
 * server's own calls. Each test gets its own server, started in the constructor and disposed
 * afterwards. The constructor also points LocalHosts at the server's port and resets the shared
 * client and processor. The client answers asynchronously, so the tests collect every
 * PropertyChanged name from both singletons and wait for a notice by how it starts. Incoming
 * messages and presence are fetched by Poll, which PollFor repeats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using MessengerServer;
using SelveFen.YahooMessengerConnection;
using Xunit;

namespace SelveFen.Tests
{
    /// <summary>YMsgClient against the in-process messenger stand-in; the buddies are driven through the stand-in.</summary>
    public class MessengerTests : IDisposable
    {
        Server server = new Server(Path.Combine(AppContext.BaseDirectory, "accounts.txt"), 0);
        List<string> notices = new List<string>();
        YMsgClient client = YMsgClient.Instance;
        Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();

        public MessengerTests()
        {
            server.Start();
            LocalHosts.PointAt(server.Port);
            client.Reset(false);
            // The processor writes into this dictionary, so the tests read contacts straight from
            // it.
            JSonProcessor.Instance.ContactDictionary = contacts;
            client.PropertyChanged += Record;
            JSonProcessor.Instance.PropertyChanged += Record;
        }

        public void Dispose()
        {
            client.PropertyChanged -= Record;
            JSonProcessor.Instance.PropertyChanged -= Record;
            server.Dispose();
        }

        void Record(object sender, PropertyChangedEventArgs e)
        {
            // The lock stops handlers running on other threads from adding to the list while Seen
            // searches it.
            lock (notices)
                notices.Add(e.PropertyName);
        }

        string Seen(string start)
        {
            lock (notices)
                return notices.FirstOrDefault(n => n.StartsWith(start));
        }

        string WaitFor(string start)
        {
            // WaitUntil gives up after about 10 seconds and then fails the test.
            UtilitiesTests.WaitUntil(() => Seen(start) != null);
            return Seen(start);
        }

        /// <summary>Polls, one reply at a time, until the notice comes.</summary>
        void PollFor(string start)
        {
            // Makes up to 40 polls. Each one clears LastReply, polls, waits for the reply and
            // pauses 100 ms, so a notice that needs several replies still arrives.
            for (int i = 0; i < 40 && Seen(start) == null; i++)
            {
                client.LastReply = null;
                client.Poll();
                UtilitiesTests.WaitUntil(() => client.LastReply != null);
                Thread.Sleep(100);
            }
            Assert.NotNull(Seen(start));
        }

        void SignIn(string user, string password, bool invisible)
        {
            client.LoginAndGetRequestToken(user, password, 0, invisible);
            // Sign-in counts as done once the contact list notice has arrived.
            WaitFor("Contacts Updated");
            Assert.True(client.LoggedOn);
        }

        List<JsonNode> NoticesOf(Session session, string kind)
        {
            // Takes the session's notifications (the call passes 0 and 100) and keeps the entries
            // that hold the given kind, such as message or logOff.
            return ((JsonArray)server.Notifications(session, 0, 100)["responses"]).Select(n => n[kind]).Where(n => n != null).ToList();
        }

        [Fact]
        public void SignInGetsTheContactListWithPresence()
        {
            server.SignOn("bob", 2, "busy");
            SignIn("alice", "alicepw", false);
            Assert.Equal(presenceValue.Busy, contacts["bob"].Presence);
            Assert.Equal("busy", contacts["bob"].PresenceMessage);
            // carol never signed on, so she comes through as Offline.
            Assert.Equal(presenceValue.Offline, contacts["carol"].Presence);
            Assert.Contains(SelveFen.Utilities.LogFile.Instance.History, line => line.EndsWith("Login: Session Created"));
        }

        [Fact]
        public void SignInWithReservedUrlCharactersInThePassword()
        {
            // & and + are separators or a space in form and query text, so the sign-in only works
            // if the password reaches the server encoded.
            SignIn("dave", "pass&word+1", false);
            Assert.Equal(presenceValue.Offline, contacts["alice"].Presence);
        }

        [Fact]
        public void MessagesGoBothWaysAndWaitWhileSignedOff()
        {
            Session bob = server.SignOn("bob", 0, "");
            // The server is given XML-encoded text, which the client decodes. Because it is sent
            // before alice signs in, it arrives as an offline message with the prefix.
            server.Send(bob, "alice", YMsgClient.XmlEncode("sent while <away>"));
            SignIn("alice", "alicepw", false);
            PollFor("ContactHistory^bob^OtherPerson^offline: sent while <away>");

            client.SendMessage("bob", "1 < 2 & \"so\" 'on' \\\nnext line");
            // Your own messages show in the history as Me, and bob's session must receive the text
            // unchanged, including the quotes, backslash and newline.
            WaitFor("ContactHistory^bob^Me^1 < 2 & \"so\" 'on' \\\nnext line");
            UtilitiesTests.WaitUntil(() => NoticesOf(bob, "message").Count == 1);
            Assert.Equal("1 < 2 & \"so\" 'on' \\\nnext line", (string)NoticesOf(bob, "message")[0]["msg"]);

            server.Send(bob, "alice", YMsgClient.XmlEncode("a > b & c"));
            PollFor("ContactHistory^bob^OtherPerson^a > b & c");
            Assert.Equal(2, contacts["bob"].ChatHistory.Count(m => m.Source == ChatSource.OtherPerson));
        }

        [Fact]
        public void BuddyPresenceIsSeenAndInvisibleSignInIsNot()
        {
            Session bob = server.SignOn("bob", 0, "");
            SignIn("alice", "alicepw", true);
            Assert.Empty(NoticesOf(bob, "buddyInfo"));

            // State 6 comes through as OnThePhone.
            server.SetPresence(bob, 6, "calling");
            PollFor("ContactDictionaryPresenceMessage^bob");
            Assert.Equal(presenceValue.OnThePhone, contacts["bob"].Presence);
            Assert.Equal("calling", contacts["bob"].PresenceMessage);
        }

        [Fact]
        public void SetPresenceAndLogOffAreSeenByABuddy()
        {
            Session bob = server.SignOn("bob", 0, "");
            SignIn("alice", "alicepw", false);
            Assert.Single(NoticesOf(bob, "buddyInfo"));

            client.SetPresence(presenceValue.Busy, "in a \"meeting\" \\ back at 3");
            WaitFor("Presence: Busy: in a \"meeting\" \\ back at 3");
            JsonNode status = NoticesOf(bob, "buddyStatus").Single();
            Assert.Equal(2, (int)status["presenceState"]);
            Assert.Equal("in a \"meeting\" \\ back at 3", (string)status["presenceMessage"]);

            client.LogOff();
            // LoggedOn is false as soon as LogOff returns, before the Logged Off notice arrives.
            Assert.False(client.LoggedOn);
            WaitFor("Logged Off");
            JsonNode logOff = NoticesOf(bob, "logOff").Single();
            Assert.Equal("alice", (string)logOff["buddy"]);
            Assert.Equal(-1, (int)logOff["status"]);
        }

        [Fact]
        public void AWrongPasswordFailsWithTheServiceReply()
        {
            client.LoginAndGetRequestToken("alice", "wrong", 0, false);
            WaitFor("Error^Login Failed");
            // The WebException notice carries the server's reply body, which here holds its error
            // code.
            Assert.Contains("Error=1212", WaitFor("WebException^"));
            Assert.False(client.LoggedOn);
        }

        [Fact]
        public void ACaptchaIsAnsweredAndSignInGoesOn()
        {
            client.LoginAndGetRequestToken("carol", "carolpw", 0, false);
            string body = WaitFor("WebException^");
            // The reply lines are key=value pairs split at CRLF. The value is everything after the
            // first '=', so "a=b=c" gives the key a and the value b=c.
            Dictionary<string, string> fields = body.Substring("WebException^".Length).Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
                .ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));

            client.CaptchaUrl = fields["CaptchaUrl"];
            client.CaptchaData = fields["CaptchaData"];
            // The answer is whatever text the server returns at CaptchaUrl.
            client.CaptchaAnswer = new HttpClient().GetStringAsync(client.CaptchaUrl).Result;
            client.LoginWithCaptcha = true;
            SignIn("carol", "carolpw", false);
            Assert.Equal(2, contacts.Count);
        }

        [Fact]
        public void GetImageAndSendImage()
        {
            SignIn("alice", "alicepw", false);
            client.GetImage("bob");
            WaitFor("BitmapDone");
            // The image string is the server's address for bob's picture, built from its port.
            Assert.Equal("http://127.0.0.1:" + server.Port + "/displayImage/bob.jpg", contacts["bob"].ImageString);

            byte[] picture = { 0xFF, 0xD8, 7, 8, 9 };
            client.SendImage("bob", new MemoryStream(picture), "cat.jpg");
            WaitFor("ContactHistory^bob^Me^Sending: cat.jpg");
            // SendImage may finish before the server relays the bytes, so this waits for them.
            UtilitiesTests.WaitUntil(() => server.Relayed("bob") != null);
            Assert.Equal(picture, server.Relayed("bob"));
        }
    }
}
