// Part of the messenger stand-in: the setting that points YMsgClient at this machine. Each
// https://<host> that YMsgClient.cs names is registered, with WebRequest.RegisterPrefix, onto
// http://127.0.0.1:<port>, so the client's code and its host names stay as they are.
using System;
using System.Net;

namespace MessengerServer
{
    public class LocalHosts : IWebRequestCreate
    {
        static readonly string[] Hosts = { "login.yahoo.com", "api.login.yahoo.com", "developer.messenger.yahooapis.com", Server.SessionHost, "displayimage.messenger.yahooapis.com", "ftrelay.messenger.yahooapis.com" };
        static readonly LocalHosts creator = new LocalHosts();
        static int port;

        /// <summary>From now on the client's requests go to the stand-in on this port.</summary>
        public static void PointAt(int localPort)
        {
            port = localPort;
            foreach (string host in Hosts)
                WebRequest.RegisterPrefix("https://" + host + "/", creator);
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateHttp("http://127.0.0.1:" + port + uri.PathAndQuery);
        }
    }
}
