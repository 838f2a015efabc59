using System;
using SecBase;
using TorveNix;

namespace SecShare
{
	/// <summary>
	/// One pending send or receive, with its progress and completion handle.
	/// </summary>
	public class TxRxBlock
	{ // Transmission/reception buffer block
		public byte[] Buffer;		// Buffer for data to be transmitted or received
		public int Offset;			// Where the actual data start in the Buffer
		public int Size;			// The size of the data, can be changed by Transfer operations
		/// <summary>
		/// Keeps the requested size so the block can be reset after Size is shrunk by partial
		/// transfers.
		/// </summary>
		public int OriginalSize;	// The original buffer Size, cannot be changed (default 0)
		public int Transferred;		// How much data is transmitted or received
		public KjAsyncResult AsyncResult;
		public DataType Type;

		public TxRxBlock(byte[] buffer, int offset, int size,
			KjAsyncResult asyncResult, DataType type)
		{
			Buffer = buffer;
			Offset = offset;
			Size = size;
			OriginalSize = size;
			AsyncResult = asyncResult;
			Transferred = 0;
			Type = type;
		} // constructor
	} /* class TxRxBlock */

} /* namespace SecShare */
