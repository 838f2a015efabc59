/*
 * Models one record-layer message: content type, protocol version, 16-bit length and payload. It
 * is built either from parts or by parsing a 5-byte record header out of a buffer, and ToBytes
 * writes it back. The constructors and the replace and allocate methods keep length in step with
 * byteData, and isValid and isLength check that the two still agree. Alert payloads are read as a
 * level byte then a description byte.
 */
using System;
using System.Security.Cryptography;
using System.Net.Sockets;
using SecBase;

namespace SecShare
{
	public class RecMessage
	{
		public MessageType messageType;
		public ContentType contentType;
		public ProtocolVersion version;
		public ushort length;
		public byte[] byteData;

		public RecMessage(
			MessageType messageType, 
			ContentType contentType, 
			ProtocolVersion version,
			byte[] bytes)
		{
			this.messageType = messageType;
			this.contentType = contentType;
			this.version = version;
			if (bytes != null)
			{
				byteData = bytes;
			}
			else
			{
				byteData = new byte[0];
			}

			// A payload over 65535 bytes wraps in this cast, so length then disagrees with
			// byteData and isValid turns false.
			length = (ushort)byteData.Length;
		}

		public RecMessage(
			byte [] bytes,
			int offset)
		{
			if (bytes == null)
				throw new ArgumentNullException();

			if (offset < 0 || offset >= bytes.Length)
				throw new ArgumentException();

			// Parsed records are marked Encrypted. The payload is copied from offset+5, just past
			// the header, and the copy throws if fewer than length bytes follow it.
			messageType = MessageType.Encrypted; // denote that msg is encrypted (higher protocol)
			contentType = TLSPlaintext.get_contentType(bytes, offset);
			version = TLSPlaintext.get_protVersion(bytes, offset);
			length = (ushort)TLSPlaintext.getLength(bytes, offset);
			byteData = new byte[length];
			Array.Copy(bytes, offset + 5, byteData, 0, length);
		}

		public string get_conTypeStr
		{
			get
			{
				if (contentType == ContentType.alert)
				{
					return "Alert";
				}
				else if (contentType == ContentType.application_data)
				{
					return "ApplicationData";
				}
				else if (contentType == ContentType.change_cipher_spec)
				{
					return "ChangeCipherSpec";
				}
				else if (contentType == ContentType.handshake)
				{
					return "Handshake";
				}
				else
				{
					return "(???)";
				}
			}
		} // get_conTypeStr

		public string get_messTypeStr
		{
			get
			{
				if (messageType == MessageType.Encrypted)
				{
					return "Encrypted";
				}
				else if (messageType == MessageType.PlainText)
				{
					return "PlainText";
				}
				else
				{
					return "(???)";
				}
			}
		} // get_messTypeStr

		public void replace_byteData(byte[] data)
		{
			if (data != null)
			{
				byteData = data;
				length = (ushort)byteData.Length;
			}
			else
			{
				byteData = new byte[0];
				length = 0;
			}
		}

		public void allocate_byteData(int sz)
		{
			if (sz > 0)
			{
				byteData = new byte[sz];
				length = (ushort)sz;
			}
			else
			{
				byteData = new byte[0];
				length = 0;
			}
		}

		public void fillBy(byte[] decrypted)
		{
			// Copies exactly byteData.Length bytes, so the payload must be sized first, for
			// example with allocate_byteData; a shorter source array throws.
			Array.Copy(decrypted, 0, byteData, 0, byteData.Length);
		} // fillBy

		public byte[] ToBytes()
		{
			byte[] data = new byte[byteData.Length + 5];

			data[0] = (byte)contentType;
			data[1] = version.major;
			data[2] = version.minor;
			// The length goes out big-endian, so 300 gives 0x01, 0x2C; the body copied after it is
			// byteData.
			data[3] = (byte)(length / 256);
			data[4] = (byte)(length % 256);

			Array.Copy(byteData, 0, data, 5, byteData.Length); 
			return data;
		} // ToBytes

		public bool isValid
		{
			get
			{
				if (length == byteData.Length) return true;
				return false;
			}
		} // isValid

		public bool isLength(int len)
		{
			if (length != byteData.Length) return false;
			if (length != len) return false;
			if (byteData.Length != len) return false;
			return true;
		} // isLength

		public AlertLevel alertLevel
		{
			get
			{
				// Alert fields are payload bytes 0 and 1; a payload shorter than that throws.
				AlertLevel lvl = (AlertLevel)byteData[0];
				return lvl;
			}
		} // alertLevel

		public ErrorEnum alertDescription
		{
			get
			{
				ErrorEnum err = (ErrorEnum)byteData[1];
				return err;
			}
		} // alertDescription

	} // RecMessage

} // Namespace
