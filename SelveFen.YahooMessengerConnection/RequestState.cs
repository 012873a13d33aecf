using System.Net;
using System.IO;
using System.Text;

namespace SelveFen.YahooMessengerConnection
{
    /// <summary>
    /// The class used to encapsulate download requests
    /// </summary>
    public class RequestState
    {
        // This class stores the State of the request.
        private const int BUFFER_SIZE = 8192;
        /// <summary>
        /// Accumulates response text across reads of BufferRead.
        /// </summary>
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        /// <summary>
        /// The body that the request-stream callback writes, kept with its own request.
        /// </summary>
        public string postData;
        public RequestState()
        {
            // Each asynchronous read fills at most 8192 bytes, so a larger body needs repeated
            // reads appended to requestData.
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
        }
    }
}
