/*
 * Defines the data shared across the chat connection: who a message came from, numeric presence
 * codes, and a Contact that announces every property change through its Notifier base. Each
 * Contact holds its own list of ChatMessage entries, which are added through AddChat.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text;
using System.Collections.ObjectModel; using System.Windows.Media.Imaging; using System.Windows; using System.Text.RegularExpressions; using System.Windows.Threading; using System.Windows.Media;
using SelveFen.Utilities;

namespace SelveFen.YahooMessengerConnection
{
	public enum ChatSource { Me, OtherPerson, TimeStamp, Unknown, Surpress }

	public enum presenceValue
	{
		Offline = -1,
		Online = 0,
		BeRightBack = 1,
		Busy = 2,
		NotAtHome = 3,
		NotAtMyDesk = 4,
		NotInTheOffice = 5,
		OnThePhone = 6,
		OnVacation = 7,
		OutToLunch = 8,
		SteppedOut = 9,
		Away = 10,
		Custom = 99,
		Idle = 999
	}

    public class Contact : Notifier
    {
		private BitmapImage bitmap;
		private String imageString = null;
		private String id = null;
		private String uri = null;
		private String group = null;

		/// <summary>
		/// No initializer, so a new Contact starts at the enum's zero value, which is Online, not
		/// Offline (-1).
		/// </summary>
		private presenceValue presence;
		private String presenceMessage = null;

		private ObservableCollection<ChatMessage> chatHistory = null;

		public BitmapImage Bitmap { get { return bitmap; } set { bitmap = value; OnPropertyChanged("Bitmap");}}
		public String ImageString {get { return imageString; } set { imageString = value; OnPropertyChanged("ImageString"); } }

		public String Id { get { return this.id; } set { this.id = value; OnPropertyChanged("Id"); } }
		public String Uri { get { return this.uri;  } set { this.uri = value; OnPropertyChanged("Uri"); } }
		public String Group { get { return group; } set { group = value; OnPropertyChanged("Group"); } }
		public presenceValue Presence { get { return presence; } set { presence = value; OnPropertyChanged("Presence"); } }
		public String PresenceMessage { get { return presenceMessage; } set { presenceMessage = value; OnPropertyChanged("PresenceMessage"); } }

		/// <summary>
		/// Created lazily on first read. Setting it to null just makes the next read return a fresh
		/// empty collection, so readers never see null.
		/// </summary>
		public ObservableCollection<ChatMessage> ChatHistory { get { if (chatHistory == null) chatHistory = new ObservableCollection<ChatMessage>(); return chatHistory; } set { chatHistory = value; OnPropertyChanged("ChatHistory"); } }
		/// <summary>
		/// Goes through the getter so the list exists first. The extra notice makes bindings on the
		/// ChatHistory property re-read it, on top of the collection's own change event.
		/// </summary>
		public void AddChat(ChatMessage cm) { ChatHistory.Add(cm); OnPropertyChanged("ChatHistory"); }

		public Contact() { }
		public Contact(String st) { Id = st; }
    }

    /// <summary>
    /// Raises no change notifications, so edits to a message after it is added are not announced.
    /// </summary>
    public class ChatMessage
    {
        public String Message { get; set; }
        public ChatSource Source { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Carries a notice through TriggerError that is only logged, with no exception text.
    /// </summary>
    public class DummyException : Exception
    {
    }
}
