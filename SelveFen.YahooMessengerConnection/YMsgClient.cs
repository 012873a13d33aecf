/*
 * Runs a messenger web-service client as a lazily created singleton. It logs in with a user name
 * and password, trades the returned token for OAuth credentials, opens a session, publishes
 * presence and then loads the buddy list, and each step is started from the previous step's
 * asynchronous callback. Every request carries the same PLAINTEXT-signed OAuth query, built from
 * shared token fields. Later calls such as Poll, SendMessage, GetImage and SendImage reuse the
 * session id and server learned in that chain. Replies are parsed here or handed to JSonProcessor.
 * Progress and failures go to LogFile and out through OnPropertyChanged as caret-separated
 * strings, and failed steps retry with a growing sleep until maxLoops or TooManyFailures ends
 * them.
 */
using System;
using System.Net;
using System.Text;
using System.Windows;
using SelveFen.Utilities;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelveFen.YahooMessengerConnection
{
	/// <summary>
	/// Status and error reports leave through OnPropertyChanged, inherited from Notifier. Each
	/// report is a string whose part before a caret gives its kind, such as Error, Warning or
	/// SystemMessage.
	/// </summary>
	public class YMsgClient : Notifier 
	{
		private const int BUFFER_SIZE = 8192;

		/// <summary>
		/// Host used only by CreateSession. The presence, message, poll, logoff and buddy-request
		/// calls name their own host in a local variable, and GetBuddies uses the server field.
		/// </summary>
		private string messengerServer = "developer.messenger.yahooapis.com";
		private string messengerContentType = "application/json;charset=utf-8";
		
		/// <summary>
		/// Shared generator for the OAuth nonces and the image relay token.
		/// </summary>
		private Random r = new Random();
        private string oAuth = "YOUR_CONSUMER_KEY";
        private string sharedSecret = "YOUR_CONSUMER_SECRET";
        private string appId = "YOUR_APP_ID";
        private string messengerUserAgent = "YahooMessenger/1.0 (SelveFen.im buddy; 1.11.0.0)";
        /// <summary>
        /// Presence text sent by PresenceString. ProcessLoginResponse, SetPresence(pv, msg) and
        /// LogOff overwrite it.
        /// </summary>
        private string pressenceMessage = "IM Buddy on WP7";
        private string oAuthVersion = "1.0";
        /// <summary>
        /// URL-encoded ampersand that joins the consumer secret and the token secret in the
        /// PLAINTEXT signature.
        /// </summary>
        private string ampersand = "%26";
        private string signatureMethod = "PLAINTEXT";

		/// <summary>
		/// Body of the last response read by either GetResponseString overload, including error
		/// bodies read through LogWebException.
		/// </summary>
		private string lastReply;

		/// <summary>
		/// OAuth values filled in by ParseAuthTokenResponse, with requestToken first set by
		/// ProcessLoginResponse. OAuthString reads the token and its secret, and GetAuthToken(true)
		/// sends the session handle.
		/// </summary>
		private string requestToken = String.Empty;
		private string requestTokenSecret = String.Empty;
		private string requestSessionHandle = String.Empty;
		private string requestExpiresIn = String.Empty;
		private string requestAuthorizationExpiresIn = String.Empty;

		/// <summary>
		/// Filled by ProcessCreateSessionResponse from the session reply.
		/// </summary>
		private string crumb = String.Empty;
		/// <summary>
		/// Filled from the presence reply. sessionId becomes the sid parameter of later calls, and
		/// server becomes the host GetBuddies contacts.
		/// </summary>
		private string sessionId = String.Empty;
		private string primaryLoginId = String.Empty;
		private string profileLoginId = String.Empty;

		private string server = String.Empty;
		private string notifyServer = String.Empty;

		/// <summary>
		/// GetAuthTokenResponseCallback sets this, and TriggerError clears it for any report not
		/// starting with Warning or SystemMessage. It decides whether TooManyFailures counts a
		/// failure and whether send failures are reported at all.
		/// </summary>
		private bool loggedOn;

		public string LastReply
		{
            get { return lastReply; }
            set { lastReply = value; }
		}

		public bool LoggedOn
		{
			get { return loggedOn; }
			set { loggedOn = value; }
		}

        /// <summary>
        /// getBuddiesCalled stops a later presence reply from loading the buddy list again.
        /// logOffRequested turns a presence reply into a Logged Off report.
        /// </summary>
        private bool getBuddiesCalled = false;
        private bool logOffRequested = false;
        private bool loginWithCaptcha = false;
        private int loggedIn;

        public bool LoginWithCaptcha
        {
            get { return loginWithCaptcha; }
            set { loginWithCaptcha = value; }
        }

        /// <summary>
        /// When CaptchaData is not empty, the next LoginAndGetRequestToken sends it together with
        /// CaptchaAnswer.
        /// </summary>
        private string captchaUrl = String.Empty;
        private string captchaAnswer = String.Empty;
        private string captchaData = String.Empty;

        /// <summary>
        /// Counts LoginAndGetRequestToken calls since the last Reset(false). TooManyFailures gives
        /// up once this count exceeds maxLoops.
        /// </summary>
        private int iRetry;

        public string CaptchaAnswer
        {
            get { return captchaAnswer; }
            set { captchaAnswer = value; }
        }

        public string CaptchaUrl
        {
            get { return captchaUrl; }
            set { captchaUrl = value; }
        }

        public string CaptchaData
        {
            get { return captchaData; }
            set { captchaData = value; }
        }

        /// <summary>
        /// Clears all token, session and server state and the JSonProcessor, so the next login
        /// starts from nothing. Passing true keeps iRetry, so the re-logins from
        /// CreateSessionResponseCallback still reach the TooManyFailures limit. LoggedOn,
        /// iFailures, the chosen presence and CaptchaAnswer are left as they are.
        /// </summary>
        public void Reset(bool isRetry)
        {
            LogFile.Instance.Add("Reset!!!!!!\r\n\r\n");
            if (!isRetry)
            {
                iRetry = 0;
            }
 			requestToken = String.Empty;
			requestTokenSecret = String.Empty;
			requestSessionHandle = String.Empty;
			requestExpiresIn = String.Empty;
			requestAuthorizationExpiresIn = String.Empty;

            crumb = String.Empty;
			loggedIn = 0;
			sessionId = String.Empty;
			primaryLoginId = String.Empty;
			profileLoginId = String.Empty;
            
            server = String.Empty;
			notifyServer = String.Empty;
            captchaUrl = string.Empty;
            captchaData = string.Empty;

            getBuddiesCalled = false;
			logOffRequested = false;
            loginWithCaptcha = false;

            JSonProcessor.Instance.Reset();
        }

        /// <summary>
        /// Single name=value OAuth pieces. OAuthString builds its query itself and reuses only
        /// oauth_timestamp.
        /// </summary>
        string oAuthConsumerKey { get { return "oauth_consumer_key=" + oAuth; } }

        string realm { get { return "yahooapis.com"; } }

        /// <summary>
        /// Nonce between 0 and 999999.
        /// </summary>
        string oauth_nonce { get { return "oauth_nonce=" + r.Next(1000000).ToString(); } }
        string oauth_signature_method { get { return "oauth_signature_method=" + signatureMethod; } }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated. For example, 100.9 seconds after
        /// midnight of 1970-01-01 gives oauth_timestamp=100.
        /// </summary>
        string oauth_timestamp { get { return "oauth_timestamp=" + ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(); } }
        string oauth_token { get { return "oauth_token="+requestToken; } }
        string oauth_version { get { return "oauth_version=" + oAuthVersion; } }
        /// <summary>
        /// PLAINTEXT signature made of the consumer secret, the encoded ampersand and the token
        /// secret. Secret cs with token secret ts gives cs%26ts.
        /// </summary>
        string oauth_signature { get { return "oauth_signature=" + sharedSecret + ampersand + requestTokenSecret; } }

        /// <summary>
        /// Full OAuth query appended to every messenger request. It starts with an ampersand, so it
        /// can follow either a ? or existing parameters, and its nonce here runs from 0 to 99999.
        /// It reads requestToken and requestTokenSecret at call time, so each URL carries whatever
        /// tokens the last parse stored.
        /// </summary>
        public string OAuthString { get { return "&oauth_consumer_key=" + oAuth + "&oauth_signature_method=" + signatureMethod + "&oauth_nonce=" + r.Next(100000) + "&" + oauth_timestamp + "&oauth_signature=" + sharedSecret + ampersand + requestTokenSecret + "&oauth_version=" + oAuthVersion + "&oauth_token=" + requestToken; } }

        static YMsgClient instance;

        presenceValue currentPresence;
		bool loginAsInvisible;
        
        /// <summary>
        /// Creates the single instance on first access. The constructor is private, so every caller
        /// shares the same token, session and retry fields.
        /// </summary>
        public static YMsgClient Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new YMsgClient();
                }
                return instance;
            }
        }

		private WebClient client = new WebClient();
		private string postData = string.Empty;

        private YMsgClient() { }

        /// <summary>
        /// Builds the presence JSON body. presenceState is the integer value of currentPresence,
        /// and pressenceMessage goes through JsonConvert.ToString, which quotes and escapes it so
        /// quotes or line breaks in the text keep the JSON valid. The client type and the single
        /// buzz capability are fixed.
        /// </summary>
        public string PresenceString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("  \"presenceState\" : " + ((int)currentPresence).ToString() + ",");
            sb.Append("  \"presenceMessage\" : " + JsonConvert.ToString(pressenceMessage) + ",");
            sb.Append("  \"clientType\" : \"mobile\",");
            sb.Append("  \"clientCapabilities\" : [");
            sb.Append("     {");
            sb.Append("          \"clientCapability\" : \"buzz\" " );
            sb.Append("     }");
            sb.Append("  ]");
            sb.Append("}");
            LogFile.Instance.Add("PresenceString: \r\n" + sb);
            return sb.ToString();
        }

		public string PostData
		{
            get { return postData; }
            set { postData = value; }
        }

        /// <summary>
        /// Takes a name=value reply and keeps the text after the first equals sign as requestToken,
        /// so a=xyz gives xyz. It also sets the presence the session will publish later: online
        /// with the default text, or offline with empty text when logging in invisible. A status
        /// other than OK leaves all state unchanged.
        /// </summary>
        private HttpStatusCode ProcessLoginResponse(HttpWebResponse response)
		{
            LogFile.Instance.Add("ProcessLoginResponse: " + response.StatusCode.ToString() );

            if (response.StatusCode == HttpStatusCode.OK)
            {
                string replyLine1 = GetResponseString(response);
                string[] responseField = replyLine1.Split('=');
			
			    requestToken = responseField[1];

                if (!loginAsInvisible)
                {
                    currentPresence = presenceValue.Online;
                    pressenceMessage = "IM Buddy on WP7";
                }
                else
                {
                    currentPresence = presenceValue.Offline;
                    pressenceMessage = "";
                }
                LogFile.Instance.Add("Login: Logged On");
                OnPropertyChanged("Login: Logged On");
			}
			return  response.StatusCode;
		}

		/// <summary>
		/// Retry limit. The login and auth callbacks stop after this many retries, and
		/// TooManyFailures compares its counters against it.
		/// </summary>
		private int maxLoops = 2;
        /// <summary>
        /// Counts failures while logged on. Successful buddy, poll, image and logoff replies set it
        /// back to zero.
        /// </summary>
        private int iFailures = 0;
        private int iLoopNumber = 0;
        private string username;
        /// <summary>
        /// Kept so the callbacks can restart the login. SendImage also sends username as the
        /// sender.
        /// </summary>
        private string password;
        /// <summary>
        /// Each login start sets this and CreateSession clears it, so only the first token exchange
        /// after a login goes on to create a session.
        /// </summary>
        private bool needCreateSession = false;

        /// <summary>
        /// Splits the form-encoded reply on &amp; and then on =, and stores each known OAuth field;
        /// unknown names are logged and skipped. For example,
        /// oauth_token=t&amp;oauth_token_secret=s sets requestToken to t and requestTokenSecret to
        /// s, which OAuthString then signs with.
        /// </summary>
        private HttpStatusCode ParseAuthTokenResponse(HttpWebResponse response)
        {
            LogFile.Instance.Add("ParseAuthTokenResponse: " + response.StatusCode.ToString());
            
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string reply = GetResponseString(response);
	
			    string[] responseFields = reply.Split('&');
			
			    foreach(string fields in responseFields)
			    {
				    string[] tokenValue = fields.Split('=');                    

                    LogFile.Instance.Add(tokenValue[0]+" received");
				    switch(tokenValue[0])
				    {
					    case "oauth_token":
						    requestToken = tokenValue[1];
						    break;
					    case "oauth_token_secret":
						    requestTokenSecret = tokenValue[1];
						    break;
					    case "oauth_session_handle":
						    requestSessionHandle = tokenValue[1];
						    break;
					    case "oauth_expires_in":
						    requestExpiresIn = tokenValue[1];
                            LogFile.Instance.Add("oauth_expires_in: " + requestExpiresIn);
						    break;
					    case "oauth_authorization_expires_in":
						    requestAuthorizationExpiresIn = tokenValue[1];
                            LogFile.Instance.Add("oauth_authorization_expires_in: " + requestAuthorizationExpiresIn);
						    break;
				    }
			    }
                LogFile.Instance.Add("Login: Authenticated");
            }
		    return response.StatusCode;			
		}

        /// <summary>
        /// Parses the session reply as a flat JSON object by hand. It drops the outer braces and
        /// splits on commas and then colons, so it depends on values that contain neither.
        /// {"loggedIn":1,"crumb":"ab"} yields loggedIn 1 and crumb ab.
        /// </summary>
        private HttpStatusCode ProcessCreateSessionResponse(HttpWebResponse response)
        {
            LogFile.Instance.Add("ProcessCreateSessionResponse: " + response.StatusCode.ToString());
            
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string reply = GetResponseString(response);
                // Removes the first and last characters, the braces around the object.
                reply = reply.Substring(1, reply.Length - 2);
                string[] responseFields = reply.Split(',');

                foreach (string fields in responseFields)
                {
                    string[] tokenValue = fields.Split(':');
                    LogFile.Instance.Add(fields);
                    switch (tokenValue[0])
                    {
                        // Keys still carry their JSON quotes, because only the braces were
                        // removed.
                        case "\"loggedIn\"":
                            loggedIn = Int32.Parse(tokenValue[1]);
                            break;
                        case "\"crumb\"":
                            crumb = tokenValue[1];
                            // Cuts the quotes around the crumb value.
                            crumb = crumb.Substring(1, crumb.Length - 2);
                            break;
                    }
                }
                LogFile.Instance.Add("Login: Session Created");
                OnPropertyChanged("Login: Session Created");
            }
            return response.StatusCode;
        }

        /// <summary>
        /// Reads the presence reply with JObject. A key missing from the reply leaves its field
        /// null. sessionId and server have to arrive here before GetBuddies, Poll or SendMessage
        /// build their URLs.
        /// </summary>
        private HttpStatusCode ProcessSetPresenceResponse(HttpWebResponse response)
        {
            LogFile.Instance.Add("ProcessSetPresenceResponse Status:" + response.StatusCode.ToString());

            if (response.StatusCode == HttpStatusCode.OK)
            {
                string reply = GetResponseString(response);
                JObject json = JObject.Parse(reply);

                sessionId = (string)json["sessionId"];
                primaryLoginId = (string)json["primaryLoginId"];
                server = (string)json["server"];
                notifyServer = (string)json["notifyServer"];

                LogFile.Instance.Add("Presence: " + currentPresence.ToString() + ": " + pressenceMessage);
                OnPropertyChanged("Presence: " + currentPresence.ToString() + ": " + pressenceMessage);
            }
            return response.StatusCode;
        }

        /// <summary>
        /// Central status reporter. Any text not starting with Warning or SystemMessage marks the
        /// client logged off. A DummyException logs only the text, while other exceptions log the
        /// text with their own message and the message of each inner exception. The text is then
        /// raised through OnPropertyChanged. A WebException also raises WebException^ followed by
        /// the server's error body or a fallback text.
        /// </summary>
        private void TriggerError(Exception ex, string str)
        {
            if (!str.StartsWith("Warning") && !str.StartsWith("SystemMessage"))
            {
                LoggedOn = false;
            }
            if (ex is DummyException)
            {
                LogFile.Instance.Add(str);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(str + "--> " + ex.Message);
                for (Exception innerException = ex.InnerException; null != innerException; innerException = innerException.InnerException)
                {
                    sb.AppendLine("--> " + innerException.Message);
                }
                LogFile.Instance.Add(sb.ToString());
            }
            OnPropertyChanged(str);

            if (ex is WebException)
            {
                string exceptionCode = LogWebException(ex as WebException);
                OnPropertyChanged("WebException^" + exceptionCode);
            }
        }

        private void TriggerError(Exception ex)
        {
            TriggerError(ex, "Error");
        }

        private HttpStatusCode ProcessSendMessageResponse(HttpWebResponse response)
        {
            LogFile.Instance.Add("ProcessSendMessageResponse Status:" + response.StatusCode.ToString());
            return response.StatusCode;
        }

        /// <summary>
        /// Hands the notification body to JSonProcessor. This class does not parse it.
        /// </summary>
        private HttpStatusCode ProcessPollResponse(HttpWebResponse response)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string reply = GetResponseString(response);
                JSonProcessor.Instance.ProcessPollResponse(reply);
            }
            return response.StatusCode;
        }

        /// <summary>
        /// Reads the whole stream as text. Closing the reader also closes the stream, and the text
        /// is kept in lastReply.
        /// </summary>
        public string GetResponseString(Stream dataStream)
        {
            StreamReader reader = new StreamReader(dataStream);
            string responseFromServer = reader.ReadToEnd();
            reader.Close();
            lastReply = responseFromServer;
            return responseFromServer;

        }
        public string GetResponseString(HttpWebResponse response)
		{
            Stream dataStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(dataStream);
			string responseFromServer = reader.ReadToEnd();
            reader.Close();
			lastReply = responseFromServer;
            return responseFromServer;
			
		}

		/// <summary>
		/// Completes a BeginGetResponse started with a RequestState as its state and stores the
		/// response there. EndGetResponse throws WebException for failed connections and error
		/// statuses, which is why each callback catches WebException separately.
		/// </summary>
		public HttpWebResponse GetResponse(IAsyncResult asynchronousResult)
		{
            RequestState requestState = (RequestState) asynchronousResult.AsyncState;
            requestState.response = (HttpWebResponse)requestState.request.EndGetResponse(asynchronousResult);
            return requestState.response;
		}

        /// <summary>
        /// On success it resets the loop counter and moves on to the OAuth token exchange. A
        /// WebException fails the login at once. Any other exception restarts the whole login after
        /// a sleep that grows by one second per try: with maxLoops 2 it waits 1 s and then 2 s, and
        /// the third failure is reported.
        /// </summary>
        private void LoginResponseCallback(IAsyncResult asynchronousResult)
        {
            LogFile.Instance.Add("LoginResposeCallback");
            try
            {
                HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessLoginResponse(response);
                iLoopNumber = 0;
                GetAuthToken(false);
			}
            catch (WebException ex)
            {
                TriggerError(ex, "Error^Login Failed");

            }
            catch (Exception ex)
            {
                if (iLoopNumber == maxLoops)
                {
                    TriggerError(ex, "Error^Login Failed");
                }
                else
                {
                    iLoopNumber++;
                    // The sleep blocks this callback thread before the retry request is started.
                    Thread.Sleep(iLoopNumber * 1000);
                    TriggerError(ex, "SystemMessage^Retry Login " + iLoopNumber.ToString());
                    LoginAndGetRequestToken(username, password, iLoopNumber, loginAsInvisible);
                }
            }
		}

        /// <summary>
        /// Stores the OAuth tokens and marks the client logged on. It creates the session only when
        /// needCreateSession is still set, so a refresh through GetAuthToken(true) stops here.
        /// Exceptions other than WebException retry the exchange on the same 1 s, then 2 s schedule
        /// as the login.
        /// </summary>
        private void GetAuthTokenResponseCallback(IAsyncResult asynchronousResult)
		{
            LogFile.Instance.Add("GetAuthTokenResponseCallback:" + needCreateSession.ToString() );
			try
			{
                HttpWebResponse response = GetResponse(asynchronousResult);
                ParseAuthTokenResponse(response);
                LoggedOn = true;
                // A DummyException with the Warning prefix logs only the text and leaves LoggedOn
                // set.
                TriggerError(new DummyException(), "Warning^AuthTokenReceived");

                if (needCreateSession)
                {
                    CreateSession();
				}
			}
            catch (WebException ex)
            {
                TriggerError(ex, "Error^Auth Failed");

            }
            catch (Exception ex)
            {
                if (iLoopNumber == maxLoops)
                {
                    TriggerError(ex, "Error^Auth Failed");
                }
                else
                {
                    iLoopNumber++;
                    Thread.Sleep(iLoopNumber * 1000);
                    TriggerError(ex, "SystemMessage^Retry Auth " + iLoopNumber.ToString());
                    GetAuthToken(false);
                }
            }
		}

        /// <summary>
        /// After the session reply, it publishes presence. Any failure restarts from the login
        /// after Reset(true). Each restart raises iRetry, and because LoggedOn is already true each
        /// failure also raises iFailures. Starting from zero failures, the third failure in a row
        /// is reported; before each retry it sleeps iFailures seconds.
        /// </summary>
        private void CreateSessionResponseCallback(IAsyncResult asynchronousResult)
        {
            LogFile.Instance.Add("CreateSessionResponseCallback");
            try
            {
                HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessCreateSessionResponse(response);
                LogFile.Instance.Add("Session Response Valid");
                SetPresence();
            }
            catch (WebException ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Session Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Creating Session " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    Reset(true);
                    LoginAndGetRequestToken(username, password, ++iLoopNumber, loginAsInvisible);
                }
            }
            catch (Exception ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Session Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Creating Session " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    Reset(true);
                    LoginAndGetRequestToken(username, password, ++iLoopNumber, loginAsInvisible);
                }
            }
        }

        /// <summary>
        /// After presence is accepted, it loads the buddy list once per login. If LogOff ran in the
        /// meantime, it reports Logged Off instead, which also clears LoggedOn. Failures resend
        /// only the presence, not the whole login.
        /// </summary>
        private void SetPresenceResponseCallback(IAsyncResult asynchronousResult)
        {
            LogFile.Instance.Add("SetPresenceResponseCallback");
            try
            {
				HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessSetPresenceResponse(response);
                LogFile.Instance.Add("SetPresence Success");
                if (!logOffRequested)
                {
                    if (!getBuddiesCalled)
                    {
                        TriggerError(new DummyException(), "SystemMessage^Updating Buddy List");
                        GetBuddies();
                    }
                }
                else
                {
                    TriggerError(new Exception("Nothin"), "Logged Off");
                }
			}
            catch (WebException ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Presence Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Setting Presence " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    SetPresence();
                }
            }
            catch (Exception ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Presence Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Setting Presence " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    SetPresence();
                }
            }
        }

        /// <summary>
        /// Hands the contact list to JSonProcessor and sets iFailures back to zero so later calls
        /// start a fresh count. A failure retries GetBuddies after sleeping iFailures seconds.
        /// </summary>
        private void GetBuddiesCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                LogFile.Instance.Add("GetBuddiesCallback");
                HttpWebResponse response = GetResponse(asynchronousResult);
                JSonProcessor.Instance.ProcessGetBuddies(GetResponseString(response));
                LogFile.Instance.Add("GetBuddiesCallback Success");
                iFailures = 0;
            }
            catch (WebException ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Buddies Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Update Buddies " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    GetBuddies();
                }
            }
            catch (Exception ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Buddies Failed");
                }
                else
                {
                    TriggerError(ex, "SystemMessage^Retry Update Buddies " + iFailures);
                    Thread.Sleep(iFailures * 1000);
                    GetBuddies();
                }
            }
        }

        /// <summary>
        /// Closes the response and reports Logged Off. That text has no Warning prefix, so LoggedOn
        /// is cleared.
        /// </summary>
        private void LogoffUserCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                GetResponse(asynchronousResult).Close();
                TriggerError(new Exception("Nothin"), "Logged Off");
                iFailures = 0;
            }
            catch (WebException ex)
            {
                TriggerError(ex, "Error^Logoff Failed");
            }
            catch (Exception ex)
            {
                TriggerError(ex, "Error^Logoff Failed");
            }
        }

        private void DenyUserCallback(IAsyncResult asynchronousResult)
        {
        }

        private void AcceptUserCallback(IAsyncResult asynchronousResult)
        {
        }

        /// <summary>
        /// Decides whether a failure is final. While logged on, each call counts one more failure,
        /// so with maxLoops 2 the third call since iFailures was last zeroed returns true.
        /// Separately, more than two logins since Reset(false) also ends retrying. Because counting
        /// happens as a side effect, each failure should call it exactly once.
        /// </summary>
        private bool TooManyFailures()
        {
            if (LoggedOn)
            {
                iFailures++;
                if (iFailures > maxLoops)
                {
                    return true;
                }
            }
            if (iRetry > maxLoops)
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// A send failure surfaces only as a warning, which keeps LoggedOn, and says nothing once
		/// logged off. SendMessage has already added the message to the local chat.
		/// </summary>
		private void SendMessageResponseCallback(IAsyncResult asynchronousResult)
		{
            try
            {
                HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessSendMessageResponse(response);
                response.Close();
			}

            catch (WebException ex)
            {
                if (LoggedOn)
                {
                    TriggerError(ex, "Warning^Send Failed");
                }
            }
            catch (Exception ex)
            {
                if (LoggedOn)
                {
                    TriggerError(ex, "Warning^Send Failed");
                }
            }
		}

        /// <summary>
        /// Below the limit, a poll failure is only logged, or ignored if it is not a WebException,
        /// and no new poll is started here. At the limit it reports Connection Lost, which clears
        /// LoggedOn. A good poll sets iFailures back to zero.
        /// </summary>
        private void PollCallback(IAsyncResult asynchronousResult)
		{
            try
            {
                HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessPollResponse(response);
                iFailures = 0;
			}
            catch (WebException ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Connection Lost");
                }
                else
                {
                    LogFile.Instance.Add("PollCallback:WebException:" + LogWebException(ex));
                }
            }
            catch (Exception ex)
            {
                if (TooManyFailures())
                {
                    TriggerError(ex, "Error^Connection Lost");
                }
            }
		}

        /// <summary>
        /// Starts the login chain with a GET carrying the escaped user name and password, plus the
        /// captcha data and answer when captchaData is set. It stores the credentials, loop number
        /// and invisibility choice for the callbacks' retries, and counts the attempt in iRetry.
        /// The returned OK only means the request was started; results arrive through
        /// OnPropertyChanged.
        /// </summary>
        public HttpStatusCode LoginAndGetRequestToken(string username, string password, int loopNumber, bool signinAsInvisible)
        {
            LogFile.Instance.Add("--------------------------------- " + loopNumber + "\r\n\r\n\r\n");
            iRetry++;
            needCreateSession = true;
            this.username = username;
            this.password = password;
            iLoopNumber = loopNumber;
            loginAsInvisible = signinAsInvisible;

            LogFile.Instance.Add("LoginAndGetRequestToken " + loopNumber);

            string login = "https://login.yahoo.com/WSLogin/V1/get_auth_token?&login=" + Uri.EscapeDataString(username) + "&passwd=" + Uri.EscapeDataString(password);
            if (captchaData != string.Empty)
            {
                login += "&captchadata=" + captchaData + "&captchaword=" + CaptchaAnswer;
                LogFile.Instance.Add("captchaword=" + CaptchaAnswer);
            }
            login += "&oauth_consumer_key=" + oAuth;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(login);
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.Method = "GET";
            request.BeginGetResponse(new AsyncCallback(LoginResponseCallback), requestState);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Exchanges the token for OAuth credentials with a POST that has all its parameters in the
        /// query. With refresh true it also sends the stored session handle.
        /// </summary>
        public HttpStatusCode GetAuthToken(bool refresh)
		{
            LogFile.Instance.Add("GetAuthToken:" + refresh.ToString());
            if (refresh)
            {
                LogFile.Instance.Add("Updating AuthToken");
            }
            StringBuilder sb = new StringBuilder();

            sb.Append("https://api.login.yahoo.com/oauth/v2/get_token?" + OAuthString);
            if (refresh)
            {
                sb.Append("&oauth_session_handle=" + requestSessionHandle);
            }
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(GetAuthTokenResponseCallback), requestState);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Clears needCreateSession before sending, so a later token refresh does not reopen the
        /// session. It then GETs the session on the messengerServer host.
        /// </summary>
        public HttpStatusCode CreateSession()
        {
            needCreateSession = false;
            TriggerError(new DummyException(), "SystemMessage^Creating Session");

            StringBuilder sb = new StringBuilder();
            sb.Append("https://" + messengerServer + "/v1/session?");
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "GET";
            request.UserAgent = messengerUserAgent;
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(CreateSessionResponseCallback), requestState);
            return HttpStatusCode.OK;

        }

        /// <summary>
        /// Writes the UTF-8 presence body carried in the RequestState and closes the request
        /// stream. Closing it completes the body before the response is requested.
        /// </summary>
        private void SetPresenceGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            RequestState posted = (RequestState)asynchronousResult.AsyncState;
            HttpWebRequest request = posted.request;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            byte[] bytesToSend = UTF8Encoding.UTF8.GetBytes(posted.postData);
            postStream.Write(bytesToSend, 0, bytesToSend.Length);
            postStream.Close();

            // Start the asynchronous operation to get response.
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(SetPresenceResponseCallback), requestState);
        }

        /// <summary>
        /// POSTs PresenceString to the session endpoint on a fixed host; the local server variable
        /// hides the field of the same name. The body is built now, so it reflects currentPresence
        /// and pressenceMessage as they stand at call time.
        /// </summary>
        public HttpStatusCode SetPresence()
        {
            LogFile.Instance.Add("SetPresence called");
            StringBuilder sb = new StringBuilder();

            string server = "rcore1.messenger.yahooapis.com";
            sb.Append("https://" + server + "/v1/session?");
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "POST";
            request.ContentType = messengerContentType;
            request.UserAgent = messengerUserAgent;
            PostData = PresenceString();
            LogFile.Instance.Add("SetPresence Request:" + currentPresence.ToString() + ": " + pressenceMessage );
            RequestState requestState = new RequestState();
            requestState.request = request;
            requestState.postData = PostData;
            request.BeginGetRequestStream(new AsyncCallback(SetPresenceGetRequestStreamCallback), requestState);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Uses the server field and sessionId from the presence reply, so it belongs after
        /// ProcessSetPresenceResponse. %2B is a URL-encoded plus sign in front of presence.
        /// </summary>
        public HttpStatusCode GetBuddies()
        {
            LogFile.Instance.Add("GetBuddies");
            // Set before the request is sent, so a presence reply that arrives later does not load
            // the list again.
            getBuddiesCalled = true;
            StringBuilder sb = new StringBuilder();
            sb.Append("https://" + server + "/v1/contacts?sid=" + sessionId );
            sb.Append("&fields=%2Bpresence");
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "GET";
            request.UserAgent = messengerUserAgent;
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(GetBuddiesCallback), requestState);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Same write-then-request pattern as the presence body, ending in
        /// SendMessageResponseCallback.
        /// </summary>
        private void SendMessageGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            RequestState posted = (RequestState)asynchronousResult.AsyncState;
            HttpWebRequest request = posted.request;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            byte[] bytesToSend = UTF8Encoding.UTF8.GetBytes(posted.postData);
            postStream.Write(bytesToSend, 0, bytesToSend.Length);
            postStream.Close();

            // Start the asynchronous operation to get response.
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(SendMessageResponseCallback), requestState);
        }

        /// <summary>
        /// Writes the {} body for DenyUser and requests the response, which DenyUserCallback
        /// receives with an empty body.
        /// </summary>
        private void DenyUserGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            RequestState posted = (RequestState)asynchronousResult.AsyncState;
            HttpWebRequest request = posted.request;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            byte[] bytesToSend = UTF8Encoding.UTF8.GetBytes(posted.postData);
            postStream.Write(bytesToSend, 0, bytesToSend.Length);
            postStream.Close();
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(DenyUserCallback), requestState);
        }

        private void AcceptUserGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            RequestState posted = (RequestState)asynchronousResult.AsyncState;
            HttpWebRequest request = posted.request;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            byte[] bytesToSend = UTF8Encoding.UTF8.GetBytes(posted.postData);
            postStream.Write(bytesToSend, 0, bytesToSend.Length);
            postStream.Close();
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(AcceptUserCallback), requestState);
        }

        /// <summary>
        /// Replaces &amp; first, so the ampersands of the entities added afterwards are not escaped
        /// again: a&lt;b becomes a&amp;lt;b, not a&amp;amp;lt;b.
        /// </summary>
        public static string XmlEncode(string message)
		{
			string retVal = message.Replace("&", "&amp;");
			retVal = retVal.Replace("<", "&lt;");
			retVal = retVal.Replace(">", "&gt;");
			retVal = retVal.Replace("\"", "&quot;");
			retVal = retVal.Replace("'", "&apos;");
			return retVal;
		}

		/// <summary>
		/// Turns the five entities that XmlEncode produces back into their characters.
		/// </summary>
		public static string XmlDecode(string message)
		{
			string retVal = message.Replace("&amp;", "&");
			retVal = retVal.Replace("&lt;", "<");
			retVal = retVal.Replace("&gt;", ">");
			retVal = retVal.Replace("&quot;", "\"");
			retVal = retVal.Replace("&apos;", "'");
			return retVal;
		}

		/// <summary>
		/// POSTs the message as a small JSON object to the recipient's path, with the user name
		/// inserted as given. The message is added to the local chat with source Me before the
		/// request is sent, so it shows there whatever the reply.
		/// </summary>
		public HttpStatusCode SendMessage(string userName, string message)
        {
            LogFile.Instance.Add("SendMessage");
            StringBuilder sb = new StringBuilder();
            
            string server = "rcore1.messenger.yahooapis.com";
            sb.Append("https://" + server + "/v1/message/yahoo/" + userName + "?sid=" + sessionId );
            sb.Append(OAuthString);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "POST";
            request.ContentType = messengerContentType;
            request.UserAgent = messengerUserAgent;
            // JsonConvert.ToString returns the text as a quoted, escaped JSON string, so quotes
            // and line breaks in the message keep the body valid.
            string encodedMessage = JsonConvert.ToString(message);
            PostData = "{ \"message\" : " + encodedMessage + " }";
            ChatMessage cm = new ChatMessage();
            cm.Timestamp = DateTime.Now;
            cm.Message = message;
            cm.Source = ChatSource.Me;
            JSonProcessor.Instance.AddMessage(cm, userName);
            RequestState requestState = new RequestState();
            requestState.request = request;
            requestState.postData = PostData;
            request.BeginGetRequestStream(new AsyncCallback(SendMessageGetRequestStreamCallback), requestState);

            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Asks for up to 10 notifications, starting one past the last sequence JSonProcessor has
        /// read; a last read of 41 gives seq=42.
        /// </summary>
        public HttpStatusCode Poll()
        {
            StringBuilder sb = new StringBuilder();
            string server = "rcore1.messenger.yahooapis.com";
            sb.Append("https://" + server + "/v1/notifications?sid=" + sessionId );
            sb.Append("&seq=" + (JSonProcessor.Instance.ILastSequenceRead+1).ToString() );
            sb.Append("&count=10" );
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "GET";
            request.UserAgent = messengerUserAgent;
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(PollCallback), requestState);
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Stores the new presence before the body is built, so this change is sent and kept for
        /// later presence sends.
        /// </summary>
        public HttpStatusCode SetPresence(presenceValue pv, string msg)
        {
            currentPresence = pv;
            pressenceMessage = msg;
            return SetPresence();
        }

        /// <summary>
        /// Marks the presence offline and flags the logoff before the DELETE is sent. It then
        /// clears LoggedOn without waiting for the reply, and LogoffUserCallback reports the
        /// outcome.
        /// </summary>
        public HttpStatusCode LogOff()
        {
            TriggerError(new DummyException(), "SystemMessage^Logoff Request");
            LogFile.Instance.Add("Logoff Request");

            currentPresence = presenceValue.Offline;
            pressenceMessage = "";
            logOffRequested = true;
            HttpStatusCode resp = LogoffUser();
            LoggedOn = false;
            return resp;
        }

        /// <summary>
        /// Unlike the other stream callbacks, it expects the HttpWebRequest itself as its state and
        /// writes the shared PostData field.
        /// </summary>
        private void LogoffUserGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            byte[] bytesToSend = UTF8Encoding.UTF8.GetBytes(PostData);
            postStream.Write(bytesToSend, 0, PostData.Length);
            postStream.Close();

            // Start the asynchronous operation to get response.
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(LogoffUserCallback), requestState);
        }

        /// <summary>
        /// Ends the session with a DELETE that has no body, so it goes straight to
        /// BeginGetResponse.
        /// </summary>
        private HttpStatusCode LogoffUser()
        {
            StringBuilder sb = new StringBuilder();

            string server = "rcore1.messenger.yahooapis.com";
            sb.Append("https://" + server + "/v1/session?sid=" + sessionId);
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "DELETE";
            request.UserAgent = messengerUserAgent;
            PostData = "";

            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(LogoffUserCallback), requestState);
            
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Sends a DELETE with a {} JSON body for the user's buddy request, through
        /// DenyUserGetRequestStreamCallback.
        /// </summary>
        private HttpStatusCode DenyUser(string userId)
        {
            StringBuilder sb = new StringBuilder();

            string server = "rcore1.messenger.yahooapis.com";
            sb.Append("https://" + server + "/v1/buddyrequest/yahoo/" + userId + "?sid=" + sessionId);
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "DELETE";
            request.ContentType = messengerContentType;
            request.UserAgent = messengerUserAgent;
            PostData = "{}";
            RequestState requestState = new RequestState();
            requestState.request = request;
            requestState.postData = PostData;
            request.BeginGetRequestStream(new AsyncCallback(DenyUserGetRequestStreamCallback), requestState);

            return HttpStatusCode.OK;

        }

        /// <summary>
        /// POSTs {} to authorize the user's buddy request, through
        /// AcceptUserGetRequestStreamCallback.
        /// </summary>
        private HttpStatusCode AcceptUser(string userId)
        {
            StringBuilder sb = new StringBuilder();
            string server = "rcore1.messenger.yahooapis.com"; 
            sb.Append("https://" + server + "/v1/buddyauthorization/yahoo/" + userId + "?sid=" + sessionId);
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "POST";
            request.ContentType = messengerContentType;
            request.UserAgent = messengerUserAgent;
            PostData = "{}";
            RequestState requestState = new RequestState();
            requestState.request = request;
            requestState.postData = PostData;
            request.BeginGetRequestStream(new AsyncCallback(AcceptUserGetRequestStreamCallback), requestState);

            return HttpStatusCode.OK;

        }

        /// <summary>
        /// Takes the image URL from the response header and stores it under the contact named by
        /// the last path segment of the response URI, before any query: .../alice?sid=1 gives
        /// alice. A missing header or an unknown contact throws, and GetImageCallback only logs
        /// that. Reading and closing the body releases the response.
        /// </summary>
        private HttpStatusCode ProcessGetImageResponse(HttpWebResponse response)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string imageString = response.Headers["X-Yahoo-msgr-imageurl"].ToString();
                string responseUri = response.ResponseUri.ToString();

                string[] responses = responseUri.Split('?');
                int i = responses[0].LastIndexOf('/');
                string originalName = responses[0].Substring(i + 1);

                JSonProcessor.Instance.ContactDictionary[originalName].ImageString = imageString;
                GetResponseString(response);
            }
            return response.StatusCode;
        }

        /// <summary>
        /// Any failure is only logged, without touching LoggedOn or the failure counters. Success
        /// raises BitmapDone and sets iFailures back to zero.
        /// </summary>
        private void GetImageCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                ProcessGetImageResponse(Instance.GetResponse(asynchronousResult));
                OnPropertyChanged("BitmapDone");
                iFailures = 0;

            }
            catch (Exception e)
            {
                string msg = "GetImageCallback failure:\r\n";

                msg += e.Message;
                LogFile.Instance.Add(msg);
            }
        }

        /// <summary>
        /// Uses a HEAD request, so only headers come back. The session id, jpg format and
        /// redirect=true go in the query.
        /// </summary>
        public HttpStatusCode GetImage(string user)
        {
            string server = "displayimage.messenger.yahooapis.com";
            StringBuilder sb = new StringBuilder();

            sb.Append("https://" + server + "/v1/displayImage/custom/yahoo/" + user);
            sb.Append("?sid=" + sessionId);
            sb.Append("&format=jpg");
            sb.Append("&redirect=true");
            sb.Append(OAuthString);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "HEAD";
            request.UserAgent = messengerUserAgent;
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(GetImageCallback), requestState);
            return HttpStatusCode.OK;
        }

        private HttpStatusCode ProcessSendImageResponse(HttpWebResponse response)
        {
            LogFile.Instance.Add("ProcessSendImageResponse Status:" + response.StatusCode.ToString());
            return response.StatusCode;
        }

        private void SendImageResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebResponse response = GetResponse(asynchronousResult);
                ProcessSendImageResponse(response);
            }

            catch (WebException ex)
            {
                if (LoggedOn)
                {
                    TriggerError(ex, "Warning^Send Failed");
                }
            }
            catch (Exception ex)
            {
                if (LoggedOn)
                {
                    TriggerError(ex, "Warning^Send Failed");
                }
            }
        }

        /// <summary>
        /// Image stream waiting to be uploaded. SendImage sets it, and the stream callback reads
        /// it, closes it and clears it.
        /// </summary>
        private Stream sendFileStream;

        /// <summary>
        /// Reads the stream to its end one byte at a time, so its length need not be known in
        /// advance, then writes the collected bytes as the body. As in the logoff callback, the
        /// state is the request itself.
        /// </summary>
        private void SendImageGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream = request.EndGetRequestStream(asynchronousResult);
            List<byte> bytesToSend = new List<byte>();
            int readByte = sendFileStream.ReadByte();
            while (readByte != -1)
            {
                bytesToSend.Add((byte)readByte);
                readByte = sendFileStream.ReadByte();
            }
            sendFileStream.Close();
            sendFileStream = null;
            byte[] buffer = bytesToSend.ToArray();
            postStream.Write(buffer, 0, buffer.Length);
            postStream.Close();

            // Start the asynchronous operation to get response.
            RequestState requestState = new RequestState();
            requestState.request = request;
            request.BeginGetResponse(new AsyncCallback(SendImageResponseCallback), requestState);
        }

        /// <summary>
        /// Random token from 0 to 999999, drawn anew for each image relay.
        /// </summary>
        private int relayToken;
        /// <summary>
        /// POSTs the image to the relay host with the session id, a new relay token, the escaped
        /// login name as sender and the receiver as given. It adds a Sending line to the local chat
        /// first.
        /// </summary>
        public HttpStatusCode SendImage(string userName, Stream stream, string originalFileName)
        {
            sendFileStream = stream;
            this.relayToken = r.Next(1000000);
            LogFile.Instance.Add("SendMessage");
            StringBuilder sb = new StringBuilder();

            string server = "ftrelay.messenger.yahooapis.com";
            sb.Append("https://" + server + "/relay?sid=" + sessionId);
            sb.Append("&token=" + relayToken.ToString());
            sb.Append("&sender=" + Uri.EscapeDataString(username));
            sb.Append("&receiver=" + userName);
            sb.Append(OAuthString);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sb.ToString());
            request.Method = "POST";
            request.ContentType = "img/jpg";
            request.UserAgent = messengerUserAgent;
            
            ChatMessage cm = new ChatMessage();
            cm.Timestamp = DateTime.Now;
            cm.Message = "Sending: " + originalFileName;
            cm.Source = ChatSource.Me;
            JSonProcessor.Instance.AddMessage(cm, userName);
            
            request.BeginGetRequestStream(new AsyncCallback(SendImageGetRequestStreamCallback), request);

            return HttpStatusCode.OK;
        }

		/// <summary>
		/// Reads the error body from the exception's response. When there is no response or reading
		/// fails, the fallback text is kept. The result is logged and returned for TriggerError to
		/// pass on.
		/// </summary>
		private string LogWebException(WebException ex)
		{
			string exceptionCode = "No error detail available";
			try
			{
				exceptionCode = GetResponseString(ex.Response.GetResponseStream());
			}
			catch
			{
			}
            LogFile.Instance.Add(exceptionCode);
			return exceptionCode;

		}

        /// <summary>
        /// Lets other code raise the contact-image update notification for one user through this
        /// instance.
        /// </summary>
        public void SendUpdateContactBitmap(string user)
        {
            OnPropertyChanged("UpdateContactBitmap^" + user);
        }
    }
}
