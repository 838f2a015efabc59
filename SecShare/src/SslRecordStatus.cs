/*
 * Holds one record-processing result: status, buffer, decrypted bytes, and a fatal-alert flag that
 * the constructor sets false.
 */
using System;
using SecBase;

namespace SecShare
{
	public struct SslRecordStatus
	{
		public SslStatus Status;
		public byte[] Buffer;
		public byte[] Decrypted;
		public bool FatalLevelAlert;

		public SslRecordStatus(SslStatus status, byte[] buffer, byte[] decrypted)
		{
			Status = status;
			Buffer = buffer;
			Decrypted = decrypted;
			FatalLevelAlert = false;
		}
	} /* struct SslRecordStatus */

} /* namespace SecShare */
