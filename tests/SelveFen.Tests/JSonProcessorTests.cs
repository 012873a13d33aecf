/*
 * Feeds hand-built messenger JSON to the shared JSonProcessor and checks the contacts it keeps and
 * the notices it raises. Contacts live in ContactDictionary, keyed by id. Presence states arrive
 * as numbers and come out as presenceValue members, as the asserts trace: 0 Online, 1 BeRightBack,
 * 2 Busy, -1 Offline. Notices are PropertyChanged names whose fields are joined by '^'.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SelveFen.YahooMessengerConnection;
using Xunit;

namespace SelveFen.Tests
{
    public class JSonProcessorTests
    {
        JSonProcessor processor = JSonProcessor.Instance;

        /// <summary>
        /// xUnit makes a new test object for each test, but Instance is one shared object, so its
        /// state and its dictionary are replaced before each test.
        /// </summary>
        public JSonProcessorTests()
        {
            processor.Reset();
            processor.ContactDictionary = new Dictionary<string, Contact>();
        }

        static string Buddies(string contacts)
        {
            return "{\"contacts\":[" + contacts + "]}";
        }

        /// <summary>
        /// A null message leaves presenceMessage out of the JSON, and the first test expects that
        /// to clear the stored message.
        /// </summary>
        static string Buddy(string id, int state, string message)
        {
            return "{\"contact\":{\"id\":\"" + id + "\",\"uri\":\"/v1/contact/yahoo/" + id + "\",\"presence\":{\"presenceState\":" + state + (message == null ? "" : ",\"presenceMessage\":\"" + message + "\"") + "}}}";
        }

        [Fact]
        public void GetBuddiesAddsNewContactsAndUpdatesKnownOnesInPlace()
        {
            processor.ProcessGetBuddies(Buddies(Buddy("bob", 0, "hi")));
            Contact bob = processor.ContactDictionary["bob"];
            processor.ProcessGetBuddies(Buddies(Buddy("bob", 2, null) + "," + Buddy("carol", -1, "away")));

            // bob is updated in place, not replaced, and his message, left out of the second list,
            // became null.
            Assert.Same(bob, processor.ContactDictionary["bob"]);
            Assert.Equal(presenceValue.Busy, bob.Presence);
            Assert.Null(bob.PresenceMessage);
            Assert.Equal(presenceValue.Offline, processor.ContactDictionary["carol"].Presence);
        }

        [Fact]
        public void LogoffUserAddsOnlyNewContacts()
        {
            processor.ProcessGetBuddies(Buddies(Buddy("bob", 0, "hi")));
            // A log-off list only adds contacts not yet known: bob keeps Online and "hi" although
            // the list gives -1 and "gone".
            processor.ProcessLogoffUser(Buddies(Buddy("bob", -1, "gone") + "," + Buddy("carol", 1, "brb")));

            Assert.Equal(presenceValue.Online, processor.ContactDictionary["bob"].Presence);
            Assert.Equal("hi", processor.ContactDictionary["bob"].PresenceMessage);
            Assert.Equal(presenceValue.BeRightBack, processor.ContactDictionary["carol"].Presence);
        }

        [Fact]
        public void PollResponseUpdatesChatsPresenceAndTheSequence()
        {
            processor.ProcessGetBuddies(Buddies(Buddy("bob", 0, "") + "," + Buddy("carol", 0, "")));
            List<string> notices = new List<string>();
            PropertyChangedEventHandler record = (s, e) => notices.Add(e.PropertyName);
            processor.PropertyChanged += record;
            // Of the three plain messages only bob's is kept, because dave is no contact and the
            // second message has no sender. Entities such as &lt; are decoded, offline messages
            // gain an "offline: " prefix, a buddyStatus without presenceState keeps carol Online,
            // and the one emailAlert raises two SystemMessage notices.
            processor.ProcessPollResponse("{\"@pendingMsg\":0,\"@syncStatus\":1,\"responses\":[" +
                "{\"message\":{\"sequence\":0,\"sender\":\"dave\",\"receiver\":\"me\",\"msg\":\"not a buddy\"}}," +
                "{\"message\":{\"sequence\":0,\"msg\":\"no sender\"}}," +
                "{\"message\":{\"sequence\":0,\"sender\":\"bob\",\"receiver\":\"me\",\"msg\":\"a &lt; b &amp;&amp; c\"}}," +
                "{\"offlineMessage\":{\"sequence\":1,\"messages\":[{\"sender\":\"carol\",\"receiver\":\"me\",\"msg\":\"earlier\"}]}}," +
                "{\"buddyState\":{\"sequence\":2,\"sender\":\"bob\",\"presenceState\":2,\"presenceMessage\":\"busy\"}}," +
                "{\"buddyStatus\":{\"sequence\":3,\"sender\":\"carol\",\"presenceMessage\":\"phone\"}}," +
                "{\"logOff\":{\"sequence\":4,\"buddy\":\"bob\",\"status\":-1}}," +
                "{\"emailAlert\":{\"sequence\":5,\"numEmails\":2,\"senderName\":\"Ann\",\"emailSubject\":\"Hi\"}}]}");
            processor.PropertyChanged -= record;

            Contact bob = processor.ContactDictionary["bob"], carol = processor.ContactDictionary["carol"];
            Assert.Equal("a < b && c", bob.ChatHistory.Single().Message);
            Assert.Equal(ChatSource.OtherPerson, bob.ChatHistory.Single().Source);
            Assert.Equal("offline: earlier", carol.ChatHistory.Single().Message);
            Assert.Equal("busy", bob.PresenceMessage);
            Assert.Equal(presenceValue.Online, carol.Presence);
            Assert.Equal("phone", carol.PresenceMessage);
            Assert.Equal(presenceValue.Offline, bob.Presence);
            Assert.Contains("ContactDictionaryLogOff^bob", notices);
            Assert.Contains("SystemMessage^Email Alert: 2 available", notices);
            Assert.Contains("SystemMessage^Email:Ann:Hi", notices);
            // The last sequence read is the highest one in the reply: 5, from the emailAlert.
            Assert.Equal(5, processor.ILastSequenceRead);
        }
    }
}
