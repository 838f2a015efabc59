/*
 * Carries the GtServerReply involved in an accept or disconnect event.
 */
namespace RenvoTix
{
	public class ServerEventArgs
	{
		private GtServerReply _client;
		public GtServerReply Client
		{
			get{ return _client;}
		}

        public ServerEventArgs(GtServerReply c)
        {
            _client = c;
        }
	}
}
