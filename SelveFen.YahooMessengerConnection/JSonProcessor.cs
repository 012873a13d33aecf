/*
 * Parses JSON replies from a messenger server with Newtonsoft.Json into one shared dictionary of
 * Contact objects keyed by contact id, and reports each change through the inherited
 * OnPropertyChanged as a caret-separated string naming what changed. ProcessGetBuddies and
 * ProcessLogoffUser fill the dictionary from a "contacts" array. ProcessPollResponse is the path
 * for later updates: it walks each entry of "responses" and hands messages to ProcessMessage and
 * AddMessage, buddyInfo to ProcessBuddyInfo, and handles the remaining kinds inline, each of which
 * stores its "sequence" in iLastSequenceRead. Those update handlers only change contacts already
 * in the dictionary, so the buddy list must be loaded first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;


namespace SelveFen.YahooMessengerConnection
{
    public class JSonProcessor : Utilities.Notifier
    {
        /// <summary>
        /// Stays null until the first read of Instance, which creates it.
        /// </summary>
        private static JSonProcessor instance = null;
        /// <summary>
        /// -1 means no sequence has been read yet, and Reset restores it. Each handler overwrites
        /// it, so it holds the sequence of the last entry processed, not the largest one.
        /// </summary>
        private int iLastSequenceRead = -1;
        private Dictionary<String, Contact> contactDictionary = new Dictionary<string, Contact>();

        private int presenceState;
        private int pendingMessages;
        private int syncStatus;

        public static JSonProcessor Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new JSonProcessor();
                }
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private JSonProcessor()
        {
        }

        /// <summary>
        /// Only the counters and the sequence are cleared; contactDictionary and the chat history
        /// it holds are kept.
        /// </summary>
        public void Reset()
        {
            Utilities.LogFile.Instance.Add("JSon Reset");
            presenceState = 0;
            pendingMessages = 0;
            syncStatus = 0;
            iLastSequenceRead = -1;
        }

        public int ILastSequenceRead
        {
            get { return iLastSequenceRead; }
            set { iLastSequenceRead = value; }
        }

        public Dictionary<String, Contact> ContactDictionary
        {
            get { return contactDictionary; }
            // Only replacing the whole dictionary raises "ContactDictionary"; entries added
            // through the getter raise nothing here.
            set
            {
                contactDictionary = value;
                OnPropertyChanged("ContactDictionary");
            }
        }

        /// <summary>
        /// Adds contacts not yet known, but unlike ProcessGetBuddies it leaves existing entries
        /// unchanged.
        /// </summary>
        public void ProcessLogoffUser(String reply)
        {
            JObject json = JObject.Parse(reply);
            JArray contacts = (JArray)json["contacts"];

            Utilities.LogFile.Instance.Add("ProcessLogoffUser:" + contacts.Count.ToString());

            for (int i = 0; i < contacts.Count; i++)
            {
                JObject contact = (JObject)contacts[i];

                JObject contactNode = (JObject)contact["contact"];

                Contact c = new Contact();

                c.Id = (String)contactNode["id"];
                c.Uri = (String)contactNode["uri"];
                JObject presence = (JObject)contactNode["presence"];

                // The integer is cast straight to presenceValue, so a number with no named member
                // is stored as it is.
                c.Presence = (presenceValue)((int)presence["presenceState"]);

                // May not have custom presence message
                try
                {
                    // A missing key yields null without throwing; the catch covers a value that
                    // cannot be converted to a string, which leaves PresenceMessage unset.
                    c.PresenceMessage = (String)presence["presenceMessage"];
                }
                catch
                {
                }

                // Add new contacts to contactDictionary.


                if (!contactDictionary.ContainsKey(c.Id))
                {
                    // If the same id appears twice in one reply, the first entry wins.
                    ContactDictionary.Add(c.Id, c);
                }
            }

            Utilities.LogFile.Instance.Add("ProcessLogoffUser: Done");
            OnPropertyChanged("ProcessLogoffUser: Done");
        }


        /// <summary>
        /// Merges the reply into the dictionary: unknown ids are added and known ones are updated
        /// in place.
        /// </summary>
        public void ProcessGetBuddies(String reply)
        {
            JObject json = JObject.Parse(reply);
            JArray contacts = (JArray)json["contacts"];

            Utilities.LogFile.Instance.Add("ProcessGetBuddies:" + contacts.Count.ToString());

            for (int i = 0; i < contacts.Count; i++)
            {
                JObject contact = (JObject)contacts[i];

                JObject contactNode = (JObject)contact["contact"];

                Contact c = new Contact();

                c.Id = (String)contactNode["id"];
                c.Uri = (String)contactNode["uri"];
                JObject presence = (JObject)contactNode["presence"];

                c.Presence = (presenceValue)((int)presence["presenceState"]);

                // May not have custom presence message
                try
                {
                    c.PresenceMessage = (String)presence["presenceMessage"];
                }
                catch
                {
                }

                // Add new contacts to contactDictionary.


                if (!contactDictionary.ContainsKey(c.Id))
                {
                    ContactDictionary.Add(c.Id, c);
                }
                else
                {
                    // Replace existing entries with updated versions.
                    Contact c1 = contactDictionary[c.Id];

                    // Copying onto the existing object keeps the chat history that AddMessage
                    // stored on it. PresenceMessage is overwritten even when the new value is
                    // null.
                    c1.Uri = c.Uri;
                    c1.Presence = c.Presence;
                    c1.PresenceMessage = c.PresenceMessage;
                }
            }

            Utilities.LogFile.Instance.Add("Contacts Updated");
            OnPropertyChanged("Contacts Updated");
        }

        /// <summary>
        /// Takes the sequence from the buddyInfo object, then updates the presence of each "sender"
        /// in its "contact" array.
        /// </summary>
        public void ProcessBuddyInfo(JObject jBuddyInfo)
        {
            iLastSequenceRead = (int)jBuddyInfo["sequence"];
            JArray jContacts = (JArray)jBuddyInfo["contact"];
            Utilities.LogFile.Instance.Add("ProcessBuddyInfo:" + jContacts.Count.ToString());

            for (int i = 0; i < jContacts.Count; i++)
            {
                JObject c = (JObject)jContacts[i];

                String id = (String)c["sender"];

                try
                {
                    int presence = (int)c["presenceState"];
                    // An unknown sender makes the indexer throw, and the catch skips that entry
                    // without a notification.
                    contactDictionary[id].Presence = (presenceValue)presence;
                    OnPropertyChanged("ContactDictionaryPresence^" + id);
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Throws if userName is not a key; ProcessMessage checks this before calling.
        /// </summary>
        public void AddMessage(ChatMessage cm, String userName)
        {
            ContactDictionary[userName].AddChat(cm);

            // For user "bob" and text "hi" from ChatSource.OtherPerson, this raises
            // "ContactHistory^bob^OtherPerson^hi".
            OnPropertyChanged("ContactHistory^" + userName + "^" + cm.Source + "^" + cm.Message);
        }

        public void ProcessMessage(JObject jMessage, String msgPrefix)
        {
            
            // A message with no sequence leaves the previous value in place.
            try  // For junk, such as webcam invites
            {
                iLastSequenceRead = (int)jMessage["sequence"];
            }
            catch
            {
            }

            String sender = (String)jMessage["sender"];
            String msg = "";
            if (msgPrefix != null)
            {
                 // With prefix "offline" and text "hello", msg becomes "offline: hello".
                 msg = msg + msgPrefix + ": ";
            }
            msg  += (String)jMessage["msg"];
            String receiver = (String)jMessage["receiver"];   // Only needed to support group chats
            // The prefix is decoded together with the text.
            String msgText = YMsgClient.XmlDecode(msg);


            ChatMessage cm = new ChatMessage();
            cm.Message = msgText;
            // Local time of processing, not a time sent by the server.
            cm.Timestamp = DateTime.Now;
            cm.Source = ChatSource.OtherPerson;

            // A sender that is not a known contact, or junk with no sender, is skipped so that the
            // rest of the poll reply is still handled.
            if (sender != null && contactDictionary.ContainsKey(sender))
            {
                AddMessage(cm,sender);
            }
        }

        /// <summary>
        /// Each entry in "responses" is checked for every kind in turn, so an entry carrying
        /// several keys is handled once for each kind.
        /// </summary>
        public void ProcessPollResponse(String reply)
        {

            // Parse the message from the server to JObject.

            JObject result = JObject.Parse(reply);

            // "@pendingMsg":0,"@syncStatus":1

            pendingMessages = (int)result["@pendingMsg"];
            // A reply without these fields throws here, before any response is read.
            syncStatus = (int)result["@syncStatus"];

            JArray responses = (JArray)result["responses"];

            // Each response is a either an emailAlert, logOff,notifyStealthStatus, offlineMessage, buddyState, buddyStatus, message, buddyInfo

            for (int i = 0; i < responses.Count; i++)
            {
                JObject response = (JObject)responses[i];

                // Process email alert
                JObject emailAlert = (JObject)response["emailAlert"];
                if (emailAlert != null)
                {
                    iLastSequenceRead = (int)emailAlert["sequence"];
                    int numEmails = (int)emailAlert["numEmails"];
                    // Raises one notification for the count, e.g. 3 gives "SystemMessage^Email
                    // Alert: 3 available". A second one follows only when both sender name and
                    // subject are present.
                    if (numEmails > 0)
                    {
                        // Mail alert.
                        OnPropertyChanged("SystemMessage^Email Alert: " + numEmails.ToString() + " available");
                    }
                    String senderName = (String)emailAlert["senderName"];
                    String senderEmail = (String)emailAlert["senderEmailAddr"];
                    String subject = (String)emailAlert["emailSubject"];
                    if ((senderName != null) && (subject != null))
                    {
                        OnPropertyChanged("SystemMessage^Email:"+senderName+":" + subject);
                    }
                }

                // Process logoff
                JObject logOff = (JObject)response["logOff"];
                // A buddy not yet in the dictionary is skipped.
                if (logOff != null)
                {
                    iLastSequenceRead = (int)logOff["sequence"];
                    String buddy = (String)logOff["buddy"];
                    // The logoff status is stored as the buddy's presence value.
                    int status = (int)logOff["status"];
                    // buddy off line
                    if (contactDictionary.ContainsKey(buddy))
                    {
                        contactDictionary[buddy].Presence = (presenceValue)status;
                        OnPropertyChanged("ContactDictionaryLogOff^" + buddy);
                    }
                }

                // Handle offlinemessages.
                JObject offlineMessage = (JObject)response["offlineMessage"];
                if (offlineMessage != null)
                {
                    // The container's sequence is set first; each nested message that has its own
                    // sequence then overwrites it.
                    iLastSequenceRead = (int)offlineMessage["sequence"];
                    JArray jMessages = (JArray)offlineMessage["messages"];
                    for (int j = 0; j < jMessages.Count; j++)
                    {
                        // Offline messages are shown with an "offline: " prefix.
                        ProcessMessage((JObject)jMessages[j],"offline");
                    }
                }

                // Process messages
                JObject message = (JObject)response["message"];
                if (message != null)
                {
                    ProcessMessage(message, null);
                }

                // Process buddyInfo messages.
                JObject jBuddyInfo = (JObject)response["buddyInfo"];
                if (jBuddyInfo != null)
                {
                    ProcessBuddyInfo(jBuddyInfo);
                }


                // buddyState
                JObject buddyState = (JObject)response["buddyState"];
                if (buddyState != null)
                {
                    iLastSequenceRead = (int)buddyState["sequence"];
                    String sender = (String)buddyState["sender"];
                    // The presence and message updates sit in separate try blocks, so a missing
                    // presenceState or an unknown sender skips only that part.
                    try
                    {
                        int presence = (int)buddyState["presenceState"];
                        contactDictionary[sender].Presence = (presenceValue)presence;
                        OnPropertyChanged("ContactDictionaryPresence^" + sender);
                    }
                    catch
                    {
                    }
                    try
                    {
                        String customMessage = (String)buddyState["presenceMessage"];
                        // A missing presenceMessage stores null over any earlier message and still
                        // raises a notification.
                        contactDictionary[sender].PresenceMessage = customMessage;
                        OnPropertyChanged("ContactDictionaryPresenceMessage^" + sender);
                    }
                    catch
                    {
                    }
                }

                // buddyStatus 
                JObject buddyStatus = (JObject)response["buddyStatus"];
                if (buddyStatus != null)
                {
                    // Handled the same way as buddyState.
                    iLastSequenceRead = (int)buddyStatus["sequence"];
                    String sender = (String)buddyStatus["sender"];
                    try
                    {
                        int presence = (int)buddyStatus["presenceState"];
                        contactDictionary[sender].Presence = (presenceValue)presence;
                        OnPropertyChanged("ContactDictionaryPresence^" + sender);
                    }
                    catch
                    {
                    }
                    try
                    {
                        String customMessage = (String)buddyStatus["presenceMessage"];
                        contactDictionary[sender].PresenceMessage = customMessage;
                        OnPropertyChanged("ContactDictionaryPresenceMessage^" + sender);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
