namespace SelveFen.YahooMessengerConnection
{
    /// <summary>
    /// Handles all image download requests.
    /// </summary>
 
    public class ImageGetter
    {

        /// <summary>
        /// Has no members, so an instance does nothing.
        /// </summary>
        public ImageGetter()
        {
        }
    }
}
