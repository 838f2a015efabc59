using System.Security.Cryptography;

namespace SecShare
{
	/// <summary>
	/// Records read from the wire are marked Encrypted; PlainText is set only where the caller
	/// builds one.
	/// </summary>
	public enum MessageType // Plaintext or Encrypted (higher protocol)
	{
		PlainText = 0,
		Encrypted
	}
}
