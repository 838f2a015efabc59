/*
 * Holds an address range as two uint bounds plus a name and flag value. It is built from a dotted
 * string parsed by TripleUint or from numbers, and the constructors keep Ip0 no greater than Ip1.
 * An Ip0 of 0 marks a failed parse. convertNetRange narrows a wide range to the 256-address block
 * holding a given address; other ranges come back as copies.
 */
using TorveNix;

namespace RalleNex {
	//IP情報
	public class	NetInfo	{
		public uint		Ip0;
		public uint		Ip1;
		public string	NetName;	//ネットワーク名
		public int		Attrib;		//属性(フラグ)

		/// <summary>
		/// If parsing gives null, or rt is neither 1 nor 2, the fields keep zero and null, so
		/// isError is true.
		/// </summary>
		public NetInfo(string net_range,string name,int attrib)	{
			int			rt;
			uint[]		r	= TripleUint.dotStringToUint(net_range,out rt);

			if (r == null)	{
				Ip0		= 0;
				Ip1		= 0;
				NetName	= null;
				Attrib	= 0;
			}
			else if (rt == 1)	{
				Ip0		= r[0];
				Ip1		= r[0];
				NetName	= name;
				Attrib	= attrib;
			}
			else if (rt == 2)	{
				// The bounds are swapped so that Ip0 is never above Ip1.
				if (r[0] > r[1])	{
					uint		tmp;				
					tmp		= r[0];
					r[0]	= r[1];
					r[1]	= tmp;
				}				
				Ip0			= r[0];
				Ip1			= r[1];
				NetName		= name;
				Attrib		= attrib;
			}
		}

		public NetInfo(uint ip0,uint ip1,string name,int attrib)	{

			if (ip0 > ip1)	{
				uint		tmp;				
				tmp		= ip0;
				ip0		= ip1;
				ip1		= tmp;
			}				

			Ip0			= ip0;
			Ip1			= ip1;
			NetName		= name;
			Attrib		= attrib;
		}

		public NetInfo(uint ip,string name,int attrib) : this(ip,ip,name,attrib)	{
		}

		public NetInfo duplicate()	{
			NetInfo		ni	= new NetInfo(Ip0,Ip1,NetName,Attrib);

			return ni;
		}

		public bool	isSingle	{
			get	{
				if (Ip0 == Ip1)	return true;
				return false;
			}
		}

		public bool	isError	{
			get	{
				if (Ip0 == 0)	return true;
				return false;
			}
		}

		//IPを保持するネットワークレンジに変換する
		//取得に失敗したらNULLを返す
		public NetInfo	convertNetRange(string ip_str)	{
			uint		ip	= toUint(ip_str);

			// toUint returns 0 when parsing fails.
			if (ip == 0)	return null;

			return convertNetRange(ip);
		}

		public bool	isWideRange	{
			get	{
				if (isError)		return false;
				if ((Ip1 - Ip0) < wideRangeLimit)	return false;

				return true;
			}
		}

		//IPを保持するネットワークレンジに変換する
		//(セッションごとに差し替えれば良いので
		// 垂れ流して良い)
		public NetInfo	convertNetRange(uint ip)	{
			try	{
				if (isError)		return duplicate();
				if ((Ip1 - Ip0) < wideRangeLimit)	return duplicate();

				uint	nip0	= (ip &0xffffff00);
				uint	nip1	= nip0 | 0x000000ff;

				if (nip0 < Ip0)	nip0	= Ip0;
				if (nip1 > Ip1)	nip1	= Ip1;

				NetInfo	ni	= new NetInfo(nip0,nip1,NetName,Attrib);

				return ni;
			}	catch	{
			}

			return	duplicate();
		}

		public string	Ip0_string	{
			get	{
				return	TripleUint.toDotString(Ip0);
			}
		}

		public string	Ip1_string	{
			get	{
				return	TripleUint.toDotString(Ip1);
			}
		}

		public string	netRangeString(string s)	{

			if (isSingle){
				return	Ip0_string;
			}

			return	(Ip0_string + s + Ip1_string);
		}

		//文字列をレンジに格納(単一も格納する)
		public	static	uint[]	toNetRange(string ip0,string ip1)	{
			int			rt;
			uint[]		r0	= TripleUint.dotStringToUint(ip0,out rt);
			// rt is overwritten, and only the first value of each parse is kept.
			uint[]		r1	= TripleUint.dotStringToUint(ip1,out rt);

			if ((r0 == null) || (r1 == null))	{
				return null;
			}

			uint[]		r	= new uint[2];

			r[0]	= r0[0];
			r[1]	= r1[0];

			return r;
		}

		//IPデータの変換
		public	static	uint	toUint(string ip)	{
			int			rt;
			uint[]		r	= TripleUint.dotStringToUint(ip,out rt);

			if (r == null)	return 0;

			return r[0];
		}

		public	static	int	 wideRangeLimit	= 4096;
	}
}
