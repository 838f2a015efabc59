using System;
using System.IO;
using System.Security.Cryptography;

using TorveNix;
using SecBase;
using SecShare;

namespace SecOptions
{
/// <summary>
/// [Secure Option]
/// Record layer: cuts data into records and, once a cipher state is set for a direction,
/// adds the MAC (over the 64-bit sequence number and the header) and CBC padding, or checks
/// and strips them. One transform per direction keeps the IV chained across records.
/// </summary>
public class RecLayer
{
	public const int MaxFragment = 16384;

	private DbgLog _log;
	private ProtocolVersion _version;
	private ICryptoTransform _encryptor, _decryptor;
	private KeyedHashAlgorithm _localMac, _remoteMac;
	private string _localCipher, _remoteCipher;
	private ulong _localSeq, _remoteSeq;

	public RecLayer(DbgLog log, ProtocolVersion version)
	{
		_log = log;
		_version = version;
	}

	public ProtocolVersion Version { get { return _version; } set { _version = value; } }

	public string CipherName { get { return _localCipher; } }

	public void setStateLocal(ICryptoTransform encryptor, string cipherName, KeyedHashAlgorithm mac)
	{
		_encryptor = encryptor;
		_localCipher = cipherName;
		_localMac = mac;
		_localSeq = 0;
	}

	public void setStateRemote(ICryptoTransform decryptor, string cipherName, KeyedHashAlgorithm mac)
	{
		_decryptor = decryptor;
		_remoteCipher = cipherName;
		_remoteMac = mac;
		_remoteSeq = 0;
	}

	/// <summary>
	/// Records of the given type holding buffer[offset..offset+size), protected with the local
	/// state when one is set. Size 0 gives one empty record.
	/// </summary>
	public byte[] encryptBytes(byte[] buffer, int offset, int size, ContentType type)
	{
		MemoryStream ms = new MemoryStream();
		do
		{
			int n = Math.Min(size, MaxFragment);
			byte[] frag = protect(type, buffer, offset, n);
			ms.WriteByte((byte)type);
			ms.WriteByte(_version.major);
			ms.WriteByte(_version.minor);
			ms.WriteByte((byte)(frag.Length >> 8));
			ms.WriteByte((byte)frag.Length);
			ms.Write(frag, 0, frag.Length);
			offset += n;
			size -= n;
		} while (size > 0);
		return ms.ToArray();
	}

	public bool writeEncryptedHM(MemoryStream ms, HandshakeMessage message)
	{
		try
		{
			byte[] b = message.ToBytes();
			byte[] rec = encryptBytes(b, 0, b.Length, ContentType.handshake);
			ms.Write(rec, 0, rec.Length);
			return true;
		}
		catch (Exception ex)
		{
			if (_log != null) _log.wLog("[!][RecLayer][writeEncryptedHM] " + ex.ToString());
		}
		return false;
	}

	public void writeEncryptedCCSM(MemoryStream ms)
	{
		byte[] rec = encryptBytes(new byte[] { 1 }, 0, 1, ContentType.change_cipher_spec);
		ms.Write(rec, 0, rec.Length);
	}

	private byte[] protect(ContentType type, byte[] data, int offset, int size)
	{
		byte[] plain = new byte[size];
		Array.Copy(data, offset, plain, 0, size);
		if (_encryptor == null) return plain;
		byte[] mac = computeMac(_localMac, _localSeq++, type, plain, size);
		int bs = _encryptor.InputBlockSize;
		int padLen = bs - (size + mac.Length + 1) % bs;
		if (padLen == bs) padLen = 0;
		byte[] block = new byte[size + mac.Length + padLen + 1];
		Array.Copy(plain, 0, block, 0, size);
		Array.Copy(mac, 0, block, size, mac.Length);
		for (int i = size + mac.Length; i < block.Length; i++) block[i] = (byte)padLen;
		byte[] result = new byte[block.Length];
		_encryptor.TransformBlock(block, 0, block.Length, result, 0);
		return result;
	}

	/// <summary>
	/// Decrypts a record read from the wire with the remote state (a record before that is
	/// returned as it is); a bad length, padding or MAC throws BadRecordMac.
	/// </summary>
	public RecMessage decrypt(RecMessage record)
	{
		if (_decryptor == null) return record;
		byte[] data = record.byteData;
		int bs = _decryptor.InputBlockSize;
		int macLen = _remoteMac.HashSize / 8;
		if (data.Length == 0 || data.Length % bs != 0 || data.Length < macLen + 1)
			throw new SslException(ErrorEnum.BadRecordMac, "record length " + data.Length);
		byte[] plain = new byte[data.Length];
		int got = _decryptor.TransformBlock(data, 0, data.Length, plain, 0);
		if (got != data.Length)
			throw new SslException(ErrorEnum.DecryptionFailed, "decrypted " + got + " of " + data.Length + " bytes");
		int padLen = plain[plain.Length - 1];
		int size = plain.Length - padLen - 1 - macLen;
		bool ok = size >= 0;
		// TLS: every padding byte holds the padding length; SSL 3.0: shorter than a block
		for (int i = plain.Length - 1 - padLen; ok && i < plain.Length - 1; i++)
		{
			if (_version.minor > 0 && plain[i] != padLen) ok = false;
		}
		if (_version.minor == 0 && padLen >= bs) ok = false;
		if (ok)
		{
			byte[] mac = computeMac(_remoteMac, _remoteSeq++, record.contentType, plain, size);
			for (int i = 0; i < macLen; i++)
			{
				if (mac[i] != plain[size + i]) ok = false;
			}
		}
		if (!ok) throw new SslException(ErrorEnum.BadRecordMac, "bad record MAC or padding");
		byte[] content = new byte[size];
		Array.Copy(plain, 0, content, 0, size);
		record.replace_byteData(content);
		record.messageType = MessageType.PlainText;
		return record;
	}

	// MAC(seq + type [+ version] + length + data); SSL 3.0 has no version in it
	private byte[] computeMac(KeyedHashAlgorithm mac, ulong seq, ContentType type, byte[] data, int size)
	{
		MemoryStream ms = new MemoryStream();
		for (int i = 7; i >= 0; i--) ms.WriteByte((byte)(seq >> (i * 8)));
		ms.WriteByte((byte)type);
		if (_version.minor > 0)
		{
			ms.WriteByte(_version.major);
			ms.WriteByte(_version.minor);
		}
		ms.WriteByte((byte)(size >> 8));
		ms.WriteByte((byte)size);
		ms.Write(data, 0, size);
		return mac.ComputeHash(ms.ToArray());
	}

} /* class RecLayer */

} /* namespace SecOptions */
