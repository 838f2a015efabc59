namespace BelvaVel
{
	/// <summary>
	/// 受け付け・切断イベントの対象クライアント
	/// </summary>
	public class ServerEventArgs : System.EventArgs
	{
		private AsClient _client;
		public AsClient Client
		{
			get{ return _client;}
		}

		public ServerEventArgs(AsClient c)
		{
			_client = c;
		}
	}
}
