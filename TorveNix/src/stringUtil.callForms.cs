using System ;

namespace TorveNix {
public partial class StringUtil
{
	/// <summary>
	/// LIFO names a list used as a stack of keys; the list itself keeps the insertion order.
	/// </summary>
	public enum StringUtilCategory {
		Normal = 0 ,
		LIFO   = 1
	}

	// 新規リスト (null, 0) と同じ
	public StringUtil() : this( null, 0 ) {
	}
	public StringUtil( StringUtil prev, StringUtilCategory category ) : this( prev, 0 ) {
	}

	// インデクサの明示形
	public string get_Item( int key ) {
		return this[ key ] ;
	}
	public void set_Item( int key, string value ) {
		this[ key ] = value ;
	}

	public int add_nM( string str ) {
		return add( str ) ;
	}

	// 改行で連結
	public string connectedValue() {
		return get_connectedValue( "\r\n" ) ;
	}

	/// <summary>
	/// Splits the bytes from offs up to (not including) endPos at each lit, decodes each piece
	/// with encType and adds it. An empty piece adds regNullStr when regNull. True when the data
	/// ends with lit.
	/// </summary>
	public bool split_byCode( string encType, byte[] src, int offs, int endPos, byte[] lit, int litLen, bool regNull, string regNullStr ) {
		if (src == null || lit == null || litLen < 1) {
			return false ;
		}
		if (endPos < 0 || endPos > src.Length) {
			endPos = src.Length ;
		}
		byte[] key = KjByte.resizeData( lit, litLen, false ) ;
		int cur = offs ;
		while (cur < endPos) {
			int pos = KjByte.IndexOf( src, key, cur, endPos ) ;
			if (pos < 0) {
				add( ByteConv.other2Uni_byCount( encType, src, cur, endPos-cur ) ) ;
				return false ;
			}
			if (pos == cur) {
				if (regNull) {
					add( regNullStr ) ;
				}
			} else {
				add( ByteConv.other2Uni_byCount( encType, src, cur, pos-cur ) ) ;
			}
			cur = pos + litLen ;
		}
		return cur == endPos && endPos > offs ;
	}
}
}
