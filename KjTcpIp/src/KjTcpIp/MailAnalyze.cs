/*
 * Parses one raw mail message, read from a file or passed as a byte array, into a header and a
 * list of body blocks, and decodes each block into a work file or an in-memory text. A constructor
 * loads and trims the data and may strip POP3 dot framing. analyze() then splits the body at the
 * MIME boundary, fills the per-block parallel arrays through decode_parts, and builds child
 * MailAnalyze instances for nested multipart and inline message/rfc822 blocks. Getters read those
 * arrays, so they return null or defaults until analyze() has run, and Dispose deletes the work
 * files. Static helpers test files for mail headers, map content types to file extensions and
 * write MIME part headers.
 */
using TorveNix;
using System;
using System.Text;

namespace KjTcpIp
{
	/// <summary>MailAnalyze の概要の説明です。</summary>
	public class MailAnalyze
	{
		/// <summary>
		/// Counter shared by every instance. get_seqNum_and_Inc hands it out as each instance's
		/// _myNumber, which tags log lines and work file names ("M" plus the number).
		/// </summary>
		private static int _seqNum = 0;
		/// <summary>
		/// Guards _seqNum. It stays null until init_seqNum runs, and while it is null
		/// get_seqNum_and_Inc returns -1, so every instance built before that call gets the number
		/// -1.
		/// </summary>
		private static System.Threading.Mutex _seqNumMtx = null;
		/// <summary>
		/// Set by the constructors when the data is treated as POP3 output that ends with a ".\r\n"
		/// line and has dot-stuffed lines.
		/// </summary>
		private bool _withDot = false;
		private int _myNumber;
		private string _baseDir;
		/// <summary>
		/// Raw message bytes. Only the first _origLen bytes are valid, because the constructors can
		/// shorten the data without reallocating it.
		/// </summary>
		private byte[] _orig = null;
		/// <summary>
		/// Count of valid bytes in _orig. Trimming of leading whitespace and of the trailing dot
		/// line lowers this value, so code must read _origLen rather than _orig.Length.
		/// </summary>
		private int _origLen;
		/// <summary>
		/// Path of the source file. It is null when the instance was built from a byte array.
		/// </summary>
		private string _orig_fname = null;
		/// <summary>
		/// Header lines of the top-level message, one entry per logical line with continuation
		/// lines folded in. It stays null until analyze_headerOnly succeeds.
		/// </summary>
		private StringUtil _header = null;
		private int _headerLines = 0;
		/// <summary>
		/// _error is set on any failure and _errorNo says where: 1 null file name, 2 missing file,
		/// 3 read failure, 4 no data left, 10 no header, and 23 to 25 for multipart failures in
		/// analyze.
		/// </summary>
		private bool _error = false;
		private int _errorNo = 0;
		private DbgLog _log = null;
		private string _boundary = null;
		/// <summary>
		/// Line break byte sequence detected from the message. It is used to split header lines, to
		/// find the blank line after the header and to strip line breaks before base64 decoding.
		/// </summary>
		private byte[] _crlfCode;
		private string _crlfString;
		/// <summary>
		/// Paths listed here are deleted by Dispose.
		/// </summary>
		private StringUtil _trash = new StringUtil();

		/// <summary>
		/// Number of live blocks, -1 until analyze runs. mailBlock_delete lowers it without
		/// shrinking the arrays, so only indexes below BlockLength are valid, even where the arrays
		/// are longer.
		/// </summary>
		private int _block_length;
		/// <summary>
		/// Block headers, one entry per block. The entry is null for a block whose data had no
		/// recognisable header line.
		/// </summary>
		private StringUtil[] _multi = null;
		private BindataUtil _multiBody = new BindataUtil();
		/// <summary>
		/// Decoded result of each block: either a work file path or "/Text/" followed by the
		/// decoded text. Every reader checks for that six-character prefix.
		/// </summary>
		private string[] _multiBodyDecodeFile = null;
		/// <summary>
		/// Size of each decoded result. It holds the character count for "/Text/" entries, the
		/// written size for files, and -1 when there is no result.
		/// </summary>
		private int[] _multiBodyDecodeSize = null;
		private string[] _multiBodyContenType = null;
		private string[] _multiBodyContenName = null;
		/// <summary>
		/// Child analyses for blocks that hold a nested multipart or an inline message/rfc822. The
		/// entry is null for every other block.
		/// </summary>
		private MailAnalyze[] _multiBodyInstance = null;
		/// <summary>
		/// Raw blocks split at the boundary. It is only created by a multipart analyze, which is
		/// what isMultipart reports.
		/// </summary>
		private BindataUtil HBblocks = null;
		public int BlockLength { get { return _block_length; } }

		public bool isMultipart
		{
			get
			{
				// HBblocks is assigned only in the multipart branch of analyze, so a single-part
				// mail or an unanalysed instance reports false.
				if (HBblocks == null)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}

		public static void init_seqNum(int seq)
		{
			// A new mutex is created on each call, and the counter is then set under it. Call this
			// before building instances, or they all get -1 as their number.
			_seqNumMtx = new System.Threading.Mutex();
			_seqNumMtx.WaitOne();
			_seqNum = seq;
			_seqNumMtx.ReleaseMutex();
		}
		public static int get_seqNum_and_Inc()
		{
			// Returns the current number and advances the counter. For example, after
			// init_seqNum(100) the first call returns 100 and the next returns 101.
			if (_seqNumMtx == null)
			{
				return -1;
			}

			int retv;
			_seqNumMtx.WaitOne();
			retv = _seqNum;
			_seqNum++;
			_seqNumMtx.ReleaseMutex();
			return retv;
		}


		/// <summary>行頭のドットキャラクタを除去</summary>
		public unsafe void _dotCut(byte[] src, int srcLen, out byte[] dst, out int dstLen)
		{
			// Copies src into dst and drops every '.' that directly follows a CR or LF byte, which
			// undoes POP3 dot-stuffing. dst is allocated at srcLen bytes, so dstLen never exceeds
			// srcLen. Example: "a\r\n..b" becomes "a\r\n.b", because only the first dot follows a
			// line break.
			int srcidx;
			dst = new byte[srcLen];
			dstLen = 0;
			fixed(byte* srcPtr = src, dstPtr = dst)
			{
				for (srcidx = 0; srcidx < srcLen; srcidx++)
				{
					if (srcPtr[srcidx] == '.')
					{
						// A '.' at offset 0 has no preceding byte to test, so it is kept.
						if (srcidx == 0)
						{
							dstPtr[dstLen] = srcPtr[srcidx];
							dstLen++;
						}
						else if (srcPtr[srcidx - 1] != 13 && srcPtr[srcidx - 1] != 10)
						{
							dstPtr[dstLen] = srcPtr[srcidx];
							dstLen++;
						}
					}
					else
					{
						dstPtr[dstLen] = srcPtr[srcidx];
						dstLen++;
					}
				}
			}

		}
		public bool WithDot{ get { return _withDot; } }

		/// <summary>
		/// UNKNOWN and MAY_BE_DOT_STUFFING carry the same value as AutoDetect, and body, PUT_HIRUNE
		/// and off carry the same value as No. A switch on this enum therefore sees only three
		/// distinct values.
		/// </summary>
		public enum DotMode : byte { No = 0, Yes = 1, AutoDetect = 2,
			UNKNOWN = AutoDetect, MAY_BE_DOT_STUFFING = AutoDetect, body = No, PUT_HIRUNE = No, off = No };

		/// <summary>コンストラクタ(ドットの有無は自動判定)</summary>
		public MailAnalyze(bool headerOnly, string base_dir, string fromFile)
			: this(headerOnly, base_dir, fromFile, DotMode.AutoDetect)
		{
		}


		///<summary>コンストラクタ
		///<para>fromFile:本文。</para>
		///<para>withDotMode:終端にドットキャラクタがあるかどうか（POP3プロトコル読み込みの場合に付加）</para>
		///</summary>
		public MailAnalyze(bool headerOnly, string base_dir, string fromFile, DotMode withDotMode)
		{
			// Each early return below leaves _error set and skips the sequence number, so a failed
			// instance keeps _myNumber 0 and _block_length 0.
			_baseDir = base_dir;
			_error = false;
			if (fromFile == null)
			{
				_errorNo = 1;
				_error = true;
				return;
			}

			_orig_fname = fromFile;
			// The file is read through KjLog. Whether it exists is checked first so that a missing
			// file gives error 2 rather than a read failure.
			KjLog orig_kjLog = new KjLog(fromFile, false);
			if (!orig_kjLog.isExists())
			{
				_errorNo = 2;
				_error = true;
				return;
			}

			_orig = null;
			_origLen = 0;
			if (!orig_kjLog.readBinData(-1, ref _orig, out _origLen))
			{
				_errorNo = 3;
				_error = true;
				return;
			}
			orig_kjLog.Close();


			// indexOutOf finds the first byte that is not CR, LF, tab or space. Example: data
			// starting "\r\n From:" gives idx 3, so the bytes are shifted left by 3 in place and
			// _origLen drops by 3.
			int idx = KjByte.indexOutOf(_orig, 0, _origLen, "\r\n\t ");
			if (idx > 0)
			{
				// 仕様(製造ミス!?)： メールのＲＦＣの文法規則では先頭に
				// スペースやタブがあってはならない筈のところ、
				//_origファイル中のメール本文上、なぜか先頭行に行頭スペースやタブ文字列
				//を差していることがある、この場合は先頭の空白類をカットする。
				Array.Copy(_orig, idx, _orig, 0, _origLen - idx);
				_origLen -= idx;
			}

			// _withDot is on when the caller says Yes, or, under AutoDetect, when the data starts
			// with "+ok" ignoring case, which is the POP3 success reply line.
			_withDot = false;
			//	POP3プロトコルから読込んだものであることの事前明示がない場合は、なんとか自力解析を試みる:
			//  明示的に設定されている場合は、それには従う:

			if (withDotMode == DotMode.AutoDetect && KjByte.isStartsWith_igC(_orig, _origLen, 0, "+ok"))
			{
				_withDot = true;
			}
			if (withDotMode == DotMode.Yes)
			{
				_withDot = true;
			}
			// Trailing empty lines are removed two bytes at a time until the ".\r\n" terminator is
			// found, which is cut off and ends the loop. Example: "body\r\n.\r\n\r\n" loses "\r\n"
			// first and then ".\r\n", leaving "body\r\n". Data that does not end in CRLF stops the
			// loop unchanged.
			while (_withDot)
			{
				if (!KjByte.RevEquals(_orig, _origLen, "\r\n"))
				{
					break;
				}
				if (KjByte.RevEquals(_orig, _origLen, ".\r\n"))
				{
					_origLen -= 3;
					break;
				}
				_origLen -= 2;
			}

			// Data reduced to nothing by the trimming above counts as error 4.
			if ((_orig == null) || (_origLen < 1))
			{
				_errorNo = 4;
				_error = true;
				return;
			}
			// The line break code is detected once, here, and reused by every later split,
			// including those made for child blocks.
			_crlfCode = KjByte.get_CRLFbyteCode(_orig);
			_crlfString = ByteConv.Ascii2Uni(_crlfCode);


			// Dot-unstuffing runs only when the body will be parsed. A header-only instance keeps
			// the bytes as they were read.
			if (!headerOnly)
			{
				if (_withDot)
				{
					byte[] data;
					int dataLen;
					_dotCut(_orig, _origLen, out data, out dataLen);
					_orig = data;
					_origLen = dataLen;
				}
			}


			// A sequence number is taken only by an instance that loaded its data successfully.
			_myNumber = get_seqNum_and_Inc();

			// State is reset for analyze. A block length of -1 marks "not analysed yet" for every
			// getter.
			_block_length = -1;
			_multi = null;
			_log = null;
			_header = null;
			_headerLines = 0;
			_boundary = null;
		}

		///<summary>コンストラクタ2
		///<para>binData:バイナリのメールデータ</para>
		///<para>binDataSz:バイナリサイズ</para>
		///<para>withDotMode:終端にドットキャラクタがあるかどうか（POP3プロトコル読み込みの場合に付加）</para>
		///</summary>
		public MailAnalyze(bool headerOnly, string base_dir, byte[] binData, int binDataSz, DotMode withDotMode)
		{
			// Same steps as the file constructor, but the data comes from the caller.
			_baseDir = base_dir;
			_error = false;

			_orig_fname = null;
			// The caller's array itself is stored, not a copy. The leading-whitespace shift below
			// therefore rewrites the caller's bytes in place.
			_orig = binData;
			_origLen = binDataSz;

			int idx = KjByte.indexOutOf(_orig, 0, _origLen, "\r\n\t ");
			if (idx > 0)
			{
				//仕様(製造ミス!?)： メールのＲＦＣの文法規則では先頭に
				//スペースやタブがあってはならない筈のところ、
				//_origファイル中のメール本文上、なぜか先頭行に行頭スペースやタブ文字列
				//を差していることがある、この場合は先頭の空白類をカットする。
				Array.Copy(_orig, idx, _orig, 0, _origLen - idx);
				_origLen -= idx;
			}

			_withDot = false;
			//	POP3プロトコルから読込んだものであることの事前明示がない場合は、なんとか自力解析を試みる:
			//  明示的に設定されている場合は、それには従う:

			if (withDotMode == DotMode.AutoDetect && KjByte.isStartsWith_igC(_orig, _origLen, 0, "+ok"))
			{
				_withDot = true;
			}
			if (withDotMode == DotMode.Yes)
			{
				_withDot = true;
			}
			while (_withDot)
			{
				if (!KjByte.RevEquals(_orig, _origLen, "\r\n"))
				{
					break;
				}
				if (KjByte.RevEquals(_orig, _origLen, ".\r\n"))
				{
					_origLen -= 3;
					break;
				}
				_origLen -= 2;
			}

			// A null or fully trimmed array gives error 4, as in the file constructor.
			if ((_orig == null) || (_origLen < 1))
			{
				_errorNo = 4;
				_error = true;
				return;
			}
			_crlfCode = KjByte.get_CRLFbyteCode(_orig);
			_crlfString = ByteConv.Ascii2Uni(_crlfCode);

			if (!headerOnly)
			{
				if (_withDot)
				{
					byte[] data;
					int dataLen;
					_dotCut(_orig, _origLen, out data, out dataLen);
					_orig = data;
					_origLen = dataLen;
				}
			}


			// As in the file constructor, the number is taken only after the data passed the
			// checks.
			_myNumber = get_seqNum_and_Inc();

			_block_length = -1;
			_multi = null;
			_log = null;
			_header = null;
			_headerLines = 0;
			_boundary = null;
		}


		/// <summary>
		/// The finalizer runs Dispose, so work files are removed even if the owner never disposes.
		/// The _disposed flag makes any second call return at once.
		/// </summary>
		~MailAnalyze()
		{
			Dispose();
		}

		public string get_orig_fname()
		{
			return _orig_fname;
		}


		public bool isError { get { return _error; } }

		/// <summary>エラー番号を返す.</summary>
		public int getErrorNo()
		{
			return _errorNo;
		}

		public int get_myNumber()
		{
			return _myNumber;
		}


		/// <summary>
		///mailBlockの指定のインデックス解析の結果あったファイルの長さを返す。
		///<para>エラー、又は解析未了の場合は(-1)を返す。</para>
		///</summary>
		public int getSize_decodedData(int idx)
		{
			// Returns -1 for an index at or beyond BlockLength, or for a block with no decoded
			// result. Otherwise it returns the recorded size, which counts characters for "/Text/"
			// entries.
			if (BlockLength <= idx)
			{
				return -1;
			}
			if (_multiBodyDecodeFile[idx] == null)
			{
				return -1;
			}
			return _multiBodyDecodeSize[idx];
		}

		/// <summary>
		///mailBlockの指定のインデックスの解析の結果あった、デコードされたファイル名を返す。
		///（エラー、又は解析未了の場合はnull）
		///</summary>
		public string getFilename_decodedData(int idx)
		{
			if (BlockLength <= idx)
			{
				return null;
			}

			if (idx < 0)
			{
				return null;
			}
			// A recorded size below 1 counts as no result, so an empty decoded text also gives
			// null. A non-null result may be a path or "/Text/" text, and callers must test for
			// the prefix.
			if (getSize_decodedData(idx) < 1)
			{
				return null;
			}
			return _multiBodyDecodeFile[idx];
		}

		/// <summary>mailBlockの指定のインデックスのデコード結果を指定のファイルに保存する。
		///<para>デコード結果が無い場合はfalseを返す</para>
		///</summary>
		public bool saveDecodedContents(int idx, string fname)
		{
			// Returns false for an out-of-range index and for a block with no result or an empty
			// one.
			if (BlockLength <= idx)
				return false;
			if (idx < 0)
				return false;
			if (getSize_decodedData(idx) < 1)
				return false;

			if (_multiBodyDecodeFile[idx] == null)
			{
				return false;
			}
			// In-memory text is written to fname as UTF-8 with its six-character "/Text/" prefix
			// removed. A decoded file is copied instead, with the overwrite flag on.
			if (_multiBodyDecodeFile[idx].StartsWith("/Text/"))
			{
				KjLog k = new KjLog( fname , true ) ;
				k.writeText_openAfresh("UTF-8", true);
				k.writeText_noCRLF(_multiBodyDecodeFile[idx].Substring(6));
				k.Close() ;
				k = null ;
				return true;
			}
			else
			{
				// A null return from copyFileAtoB is treated as a failed copy.
				if (KjFile.copyFileAtoB(_multiBodyDecodeFile[idx], fname, true) == null)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		///指定のインデックスの添付メール(message/rfc822等)を解析したMailAnalyzeインスタンスを返す。
		///(エラー、又は解析未了の場合、null)
		///</summary>
		public MailAnalyze getMailInstance(int idx)
		{
			// A non-null instance exists only for blocks that decode_parts handed to resolv_IREKO
			// or resolv_INLINE.
			if (BlockLength <= idx)
			{
				return null;
			}
			if (idx < 0)
			{
				return null;
			}
			return _multiBodyInstance[idx];
		}

		/// <summary>
		///mailBlockの指定のインデックスの解析の結果得られたファイル名を返す
		/// （エラー、又は解析未了の場合、null）
		///</summary>
		public string get_cTypeName(int idx)
		{
			if (BlockLength <= idx)
			{
				return null;
			}
			// Holds the sanitised attachment name from get_cNameAndExtension, or null for blocks
			// that were resolved into child instances.
			return _multiBodyContenName[idx];
		}

		/// <summary>分析して得られたヘッダデータのコピーを戻す</summary>
		public StringUtil duplicate_header()
		{
			// The header is copied into a new StringUtil, so changes to the result do not touch
			// _header. The result is null, and a log line is written, before analysis.
			if (_header != null)
			{
				StringUtil out1 = new StringUtil();
				_header.append_NNM_Into(ref out1, false);
				return out1;
			}
			eLog("[duplicate_header] _header null", null);
			return null;
		}


		/// <summary>
		///メールのヘッダ部のみの解析
		///</summary>
		public bool analyze_headerOnly(out byte[] bData, out int bDataLen)
		{
			string MSG = "[analyze_headerOnly]";

			// A constructor failure is reported here without trying to parse, and the out
			// parameters get an empty array.
			if (_error)
			{
				eLog(MSG + " Flag _error is true. No=" + _errorNo, null);

				bData = new byte[0];
				bDataLen = 0;
				return false;
			}

			// The header is cut in loose mode from the whole message. bData receives the bytes
			// after the first blank line, or null when there is none but the data still looks like
			// a header.
			_headerLines = 0;
			_header = this.extract_Header(_orig, _origLen, false, out bData, out bDataLen);
			if (_header == null)
			{
				eLog(MSG + " extract_Header()がnullを返した", null);
				_error = true;
				_errorNo = 10;
				bData = new byte[0];
				bDataLen = 0;
				return false;
			}
			// repl_quasiConType must run after _header is set, and before analyze reads the
			// Content-Type boundary.
			_headerLines = _header.count();
			this.repl_quasiConType();
			// A null body becomes an empty array, so analyze can always wrap bData.
			if (bData == null)
			{
				log(MSG + " null回避します...");
				bData = new byte[0];
				bDataLen = 0;
			}
			return true;
		}

		/// <summary>
		/// Replaces the Content-Type line with the X-Quasi-Content-Type line when both exist,
		/// unless the current type is message/partial. Cutting 8 characters turns
		/// "X-Quasi-Content-Type: a/b" into "Content-Type: a/b". Returns true only when a line was
		/// replaced.
		/// </summary>
		private bool repl_quasiConType()
		{
			int[] idxsOut = null;
			string qstr = null;
			int qct = _header.getIndex_cmp("X-Quasi-Content-Type:", StringUtil.cmpMode.UpperLower_insensitiveCase, ref idxsOut, ref qstr);
			//X-Quasi-Content-Typeが無い
			if (qct == _header.NullIndex)
			{
				return false;
			}

			// idxsOut is passed by ref, so it is cleared before the second lookup.
			idxsOut = null;
			string str = null;
			int ct = _header.getIndex_cmp("Content-Type:", StringUtil.cmpMode.UpperLower_insensitiveCase, ref idxsOut, ref str);
			if (ct == _header.NullIndex)
			{
				return false;
			}
			// The value after the first ':' is taken with leading blanks and tabs removed, so the
			// message/partial test matches on the type name.
			KjString kj = new KjString(str);
			if (kj.Divide(":"))
			{
				kj.useLatter();
			}
			kj.TrimStart(new char[] { ' ', '\t' });
			if (kj.StartsWith_igC("message/partial"))
			{
				return false;
			}
			qstr = qstr.Substring(8);
			return _header.replaceOne(ct, qstr);
		}

		/// <summary>
		///メールの解析。
		///generateされたあとこのインスタンスメソッドをコールすると
		///メールのヘッダ部や添付ファイルに解析された情報が得られる
		///</summary>
		public bool analyze()
		{
			string MSG = "[analyze]";
			log(MSG + KjString.str_Enter);

			byte[] bData;
			int bDataLen;
			// A failure here is reported as false only when _error was set. Otherwise analysis
			// goes on with an empty body.
			if (analyze_headerOnly(out bData, out bDataLen))
			{
				log(MSG + " Got bodyParts, length=" + bDataLen);
			}
			else
			{
				if (_error)
					return false ;
				log(MSG + " bodyParts is null");
			}
			// The boundary parameter is read from the top-level Content-Type line.
			_boundary = get_headerStr("content-Type", "boundary", false);
			if (_boundary != null)
			{
				KjByte kjb = new KjByte(bData, bDataLen);
				// A declared boundary is kept when the closing marker "--b--" is present, or,
				// failing that, when at least one inner marker "\r\n--b\r\n" is present. Otherwise
				// the message is treated as single-part.
				if (kjb.indexOf("--" + _boundary + "--") < 0)
				{
					if (_log != null)
					{
						log(MSG + " MultiPartMessage終端マーカが検出できません!");
					}

					//中間にマーカの存在がある場合はマルチパートとして扱う
					if (kjb.indexOf("\r\n--" + _boundary + "\r\n") < 0)
					{
						_boundary = null;
					}
					else
					{
						if (_log != null)
						{
							log(MSG + " 中間マーカがあります、MultiPartMessageとして強制解析します");
						}
					}
				}
			}
			if (_boundary == null)
			{
				log(MSG + " Not MultiPartMail");

				// 非MultiPartメールは、単一パートメールとして取扱う。
				// なお、ヘッダはblock[0]となる。
				_block_length = 1;

				// A single-part message gets one block. Its header is the top-level header itself,
				// not a copy, and its body is the whole body.
				_multi = new StringUtil[1];
				_multiBodyDecodeFile = new string[1];
				_multiBodyDecodeSize = new int[1];
				_multiBodyContenType = new string[1];
				_multiBodyContenName = new string[1];
				_multiBodyInstance = new MailAnalyze[1];
				_multiBodyInstance[0] = null;

				// _multi[0] and _header are the same object, so editing one changes the other.
				_multi[0] = _header;

				#region  Body部を取得
				if (_multiBody == null)
				{
					eLog(MSG + " _multiBody is null", null);
					return false;
				}

				_multiBody.putDirectNS_nM(0, bData, bDataLen);
				#endregion

				//デコード処理
				decode_parts(0, _baseDir);
			}
			else
			{

				#region マルチパートメールの__Block__毎のパース

				// From here on _boundary holds the marker form "--b". get_boundary returns that
				// form after a multipart analyze.
				_boundary = "--" + _boundary;

				byte[] tmp1 = null;
				byte[] tmp2 = null;
				byte[] boundaryAsciiCode;
				boundaryAsciiCode = ByteConv.ToAscii(_boundary + "--");

				// Only the bytes before the closing marker are split. If no closing marker exists,
				// a copy of the whole body is used instead.
				if (!KjByte.divideBy(bData, bDataLen, boundaryAsciiCode, ref tmp1, ref tmp2))
				{
					log(MSG + " Broken MultiPartFile (No Last boundary).");
					tmp1 = KjByte.resizeData(bData, bDataLen, true);

				}
				if (tmp1 == null)
				{
					log(MSG + " Broken MultiPartFile (No Contents).");
					// マルチパートだけど中身がない奴
					_errorNo = 23;
					_error = true;
					return false;
				}

				log(MSG + " analyzing Multiparts...");
				HBblocks = new BindataUtil();
				HBblocks.Log = _log;

				// Blocks are split at "--b" followed by the message's line break. Blocks that end
				// up with no Content-Type are removed later by delete_unknownBlocks.
				HBblocks.split_byString(tmp1, _boundary + _crlfString, -1);
				int blks;
				int i;
				blks = HBblocks.count();
				// One trailing CRLF per block is removed, which is the line break just before the
				// next marker.
				for(i = 0; i < blks; i++)
				{
					if(HBblocks.isEndsWith(i, "\r\n"))
					{
						HBblocks.TrimEnds(i, 2);
					}
				}

				log(MSG + " HBblocks is set, total MULTIPART counts=" + blks);

				if (blks < 1)
				{
					_errorNo = 24;
					_error = true;
					return false;
				}

				// Every per-block array is sized to the block count, and index i refers to the
				// same block in each of them.
				_block_length = blks;
				_multi = new StringUtil[blks];
				_multiBodyDecodeFile = new string[blks];
				_multiBodyDecodeSize = new int[blks];
				_multiBodyContenType = new string[blks];
				_multiBodyContenName = new string[blks];
				_multiBodyInstance = new MailAnalyze[blks];
				// _multiBody is created with the field and is not reassigned in this class, so
				// this branch sets error 25 only if that changes.
				if (_multiBody == null)
				{
					eLog(MSG + " _multiBody is null", null);
					_errorNo = 25;
					_error = true;
					return false;
				}

				byte[] dat;
				int datLen;
				byte[] bodyParts ;
				int bodyPartsLen ;
				for (i = 0; i < blks; i++)
				{
					string MSG2 = "[analyze][mul][Loop " + i + "/" + (blks - 1) + "] ";
					_multiBodyInstance[i] = null;

					log(MSG2 + "Lets extract_Header()...");
					dat = null;
					datLen = HBblocks.getBindata(i, ref dat);
					bodyParts = null;
					// Strict mode: a block whose first non-empty line lacks ':' gets a null
					// header, and its whole data becomes the body.
					_multi[i] = this.extract_Header(dat, datLen, true, out bodyParts, out bodyPartsLen);
					if (_multi[i] == null)
					{
						log(MSG2 + "null _multi[" + i + "] detected. (No Header)");
					}
					if (bodyParts == null)
					{
						log(MSG2 + "null bodyParts is returned by extract_Header().");
					}

					// The body is stored even when the header is null, so decode_parts can still
					// handle the block as untyped text.
					_multiBody.putDirectNS_nM(i, bodyParts, bodyPartsLen);

					log(MSG2 + "_bData(Body部、Length=" + bodyPartsLen + ") is registed in _multiBody(" + i + ").");

					// Decoding runs in block order, and for nested parts it may build a child
					// instance.
					decode_parts(i, _baseDir);
					log(MSG2 + "decode_parts() DONE.");
				}
				#endregion __Block__

				// Deletion waits until all blocks are decoded, because it shifts later blocks down
				// and would change the indexes that decode_parts used.
				delete_unknownBlocks();
			}
			return true;
		}

		public void delete_unknownBlocks()
		{
			// Finds the first block with no Content-Type and deletes it. The scan then restarts,
			// because deletion shifts later blocks down. Example: types [none, text/plain, none]
			// delete index 0, then index 1, and the result is [text/plain].
			log("[delete_unknownBlocks] enter...");
			while (true)
			{
				int i;
				int cnt = BlockLength;
				int idx = -1;
				for (i = 0; i < cnt; i++)
				{
					if (get_cType(i, null) == null)
					{
						idx = i;
						break;
					}
				}
				if (idx == -1)
				{
					return;
				}
				mailBlock_delete(idx);
			}
		}

		private void delete_multiBodyDecodeFile(int index)
		{
			// Drops a block's decoded result. Work files are deleted from disk, while "/Text/"
			// entries are only dropped from memory. An empty slot makes StartsWith throw, and the
			// catch only logs it, leaving the slot as it was.
			string MSG = "[delete_multiBodyDecodeFile][" + index + "]";
			try
			{
				if (_multiBodyDecodeFile == null)
				{
					return;
				}
				if (_multiBodyDecodeFile.Length <= index)
				{
					return;
				}
				if (_multiBodyDecodeFile[index].StartsWith("/Text/"))
				{
					log(MSG + " Delete /Text/");
				}
				else
				{
					log(MSG + " Delete file \"" + _multiBodyDecodeFile[index] + "\"");
					KjFile.Delete(_multiBodyDecodeFile[index]);
				}
				// Only a successful removal marks the slot empty, with size -1.
				_multiBodyDecodeFile[index] = null;
				_multiBodyDecodeSize[index] = -1;
			}
			catch (Exception er)
			{
				eLog(MSG, er);
			}
			return;

		}

		/// <summary>
		///mailBlockの指定のインデックスの解析の結果得られた物を削除する
		///（インデックスがブロック数を越えた場合はfalse)
		///</summary>
		public bool mailBlock_delete(int index)
		{
			// Removes one block by deleting its decoded file and disposing its child. Every later
			// entry of each parallel array, the stored body and HBblocks then moves down one
			// place. The arrays keep their length and only _block_length shrinks. Example: with 3
			// blocks, deleting 0 moves 1 and 2 to 0 and 1, and BlockLength becomes 2.
			string MSG = "[mailBlock_delete][index=" + index + "]";
			int i;
			int len = _block_length;
			log(MSG + KjString.str_Enter);
			if (index >= len)
			{
				return false;
			}

			//最後のリストメンバだったらファイル削除して終り
			if (index == (len - 1))
			{
				delete_multiBodyDecodeFile(index);

				if (_multiBodyInstance[index] != null)
				{
					_multiBodyInstance[index].Dispose();
					_multiBodyInstance[index] = null;
				}
				_block_length--;
				return true;
			}

			//--ファイル削除
			delete_multiBodyDecodeFile(index);

			//--MailAnalyze削除
			if (_multiBodyInstance[index] != null)
			{
				_multiBodyInstance[index].Dispose();
				_multiBodyInstance[index] = null;
			}

			log(MSG + " Moving...");

			//--移動
			for (i = index; i < (len - 1); i++)
			{
				// The moved child instance is not disposed, because it now belongs to slot i. The
				// slot at the old end is left beyond BlockLength.
				_multi[i] = _multi[i + 1];

				byte[] bDataNm = _multiBody.getBindata(i + 1);
				if (bDataNm == null)
				{
					log(MSG + "[" + i + "] null");
				}
				else
				{
					log(MSG + "[" + i + "] size=" + bDataNm.Length);
				}

				_multiBody.replaceDirect(i, bDataNm);
				_multiBodyDecodeFile[i] = _multiBodyDecodeFile[i + 1];
				_multiBodyDecodeSize[i] = _multiBodyDecodeSize[i + 1];
				_multiBodyContenType[i] = _multiBodyContenType[i + 1];
				_multiBodyContenName[i] = _multiBodyContenName[i + 1];
				_multiBodyInstance[i] = _multiBodyInstance[i + 1];

				HBblocks.replaceDirect(i, HBblocks.getBindata(i + 1));
			}

			// The vacated last slot still holds the values that now also sit one place lower, but
			// it lies past BlockLength.
			_block_length--;
			log(MSG + " Delete the block, new Length is " + _block_length);
			return true;
		}

		private object _disposeLocker = new object();
		private bool _disposed = false ;

		public void Dispose()
		{
			string MSG = "[Dispose]";
			// The lock covers only the flag, so the cleanup below runs once even when the
			// finalizer and an explicit call overlap.
			lock (_disposeLocker)
			{
				if ( _disposed )
				{
					return ;
				}
				_disposed = true;
			}

			int i;

			log(MSG + KjString.str_Enter);
			// Only indexes below BlockLength are visited. Each decoded file is removed, and each
			// child is disposed, which recursively removes its own files.
			for (i = 0; i < BlockLength; i++)
			{
				delete_multiBodyDecodeFile(i);

				if (_multiBodyInstance[i] != null)
				{
					_multiBodyInstance[i].Dispose();
					_multiBodyInstance[i] = null;
				}
			}

			// After the blocks, each path listed in _trash is deleted.
			int sz = _trash.Length;
			for (i = 0; i < sz; i++)
			{
				KjFile.Delete(_trash.get_Item(i));
			}
			log(MSG + " Done");
		}

		/// <summary>
		///マルチパートの指定のブロックの生データを返す。
		///（マルチパートでない場合はNULLの返却)
		///</summary>
		public byte[] get_HBblock(int idx)
		{
			if (!this.isMultipart)
			{
				return null;
			}
			// Returns the raw bytes of a block as split, before its header was separated. The
			// index is passed on unchecked.
			return HBblocks.getBindata(idx);
		}

		public string get_boundary()
		{
			return _boundary;
		}

		/// <summary>指定のcTypeの全blockの内容。無ければ(recursiveなら)添付メールの中も探す。</summary>
		public string get_blocksContentsAny(string ctype, bool recursive)
		{
			// Joins every block of ctype with no separator and no length limit. When that finds
			// nothing and recursive is set, it concatenates the results of each child in block
			// order and falls back to s if the children give nothing.
			string s = get_blocksContents(ctype, "", int.MaxValue);
			if (!KjString.isNOZLS(s) || !recursive || _multiBodyInstance == null) return s;
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < this.BlockLength; i++)
			{
				if (_multiBodyInstance[i] != null) sb.Append(_multiBodyInstance[i].get_blocksContentsAny(ctype, true));
			}
			return sb.Length > 0 ? sb.ToString() : s;
		}

		/// <summary>メッセージ本文(指定のcTypeの最初のblock)。</summary>
		public string get___n7f0249944c9076548835446a(string ctype, bool recursive)
		{
			return get_1stBlockContents(ctype, recursive);
		}

		/// <summary>ヘッダ情報のクローンを返す</summary>
		public StringUtil duplicateMailHeader()
		{
			// Unlike duplicate_header, this returns null without logging when no header has been
			// extracted.
			if (_header == null)
			{
				return null;
			}

			return _header.duplicate();
		}

		/// <summary>
		///mailBlockの指定のブロックのヘッダ全体を改行で連結して返す。
		///</summary>
		public string get_AllHeader(int partsIdx, string retIfNull)
		{
			string MSG = "[get_AllHeader](_multi[" + partsIdx + "])";
			log(MSG + KjString.str_Enter);
			// Returns retIfNull before analysis, for an index at or beyond BlockLength, and for a
			// block without a header.
			if (_multi == null)
			{
				return retIfNull;
			}
			if (BlockLength <= partsIdx)
			{
				return retIfNull;
			}
			if (_multi[partsIdx] == null)
			{
				eLog(MSG + " null", null);
				return retIfNull;
			}

			// The header lines of the block are joined with CRLF.
			string retv = _multi[partsIdx].get_connectedValue("\r\n", true);
			log(MSG + KjString.str_End);
			return retv;
		}


		/// <summary>
		///mailBlockの指定のブロックのヘッダ値、または指定の要素の値を返す。
		///lowerUpperに"lower"/"upper"を含むと小文字/大文字に変換する。
		///</summary>
		public string get_valueOf(int partsIdx, string key_str, string element_str, string lowerUpper)
		{
			// Reads one header field of a block. With element_str null it returns the first word
			// of the value, and otherwise the named parameter through get_elementValue. Any
			// exception is logged and gives null.
			string MSG = "[get_valueOf][partsIdx=" + partsIdx + "]";
			try
			{
				if (_log != null)
				{
					log(MSG + " Enter, key_str=" + key_str + ", element_str=" + element_str);
				}

				if (_multi == null)
				{
					return null;
				}
				if (BlockLength <= partsIdx)
				{
					return null;
				}
				if (_multi[partsIdx] == null)
				{
					if (_log != null)
					{
						log(MSG + " End, _multi[" + partsIdx + "] is null");
					}
					return null;
				}

				// The ':' is appended so that, for example, "Content-Type" cannot match a longer
				// field name that merely starts the same way.
				string wk_keyStr = key_str + ":";

				int outidx;
				string ret;
				_multi[partsIdx].getTail_cmp(wk_keyStr, StringUtil.cmpMode.UpperLower_insensitiveCase, out ret , out outidx);
				if (ret == null)
				{
					if (_log != null)
					{
						log(MSG + " End, NotFound " + wk_keyStr + " in _multi[" + partsIdx + "]");
					}
					return null;
				}


				//目的要素が指定されていない場合は、値の先頭語を返却
				if (element_str == null)
				{
					// The field name is cut off by length, and the rest is trimmed of blanks and
					// line breaks before its first word is taken.
					ret = ret.Substring(wk_keyStr.Length);
					ret = ret.Trim(KjString.SpCrLfChars);
					KjString kjt = new KjString(ret);
					ret = kjt.skipGet_oneWord(null, false, "");
					// The mode is matched by substring at a position above 0.
					// "lower".IndexOf("ower") is 1, so "lower" matches, while modes such as
					// "static" or "" leave the case as it is.
					if (lowerUpper.IndexOf("ower") > 0)
					{
						ret = ret.ToLower();
					}
					else if (lowerUpper.IndexOf("pper") > 0)
					{
						ret = ret.ToUpper();
					}
					if (_log != null)
					{
						log(MSG + " End, value is " + ret);
					}
					return ret;
				}

				string elementValue;
				// Parameter lookup gets the whole header line and the field name, which
				// get_elementValue divides at.
				elementValue = get_elementValue(ret, key_str, element_str);
				if (elementValue == null)
				{
					if (_log != null)
					{
						log(MSG + " End, No \"" + element_str + "\" element");
					}
					return null;
				}

				if (lowerUpper.IndexOf("ower") > 0)
				{
					elementValue = elementValue.ToLower();
				}
				else if (lowerUpper.IndexOf("pper") > 0)
				{
					elementValue = elementValue.ToUpper();
				}
				if (_log != null)
				{
					log(MSG + " End, Got " + elementValue);
				}
				return elementValue;
			}
			catch (Exception er)
			{
				eLog(MSG, er);
			}
			return null;
		}


		public string get_headerStr(string fieldStr, string elementStr, bool lowerYes)
		{
			// Searches only the top-level header, not the block headers, and returns the named
			// parameter, lowercased when lowerYes is set.
			string s = get_headerStr(fieldStr);
			if (s == null)
			{
				return null;
			}
			string retv = get_elementValue(s, fieldStr, elementStr);
			if (retv == null)
			{
				return null;
			}
			if (lowerYes)
			{
				retv = retv.ToLower();
			}
			return retv;
		}


		/// <summary>該当ヘッダ行から指定した要素を切出す、なければnullを戻す。
        /// 
        /// source 例： 
        /// 　　Content-Type: image/JPEG; name*0=20080503-ills.jpg
        /// </summary>
        public string get_elementValue(string srcLineX, string headStr, string elementStr )
		{

			string retv = null;

			if (_log != null)
			{
				log("[get_elementValue] src=\"" + srcLineX + "\" hStr=\"" + headStr + "\" eStr=\"" + elementStr + "\" ");
			}
            // headStr must be non-empty. A missing trailing ':' is added, so "content-Type" and
            // "content-Type:" behave the same.
            if (headStr[ headStr.Length - 1 ] != ':')
            {
                headStr += ":";
            }
            KjString kjs0 = new KjString(srcLineX);
            // The line is divided at the field name ignoring case. When nothing follows the name,
            // the result is null.
            kjs0.Divide_igC(headStr);
			if (kjs0.isNOZLS_divLatter)
			{
				return null;
			}
			retv = kjs0.DivLatter;

			#region 要素名を指定して取出す
			// With a parameter name, the exact name is tried first, then "name*", then the
			// numbered sections "name*0*" or "name*0". Those sections are followed by "name*1*" or
			// "name*1" and so on, until a number is missing. Example: filename*0=ab and
			// filename*1=cd give "abcd".
			if (elementStr != null)
			{
                KjString kjs = new KjString(retv);
                elementStr = elementStr.ToLower();
				SSSutil ss = kjs.get_elementValue2(true, false, true);
				if (ss == null)
				{
					// 要素名や":"が含まれていないかも
					log("[get_elementValue] sss is null, No elemets. src=\"" + retv + "\"");
					return null;
				}
				retv = ss.getV1_nMssC(elementStr);
				if (retv != null)
				{
					return retv;
				}

				retv = ss.getV1_nMssC(elementStr + "*");
				if (retv != null)
				{
					return retv;
				}
				// Values of the "*" forms come back still percent-encoded. get_cNameAndExtension
				// passes them through decodeRfc2231 afterwards.
				retv = ss.getV1_nMssC(elementStr + "*0*");
				if (retv == null)
				{
					retv = ss.getV1_nMssC(elementStr + "*0");
				}
				if (retv == null)
				{
					return null;
				}
				System.Text.StringBuilder buf = new System.Text.StringBuilder(512);
				buf.Append(retv);
				int i;
				for (i = 1; i < 99999; i++)
				{
					retv = ss.getV1_nMssC(elementStr + "*" + i + "*");
					if (retv == null)
					{
						retv = ss.getV1_nMssC(elementStr + "*" + i);
					}
					if (retv == null)
					{
						break;
					}
					buf.Append(retv);
				}
				return buf.ToString();
			}
			#endregion


			#region 要素名なしで値を取出す

			// Without a parameter name, leading blanks, tabs and '=' are skipped, and the value up
			// to the next blank or tab is returned.
			KjString kj = new KjString(retv);
			kj.log = _log;
			retv = kj.skip_theseChars(" \t=", true, null);
			if(kj.get_detectedCount('=') != 1)
			{
				log("[get_elementValue] Char '=' is NOT found.");
				if (elementStr != null)
				{
					return null;
				}
			}
            if (retv == null)
            {
                return null;
            }
            retv = kj.skipGet_oneWord(" \t", false, null);
            log("[get_elementValue][BDY] " + elementStr + "=" + retv);
            return retv;
			#endregion
		}



		/// <summary>
		/// 該当ヘッダ行を全てStringUtilで戻す、なければnullを戻す。</summary>
		public StringUtil get_headerStrs(string str)
		{

			// Collects every top-level header line that starts with the given name plus ':'
			// ignoring case. Returns null when there is no header or no such line.
			string MSG = "[get_headerStrs][" + str + "]";
			string subj;

			//ヘッダ情報がない場合はnullを返して離脱
			if (_header == null)
			{
				eLog(MSG + " _header is null", null);
				return null;
			}

            StringUtil _su = new StringUtil();

			str = str + ':';

            int[] outidx = null;
			// outidx is shared across the lookups of this loop, which ends when get_startsWith_igC
			// returns null.
			while (true)
			{
				subj = _header.get_startsWith_igC(str, false, ref outidx);
				if (subj == null)
				{
					break;
				}
                log(MSG + " got, \"" + subj + "\"");
                _su.put(subj);
			}
            if (_su.Length < 1)
            {
                return null;
            }
			return _su;
		}

		/// <summary>
		/// 該当ヘッダ行の文字列を戻す、なければnullを戻す。</summary>
		public string get_headerStr(string str)
		{
			// Returns the whole matching line including the field name, for example "Subject: x",
			// so callers divide at ':' themselves.
			string MSG = "[get_headerStr][" + str + "]";
			string subj;

			//ヘッダ情報がない場合はnullを返して離脱
			if (_header == null)
			{
				eLog(MSG + " _header is null", null);
				return null;
			}

			str = str + ':';
			subj = _header.get_startsWith_igC(str, false);
			return subj;
		}

		public string MessageId
		{
			get
			{
				KjString kjs;
				string wk;
				wk = get_headerStr("Message-id");
				kjs = new KjString(wk);
				// The value is the text after the first ':', trimmed of blanks, tabs and
				// ideographic spaces. The result is null when the line has no ':' or nothing
				// remains after trimming.
				if (!kjs.Divide(":"))
				{
					return null;
				}
				kjs.useLatter();
				kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
				if (kjs.isNull)
				{
					return null;
				}
				return kjs.String;
			}
		}

        public string get_toAddress(string ifNOZLS)
        {
            KjString kjs;
            string wk;
            wk = get_headerStr("To");
            if (KjString.isNOZLS(wk))
            {
                return ifNOZLS;
            }
            kjs = new KjString(wk);
            if (!kjs.Divide(":"))
            {
                return ifNOZLS;
            }
            kjs.useLatter();
            kjs.Trim(null, new char[] { ' ', '\t' });
            if (kjs.NOZLS)
            {
                return ifNOZLS;
            }
            return kjs.ToString();
        }


		/// <summary>
		/// 指定ブロックのContent-Typeのみを戻す。無ければdefを戻す。
		/// </summary>
		public string get_cType(int i, string def)
		{
			// Returns the type stored by decode_parts, which is the lowercased first word of the
			// block's Content-Type. def is returned for a bad index or a block with no
			// Content-Type.
			string MSG = "[get_cType][bIdx=" + i + "]";
			log(MSG + KjString.str_Enter);
			if ((i < 0) || (i >= BlockLength))
			{
				eLog(MSG + " Index error. mailBlockLength=" + BlockLength, null);
				return def;
			}

			if (_multiBodyContenType[i] == null)
			{
				log(MSG + " Content-Type is null. Return default.");
				return def;
			}

			log(MSG + " Got \"" + _multiBodyContenType[i] + "\"");
			return _multiBodyContenType[i];
		}
		public byte[] get_mBody(int idx)
		{
			return get_mBody(idx, false);
		}
		/// <summary>
		/// 指定ブロックのボディのバイナリを返す。deleteYesならそのブロックを削除する。
		/// </summary>
		public byte[] get_mBody(int idx, bool deleteYes)
		{
			// Returns the block's body bytes as stored, that is before transfer decoding.
			string MSG = "[get_mBody][idx=" + idx + "]";
			log(MSG + " Enter. delete=" + deleteYes);

			if (idx < 0 || idx >= BlockLength)
			{
				return null;
			}
			// The bytes are fetched before any deletion, so the returned array remains valid after
			// the block is removed.
			byte[] bDataNm = _multiBody.getBindata(idx);
			if (deleteYes)
			{
				this.mailBlock_delete(idx);
			}
			if (bDataNm == null)
			{
				eLog("[get_mBody] ？ _multiBody[" + idx + "] is null.", null);
			}
			return bDataNm;
		}


		public void set_log(DbgLog s)
		{

			// Child instances copy _log when they are created during analyze, so call this before
			// analyze to get their logging too.
			_log = s;
			log("[LOGGING START][" + _orig_fname + "]");
		}

		private void log(string str)
		{
			// Each line is tagged with the instance number, so nested analyses can be told apart
			// in one log.
			if (_log != null)
			{
				_log.wLog("[MAna(" + _myNumber + ")]" + str);
			}
			return;
		}
		private void eLog(string str, Exception ex)
		{
			if (_log != null)
			{
				_log.wLog("[!][MAna(" + _myNumber + ")]" + str);
				if (ex != null)
				{
					_log.wLog(" Exception Inf:" + ex.ToString());
				}
			}
			return;
		}



		/// <summary>
		/// Reads lines from the front of bdy with getTop and builds header lines. A line starting
		/// with space or tab is appended to the previous entry, and a line with ':' starts a new
		/// one. An empty line or a line without ':' ends the header. A -1 from getTop returns what
		/// was collected so far.
		/// </summary>
		public static StringUtil extract_Header( ref BindataUtil bdy )
		{
			byte[]  line;
			int lineLen;
			string subj = null;

			StringUtil strUti2 = new StringUtil();

            while (true)
            {
                line = null;
                lineLen = -1;
                int ret = bdy.getTop(ref line, ref lineLen, true, -1);
                if (ret == -1)
                {
                    return strUti2;
                }
                if (line == null || line.Length < 1)
                {
                    break ;
                }
				subj = ByteConv.Ascii2Uni( line , lineLen ) ;
				KjString kjs = new KjString( subj ) ;
				if ( kjs.StartsWithChars(" \t") )
				{
					strUti2.appendTo_largestIndexMember(kjs.ToString());
				}
				else
				{
					if ( ! kjs.Divide(":") )
					{
						break ;
					}
					strUti2.put(subj);
				}
			}
			return strUti2;
		}



        /// <summary>メールデータをヘッダ部とボディ部に分割し、ヘッダ行をStringUtilで戻す。
        /// <para>strictModeYesの場合、最初の空でない行に':'が無ければヘッダ無しとして
        /// データ全体をボディとして戻す。</para>
        /// </summary>
        /// <returns>失敗時、ヘッダが無い時はnull</returns>
        public StringUtil extract_Header(byte[] dat, int datLen, bool strictModeYes,
            out byte[] bParts, out int bPartsLen)
        {

            string MSG = "[extract_Header]";
            KjString kjs = null;

            bParts = null;
            bPartsLen = 0;
            // Null data gives a null header with no body.
            if (dat == null)
            {
                log(MSG + " null header is designated.");
                return null;
            }

            log(MSG + " Enter, TotalDataLength=" + dat.Length);


            bool HeaderStartConf = false;
            int i;
            // Strict mode reads only the first non-empty line of the data and confirms a header
            // only when that line contains ':'. Example: a block starting "\r\nContent-Type:
            // text/plain" passes, because blank lines are skipped first.
            if (strictModeYes)
            {
                log(MSG + " mode='STRICT ANALYZE'  source Length=" + dat.Length);
                BindataUtil buhdr = new BindataUtil();
                log(MSG + " _crlf_Code.Length=" + _crlfCode.Length);
                bool zeroEnds;
                buhdr.split_byBindata(dat, -1, _crlfCode, _crlfCode.Length, false, true, 100, out zeroEnds);
                log( MSG + " buHdr.Length=" + buhdr.Length ) ;
                HeaderStartConf = false;
                while (true)
                {
                    byte[] line = null;
                    int lineLen = -1;
                    int ret = buhdr.getTop(ref line, ref lineLen, true, -1);
                    if (ret != -1)
                    {
                        if (line == null || lineLen <= 0)
                        {
                            continue;
                        }
                        kjs = ByteConv.Ascii2UniStr(6, line, lineLen );
                        log(MSG + " 'STRICT ANALYZE' \"" + kjs.String + "\"");
                        if (kjs.isIncluding(':'))
                        {
                            HeaderStartConf = true;
                        }
                    }
                    break;
                }
                // Without a header, a copy of all datLen bytes is returned as the body and the
                // header is null.
                if (!HeaderStartConf)
                {
                    //不正データにつき, ここまでで解析をやめる
                    log(MSG + " 'STRICT ANALYZE'  NO HEADER, returns null.") ;
                    bParts = new byte[datLen];
                    Array.Copy(dat, 0, bParts, 0, datLen);
                    bPartsLen = datLen;
                    return null;
                }
            }

            log(MSG + " \"LOOSE MODE\" Extracting...");
            // The line break repeated twice marks the blank line between header and body.
            byte[] crlfCodeAB = KjByte.ABtoABAB(_crlfCode);
            byte[] header = null;
            byte[] bodyParts = null;
            // This loop body runs at most once, because every path breaks or returns. With no
            // blank line, data starting with "To:" or containing "\r\nTo:" ignoring case is taken
            // wholly as header with no body, and anything else gives null.
            while( ! KjByte.divideBy(dat, datLen, crlfCodeAB, ref header, ref bodyParts))
            {
                eLog(MSG + " BindataUtil.divideBy() failed!", null);
                KjByte kjb = new KjByte(dat, datLen);
                if (kjb.isStartsWith_igC("To:"))
                {
                    header = kjb.Duplicate();
                    bodyParts = null;
                    break;
                }
                if (kjb.indexOf_igC("\r\nTo:") >= 0)
                {
                    header = kjb.Duplicate();
                    bodyParts = null;
                    break;
                }
                return null;
            }
            // The body is the array that divideBy produced, so its full length is the body length.
            bParts = bodyParts;
            if (bodyParts != null)
            {
                bPartsLen = bodyParts.Length;
            }
            StringUtil strUti2 = new StringUtil();

            BindataUtil buhdr2 = new BindataUtil();
            int len;
            bool zeroSurplusFlag;
            // The header bytes are split into lines. Lines that start with space or tab are folded
            // into the previous entry, so each entry holds one logical header line.
            len = buhdr2.split_byBindata(header, -1, _crlfCode, _crlfCode.Length, false, true, 200, out zeroSurplusFlag);
            for (i = 0; i < len; i++)
            {
                byte[] line = null;
                int lineLen;
                // Empty lines are skipped.
                if((lineLen = buhdr2.getBindata(i, ref line)) > 0)
                {
                    kjs = ByteConv.Ascii2UniStr(6, line, lineLen );
                    if (kjs != null)
                    {
                        if (kjs.StartsWithChars(" \t"))
                        {
                            log(MSG + "[DEBUG][+] \"" + kjs + "\"");
                            strUti2.appendTo_largestIndexMember(kjs.String);
                        }
                        else
                        {
                            log(MSG + "[DEBUG][*] \"" + kjs + "\"");
                            strUti2.put(kjs.ToString());
                        }
                    }
                }
            }
            log(MSG + " DONE. count="+strUti2.count());
            return strUti2;
        }


		/// <summary>指定ブロックのContent-Transfer-Encodingを数値で返す。
		///指定が無い場合はContent-Typeとcharsetから推定する。</summary>
        private int get_ctEncInt(int idx)
		{
			// Returns the code that TextEnc.ctEncCode gives for the Content-Transfer-Encoding
			// value when it is non-zero. Otherwise it derives one from Content-Type and charset,
			// with 7 as the default.
			string ctenc_str = get_valueOf(idx, "Content-Transfer-Encoding", null, "lower");

			int retv = TextEnc.ctEncCode(ctenc_str);
			if (retv != 0)
			{
				return retv;
			}
			string ctType = get_valueOf(idx, "content-Type", null, "lower");
			if (ctType == null)
			{
				retv = 7;
				return retv;
			}
			if (ctType.Length < 1)
			{
				retv = 7;
				return retv;
			}
			string charset = get_valueOf(idx, "content-Type", "charset", "lower");
			retv = 7;
			// This loop runs once, as an if with breaks. A text type with a charset takes 9 when
			// the recommended code is 9, and 8 when that code is anything other than 7, 9 or
			// negative. Every other case keeps 7.
			while (ctType.StartsWith("text/"))
			{
				if (charset == null)
				{
					retv = 7;
					break;
				}

				int encInt2 = TextEnc.getRecommendableCtEncInt(charset);
				if (encInt2 == 7)
				{
					retv = 7;
					break;
				}
				if (encInt2 < 0)
				{
					retv = 7;
					break;
				}
				if (encInt2 == 9)
				{
					retv = 9;
					break;
				}
				retv = 8;
				break;
			}
			return retv;
		}

		public string decodeRfc2231( string ascii_image )
		{
			// Decodes a value of the form charset'language'text. The value is split at the single
			// quotes, the third part is percent-decoded into bytes, and those bytes are converted
			// with the charset named in the first part. Input that does not split into exactly
			// three parts comes back unchanged.
			if(KjString.isNOZLS(ascii_image))
			{
				return ascii_image;
			}
			KjString kjs = new KjString(ascii_image);
			StringUtil sutl1 = kjs.splitBy_embracingChar('\'','\'',false);
			if(sutl1.Length != 3)
			{
				return ascii_image;
			}
			// An empty text part returns that empty text rather than the input.
			string enc1 = sutl1.getString(2);
			if(KjString.isNOZLS(enc1))
			{
				return enc1;
			}
			char[] exp1 = enc1.ToCharArray();
			byte[] ary1 = new byte[ exp1.Length ];
			int i;
			int j;
			i = 0;
			j = 0;
			StringBuilder buf;
			int tmpi;
			while(i < exp1.Length)
			{
				if(exp1[i] == '%')
				{
					// A '%' within the last two characters ends decoding and drops the rest.
					// Example: "ab%4" yields the bytes of "ab".
					if ( (i + 2) >= exp1.Length )
					{
						break;
					}
					// A '%' not followed by two hex digits is kept as a literal byte, and only
					// that one character is consumed.
					if ( !Uri.IsHexDigit(exp1[i+1]) || !Uri.IsHexDigit(exp1[i+2]) )
					{
						ary1[ j ] = (byte)'%';
						j++;
						i += 1;
						continue;
					}
					buf = new StringBuilder(128);
					buf.Append(exp1[i+1]);
					buf.Append(exp1[i+2]);
					// A pair that is not hex was handled above, where the '%' is kept as a literal
					// byte.
					tmpi = Convert.ToInt32(buf.ToString() , 16);
					ary1[ j ] = (byte)(tmpi & 0xff);
					j++;
					i += 3;
				}
				else
				{
					// Any other character is kept as its low byte. j counts the bytes written and
					// never exceeds exp1.Length, because each character yields at most one byte.
					ary1[ j ] = (byte)(0xff & exp1[ i ]);
					j++;
					i += 1;
				}
			}
			string ret1 = ByteConv.other2Uni(sutl1.getString(0), ary1, j);
			return ret1;
		}

		/// <summary>添付ファイル名と拡張子を２要素の配列で戻す</summary>
		private string[] get_cNameAndExtension(int partIdx)
		{
			// Builds the block's attachment name and file extension. The name comes from
			// Content-Disposition filename, or failing that from Content-Type name. It is decoded,
			// stripped of path-like parts, and set to "NoName" when nothing remains.
			string MSG = "[get_cNameAndExtension][partIdx=" + partIdx + "]";
			string retv_fname = null;
			retv_fname = get_valueOf(partIdx, "Content-Disposition", "filename", "static");
			if (retv_fname == null || retv_fname.Length <= 0)
			{
				retv_fname = get_valueOf(partIdx, "content-Type", "name", "static");
			}

			if (retv_fname != null && retv_fname.Length > 0)
			{
				// Encoded words in the name are decoded by EncDec.decodeBase64Z before RFC 2231
				// decoding is applied.
				retv_fname = EncDec.decodeBase64Z(retv_fname);
				log(MSG + " Got \"" + retv_fname + "\" by decodeBase64Z(" + retv_fname + ")");
			}
			else
			{
				retv_fname = null;
			}
			retv_fname = this.decodeRfc2231(retv_fname);

			KjString kjt = new KjString( retv_fname ) ;
			// The characters \ " / : * ? < > | are trimmed from both ends. Wherever one remains
			// inside, everything up to and including it is dropped. Example: "C:\dir\a.txt"
			// becomes "\dir\a.txt", then "dir\a.txt", then "a.txt".
			while(true)
			{
				kjt.Trim(null, "\\\"/:*?<>|");
				int ipos ;
				ipos = kjt.indexOfAny("\\\"/:*?<>|", 0);
				if( ipos < 0 )
				{
					break;
				}
				kjt.substring(ipos+1,true);
			}
			if(kjt.NOZLS)
			{
				kjt.String = "NoName";
			}

			retv_fname = kjt.String;

			string retv_ctype = null;

			// The extension is the text after the last '.', trimmed. When it contains blanks, only
			// the part after them is tested. Example: "report.PDF" gives "PDF".
			KjString ks = new KjString( retv_fname ) ;
			if ( ks.LastDivide(".") )
			{
				ks.useLatter();
				while(true)
				{
					ks.Trim( null , " \t\u3000");
					if (ks.NOZLS)
					{
						break;
					}
					// A candidate of up to 6 characters is accepted. exe, com and scr ignoring
					// case become "_exe", "_com" and "_scr".
					int ipos = ks.indexOfAny(" \t\u3000", 0);
					if( ipos < 0 )
					{
						//長さが6以下なら拡張子扱いにする。
						if(ks.Length > 6 )
						{
							break;
						}
						if (ks.Equals_igC("exe") )
						{
							ks.String = "_exe";
						}
						else if(ks.Equals_igC("com") )
						{
							ks.String = "_com";
						}
						else if(ks.Equals_igC("scr") )
						{
							ks.String = "_scr";
						}
						retv_ctype = ks.String;
						break;
					}
					ks.substring( ipos+1 , true);
				}
			}


			// Without a usable extension from the name, the extension is derived from the
			// Content-Type through get_fileExtension. It is "unknown" when there is no type or no
			// mapping.
			if (retv_ctype != null)
			{
				log(MSG + " \"" + retv_ctype + "\" Got file extension");
				string[] ret1 = new string[2];
				ret1[0] = retv_fname;
				ret1[1] = retv_ctype;
				return ret1;
			}
			else
			{
				retv_ctype = get_valueOf(partIdx, "content-Type", null, "lower");
				if (retv_ctype == null)
				{
					retv_ctype = "unknown";
				}
				else
				{
					retv_ctype = get_fileExtension(retv_ctype);
					if (retv_ctype == null)
					{
						retv_ctype = "unknown";
					}
				}
			}
			string[] rrr = new string[2];
			rrr[0] = retv_fname;
			rrr[1] = retv_ctype;
			return rrr;
		}

		/// <summary>indexが指すブロックのボディをContent-Type/エンコードに従ってデコードし、
		///ファイルまたはメモリ上のテキストに置き換える</summary>
		private bool decode_parts(int partIdx, string baseDir)
		{
			string blkStr = "Blk" + partIdx;
			string priStr = "M" + _myNumber;
			string MSG = "[decode_parts][" + blkStr + "]";
			log("");
			log(MSG + KjString.str_Enter);
			string kls1;
			int intret;

			// The lowercased first word of Content-Type becomes the block's type, which get_cType
			// and every type search below compare against.
			string cType = get_valueOf(partIdx, "content-Type", null, "lower");
			_multiBodyContenType[partIdx] = cType;

			//file name の解析処理
			string[] exsn2 = get_cNameAndExtension(partIdx);
			// The name is stored now. resolv_IREKO and resolv_INLINE clear it again for nested
			// messages.
			_multiBodyContenName[partIdx] = exsn2[0];
			log(MSG + "  file=\"" + _multiBodyContenName[partIdx] + "\" ");

			int ctEncInt = get_ctEncInt(partIdx);
			string encType = get_valueOf(partIdx, "content-Type", "charset", "lower");

			log(MSG + " cType=\"" + cType + "\" ctEncInt=" + ctEncInt);

			// The result slot is cleared first, so a path that writes nothing leaves the block
			// without a result.
			_multiBodyDecodeFile[partIdx] = null;
			_multiBodyDecodeSize[partIdx] = -1;

			// A block with no Content-Type is written as text together with its header, using
			// "as_text_plain" as the file extension.
			if (cType == null)
			{
				log(MSG + " Decode As \"text/plain\", \"us-ascii\" ");

				this.decode_parts_writeAsText(partIdx, baseDir, "as_text_plain", true);
				return true;
			}
			// Branch labelled x-uuencode in the log. The body is split into lines, empty lines are
			// removed, the rest is decoded, and the bytes are written to a work file built from
			// the base directory, the M number, the block number and the attachment extension.
			if (ctEncInt == 22)
			{
				string exsn = exsn2[1];
				MSG += "[x-uuencode]";
				log(MSG + " exsn=\"" + exsn + "\" dataLength=" + _multiBody.getSize( partIdx ) );
				BindataUtil b2 = new BindataUtil();
				byte[] nBin = null;
				int nBinSz = _multiBody.getBindata( partIdx , ref nBin );
				bool zeroEnds;
				intret = b2.split_byBindata( nBin , nBinSz , _crlfCode , _crlfCode.Length , false, false, -1, out zeroEnds);
				log(MSG + " wrk2 cnt, cnt=" + intret);
				b2.deleteAllIfEqualsEmpty(3);
				intret = b2.count();
				b2.Log = _log;
				BindataUtil b3 = b2.Clone_wM();
				BindataUtil b4 = b3.uuencode_decode();
				byte[] u_bin = b4.connectedData;
				log(MSG + " connected Length=" + u_bin.Length);
				KjLog kjw3 = new KjLog(baseDir, priStr + "_Xuuencode_" + blkStr, 0, exsn);
				log(MSG + " FileName: \"" + kjw3.FileName + "\" ");
				intret = kjw3.writeBinData(u_bin, true);
				log(MSG + " WROTE, size=" + intret);
				_multiBodyDecodeFile[partIdx] = kjw3.FileName;
				_multiBodyDecodeSize[partIdx] = intret;
				return true;
			}
			else if (ctEncInt == 64)
			{
				string exsn = exsn2[1];
				//base64の量が大きな場合は、改行を除いた一時ファイルを経由してデコードする
				while (_multiBody.getSize( partIdx ) > 1000000)
				{
					// Base64 bodies over 1,000,000 bytes go through a temporary file with line
					// breaks removed and are decoded file to file. This while runs once: it breaks
					// only when the temporary file cannot be opened, which falls through to
					// in-memory decoding.
					KjLog kjw4 = new KjLog(_baseDir, "b64", 0, "tmp");
					if (!kjw4.writeBin_open(true))
					{
						break;
					}
					byte[] rBin2 = null;
					int rBin2Sz = _multiBody.getBindata( partIdx , ref rBin2 );
					KjByte.copy_skipping( rBin2 , rBin2Sz , _crlfCode ,kjw4  );
					kjw4.Close();
					string msg_bbb = MSG + "[base64]";
					log(msg_bbb + " exsn=\"" + exsn + "\" dataLength=" + _multiBody.getSize( partIdx ) );

					KjLog kjw5 = new KjLog(baseDir, priStr + "_Base64_" + blkStr, 0, exsn);
					log(msg_bbb + " Writing... \"" + kjw5.FileName + "\"");
					// When decoding fails, the output file gets a notice line followed by the raw
					// base64 text, so the block still has a result.
					if (!B64Decode.decodeFromFile(kjw4.FileName, kjw5.FileName))
					{
						eLog(msg_bbb + " DecodeError", null);
						kjw5.writeBin_open(true);
						kjw5.writeBin_asASCII("[!] This base64 string is NOT decodable. Dump as ASCII.\r\n\r\n");
						kjw5.writeBin_fromFile(kjw4.FileName);
						kjw5.Close();
					}
					KjFile.Delete(kjw4.FileName);
					intret = (int)kjw5.fileSize();
					log(msg_bbb + " WROTE bxxAscii as binary data, size=" + intret);
					_multiBodyDecodeFile[partIdx] = kjw5.FileName;
					_multiBodyDecodeSize[partIdx] = intret;
					kjw5 = null;
					return true;
				}
				string msg = MSG + "[base64]";
				log(msg + " exsn=\"" + exsn + "\" dataLength=" + _multiBody.getSize( partIdx ) );

				//base64 文字列の取出し(改行の排除)
				BindataUtil b4 = new BindataUtil();
				// Smaller base64 bodies have their line breaks stripped in memory. A failure here
				// is logged and leaves b64Bin null.
				byte[] b64Bin;
				int b64BinLen;
				b64Bin = null;
				b64BinLen = -1;
				try
				{
					byte[] tmp1;
					int tmp1Len;
					tmp1 = null ;
					tmp1Len = _multiBody.getBindata(partIdx, ref tmp1);
					KjByte.copy_skipping(
						tmp1 ,tmp1Len, _crlfCode , out b64Bin , out b64BinLen);
				}
				catch (Exception er)
				{
					eLog(msg, er);
				}
				log(msg + " connected Length=" + b64BinLen);

				// intret receives the decoded length.
				B64Decode kt = new B64Decode(b64Bin, b64BinLen);
				byte[] rbin = kt.getDecoded(out intret);
				// This while runs once. Decoded text of up to 10000 bytes is kept in memory as
				// "/Text/" plus the text, but only when the block's own header names a charset.
				// Larger text, text whose charset is missing, and non-empty input that decoded to
				// zero bytes are written to a file instead.
				while (cType.StartsWith("text/"))
				{
					if (intret > 10000
						|| (intret == 0 && b64BinLen > 0))
					{
						break;
					}
					string tcc = this.get_blockInf_charset(partIdx, false, null);
					if (tcc == null)
					{
						break;
					}
					log(msg + " Got charset, " + tcc);
					kls1 = ByteConv.other2Uni(
						tcc, rbin, intret);
					_multiBodyDecodeFile[partIdx] = "/Text/" + kls1;
					_multiBodyDecodeSize[partIdx] = kls1.Length;
					return true;
				}
				KjLog kjw5a = new KjLog(baseDir, priStr + "_Base64_" + blkStr, 0, exsn);
				kjw5a.log = _log;
				log(msg + " Writing... \"" + kjw5a.FileName + "\"");
				intret = kjw5a.writeBinData(rbin, 0, intret, true);
				// A negative write result with non-empty input is treated as a decode failure and
				// replaced by a notice plus the raw base64.
				if (intret < 0 && b64BinLen > 0)
				{
					eLog(msg + " DecodeError", null);
					kjw5a.writeBin_open(true);
					kjw5a.writeBin_asASCII("[!] This base64 string is NOT decodable. Dump as ASCII.\r\n\r\n");
					intret = kjw5a.writeBin_one(b64Bin, b64BinLen);
					kjw5a.Close();
				}

				log(msg + " WROTE bxxAscii as binary data, size=" + intret);
				_multiBodyDecodeFile[partIdx] = kjw5a.FileName;
				_multiBodyDecodeSize[partIdx] = intret;
				kjw5a = null;
				return true;
			}
			else
			{
				log(MSG + "[DEBUG1]");
			}
			// Other encodings: text/plain and text/html are written as text without their header.
			if (cType.Equals("text/plain"))
			{
				this.decode_parts_writeAsText(
					partIdx, baseDir, exsn2[1], false);
				return true;
			}

			if (cType.Equals("text/html"))
			{
				this.decode_parts_writeAsText(
					partIdx, baseDir, exsn2[1], false);
				return true;
			}

			// A nested multipart is resolved only inside a multipart message. In a single-part
			// mail it falls through to the text write at the end.
			if (cType.StartsWith("multipart/"))
			{
				if (_boundary != null)
				{
					MailAnalyze ama = resolv_IREKO(baseDir, priStr, partIdx);
					_multiBodyInstance[partIdx] = ama;
					return true;
				}
			}

			if (cType.StartsWith("message/rfc822"))
			{
				if (_boundary != null)
				{
					// A missing Content-Disposition counts as "inline". Any other value falls
					// through, and the message is written as text with its header.
					string cdisp = get_valueOf( partIdx , "content-Disposition" , null , "lower");
					if (cdisp == null)
					{
						cdisp = "inline";
					}
					if (cdisp.Equals("inline"))
					{
						MailAnalyze ama2 = resolv_INLINE(baseDir, priStr, partIdx);
						_multiBodyInstance[partIdx] = ama2;
						return true;
					}
				}
			}

			// Every remaining case, such as non-base64 images or parts not resolved above, is
			// written as text including the block header.
			this.decode_parts_writeAsText(
				partIdx, baseDir, exsn2[1], true);
			return true;
		}

		private string get_blockInf_charset(int partIdx, bool tryDeep, string def)
		{
			string MSG = "[get_blockInf_charset][" + partIdx + "]";
			string charset = null;

			string blkStr = "Blk" + partIdx;
			// The charset comes from the block's own Content-Type. With tryDeep set, the top-level
			// header is also tried, and def is returned if neither has one.
			charset = get_valueOf(partIdx, "content-Type", "charset", "lower");
			if (charset != null)
			{
				return charset;
			}
			if (tryDeep)
			{
				log(MSG + " NotFound, tryDeep");
				charset = get_headerStr("content-Type", "charset", true);
				if (charset != null)
				{
					return charset;
				}
			}
			return def;
		}

		/// <summary>decode_partsが簡潔なイメージであるために、コーディング規模を減らした
		/// サブルーチンである。ボディをテキストとしてファイルまたはメモリに書き出す。</summary>
		private bool decode_parts_writeAsText(
			int partIdx, string baseDir, string exsn,bool wriHdYes )
		{
			string MSG = "[decode_parts_writeAsText][" + partIdx + "]";
			log(MSG + KjString.str_Enter);
			KjLog kjz=null;
			int intret;
			string blkStr = "Blk" + partIdx;
			string priStr;

			#region charset
			string charset;
			priStr = "M" + _myNumber;

			// The default passed here is a sentinel string that means no charset was found
			// anywhere.
			charset = get_blockInf_charset(partIdx, true, "不明");
			byte[] t1000 = _multiBody.getBindata( partIdx);
			if (t1000 == null)
			{
				log(MSG + " Null body");
				_multiBodyDecodeFile[partIdx] = null;
				_multiBodyDecodeSize[partIdx] = -1;
				return false;
			}
			// This loop runs once. Without a charset, the ISO-2022-JP escape sequence ESC $ B
			// anywhere in the body selects ISO-2022-JP, and otherwise Shift_JIS is assumed.
			while (charset.Equals("不明"))
			{
				if (KjByte.indexOf(t1000, t1000.Length, new byte[] { 0x1B, 0x24, 0x42 }, 3) >= 0)
				{
					charset = "ISO-2022-JP";
					break;
				}
				charset = "Shift_JIS";
				break;
			}

			#endregion
			string ctEnc = get_valueOf(partIdx, "Content-Transfer-Encoding" , null , "lower");
			// Quoted-printable is decoded to bytes before charset conversion. Other transfer
			// encodings are converted as they are.
			if (ctEnc != null && ctEnc.Equals("quoted-printable"))
			{
				log(MSG + " ctEnc="+ctEnc);
				t1000 = EncDec.convFromQprintableBytes(t1000, t1000.Length);
			}
			log(MSG + " BIN-body length=" + t1000.Length);

			// These fallbacks matter only for instances whose constructor stopped before detecting
			// the line break.
			if (_crlfString == null)
			{
				eLog(MSG + " _crlfString 未設定!! 仮設定します.", null);
				_crlfString = "\r\n";
			}
			if (_crlfCode == null)
			{
				eLog(MSG + " _crlfCode is NULL!! _crlfStringから設定します.", null);
				_crlfCode = ByteConv.ToAscii(_crlfString);
				if (_crlfCode == null)
				{
					_crlfCode = new byte[2];
					_crlfCode[0] = 0x0D;
					_crlfCode[1] = 0x0A;
				}
			}

			// Line splitting is used only when the detected line break is something other than
			// exactly CR LF. The text is then converted line by line and written to a UTF-8 file
			// with CRLF line ends.
			bool lineSplit = true;
			while (_crlfCode.Length == 2 && _crlfCode[0] == 0x0D && _crlfCode[1] == 0x0A)
			{
				lineSplit = false;
				break;
			}
			if (lineSplit)
			{
				StringUtil s2 = new StringUtil();
				log(MSG + "[DEBUG2] split_byCode()の開始");
				s2.split_byCode(charset, t1000, 0, t1000.Length, _crlfCode, _crlfCode.Length, true, "");
				log(MSG + "[DEBUG2] split_byCode()の終了");

				kjz = new KjLog(baseDir, priStr + "_TextPlan_" + blkStr, 0, exsn);
				log(MSG + " FILE NAME : \"" + kjz.FileName + "\" ");
				kjz.writeText_open("UTF-8", true, "\r\n", true);
				if (wriHdYes)
				{
					kjz.writeText_one(get_AllHeader(partIdx,""));
				}
				intret = kjz.writeStringUtil(s2, null);
				kjz.Close();
			}
			else
			{
				string st4 = ByteConv.other2Uni(charset, t1000);
				// With CRLF data, bodies under 10000 bytes stay in memory. The six-character
				// prefix is excluded from the size, so "/Text/hi" records 2.
				if (t1000.Length < 10000)
				{
					StringBuilder sb05 = new StringBuilder(2048);
					sb05.Append("/Text/");
					if (wriHdYes)
					{
						sb05.Append( get_AllHeader( partIdx, "" ) );
						sb05.Append( "\r\n" ) ;
					}
					sb05.Append(st4);
					_multiBodyDecodeFile[partIdx] = sb05.ToString();
					_multiBodyDecodeSize[partIdx] = sb05.Length - 6;

					if (_log != null)
					{
						log(MSG + " OnMemory, Text-body length=" + sb05.Length + "-6");
						log(MSG + " _multiBodyDecodeFile[" + partIdx + "]=" + _multiBodyDecodeFile[partIdx]);
						log(MSG + " _multiBodyDecodeSize[" + partIdx + "]=" + _multiBodyDecodeSize[partIdx]);
					}
					return true ;
				}

				// Larger bodies are written whole to a UTF-8 work file, after the header when
				// wriHdYes is set.
				kjz = new KjLog(baseDir, priStr + "_TextPlan_" + blkStr, 0, exsn);
				log(MSG + " FILENAME: \"" + kjz.FileName + "\"");
				kjz.writeText_open("UTF-8", true, "\r\n", true);
				if (wriHdYes)
				{
					kjz.writeText_one(get_AllHeader(partIdx,""));
				}
				intret = kjz.writeText_one(st4);
				kjz.Close();
			}

			log(MSG + " WROTE, Text-body length=" + intret);
			// The recorded size is the value that the write call returned.
			_multiBodyDecodeFile[partIdx] = kjz.FileName;
			_multiBodyDecodeSize[partIdx] = intret;
			kjz = null;

			return true;
		}




		/// <summary>デコード済みのファイルをテキストに変換する。
		/// 小さいものはメモリ上のテキストにし、それ以外は文字コード名付きのファイルに書き出す。</summary>
		private bool covertToTextFromBin(
			int partIdx, string cType, string baseDir)
		{
			string blkStr = "Blk" + partIdx;
			string priStr = "M" + _myNumber;
			string MSG = "[covertToTextFromBin][" + blkStr + "][" + priStr + "]";
			string charset;

			// A missing charset is only logged here. It is auto-detected later, with UTF-8 as the
			// default.
			charset = get_blockInf_charset(partIdx, true, null);
			while (charset == null)
			{
				log(MSG + " No charset in this block.");
				break;
			}

			// A missing result gives false, and an in-memory "/Text/" result is already text and
			// gives true.
			if (_multiBodyDecodeFile[partIdx] == null)
			{
				return false;
			}
			if (_multiBodyDecodeFile[partIdx].StartsWith("/Text/"))
			{
				return true;
			}
			KjLog kjr = new KjLog(_multiBodyDecodeFile[partIdx], false);
			int ii;
			// Waits up to 100 times 20 ms, about 2 seconds, for the file to appear before reading
			// it.
			for (ii = 0; ii < 100; ii++)
			{
				System.Threading.Thread.Sleep(20);
				if (kjr.isExists())
				{
					break;
				}
			}
			byte[] iBin = null;
			int iBinLen = -1;
			if (!kjr.readBinData(-1, ref iBin, out iBinLen))
			{
				log(MSG + " kjr.readBinData() returned false.");
				kjr.Close();
				kjr = null;
				return false;
			}
			kjr.Close();
			kjr = null;


            // This while runs once. Files under 10000 bytes are converted and stored as "/Text/"
            // text, and the file is deleted. An empty file removes the result and gives false,
            // while a null conversion falls through to the file rewrite.
            while (iBinLen < 10000)
            {
                if (iBin == null || iBinLen < 1)
                {
                    this.delete_multiBodyDecodeFile(partIdx);
                    return false;
                }

                // 文字コードが不明なとき
                if (charset == null)
                {
                    charset = TextEnc.encTypeAutoDetect( iBin , 0 , iBinLen , true , "UTF-8");
                }
                string st4 = ByteConv.other2Uni( charset , iBin , iBinLen );
                if (st4 == null)
                {
                    break;
                }
                this.delete_multiBodyDecodeFile(partIdx);
                _multiBodyDecodeFile[partIdx] = "/Text/" + st4;
                _multiBodyDecodeSize[partIdx] = st4.Length;
                log(MSG + " Converted, OnMemory");
                return true;
            }


			//テキストに変換できない場合は、文字コード名を先頭に付けてバイナリを吐く。
			KjString skjs = new KjString(cType);
			// The new file's extension is the part of cType after '/', or "anyType". Example:
			// "text/csv" gives "csv".
			skjs.useLatter('/');
			if (skjs.NOZLS)
			{
				skjs.String = "anyType";
			}
			KjLog kjr2 = new KjLog(baseDir, priStr + "_TextFile_" + blkStr, 0, skjs.String);
			kjr2.writeBin_open(true);
            if (charset == null)
            {
                charset = TextEnc.encTypeAutoDetect( iBin , 0 , iBinLen , true , "UTF-8");
            }
			// The first line of the new file is the charset name followed by CRLF, and the raw
			// bytes follow unchanged.
			kjr2.writeBin_asASCII( charset + "\r\n");
			if (iBinLen > 0)
			{
				kjr2.writeBin_one(iBin, iBinLen);
			}
			kjr2.Close();

			this.delete_multiBodyDecodeFile(partIdx);
			_multiBodyDecodeFile[partIdx] = kjr2.FileName;
			_multiBodyDecodeSize[partIdx] = (int)kjr2.fileSize();
			log(MSG + " Converted, NewFile=\"" + _multiBodyDecodeFile[partIdx] + "\" ");
			return true;
		}



		/// <summary>
		/// Builds the header for a nested multipart block: the parent header with the block's own
		/// lines appended to it.
		/// </summary>
		private StringUtil resolv_IREKO_inheritateHeader( int partIdx )
		{
			//メールのヘッダにブロックのヘッダを継ぎ足したヘッダを作る

			KjString kjs = null ;
			string str = null ;

			log( "[resolv_IREKO_inheritateHeader][bIdx=" + partIdx + "] creating Header...");
			// Both headers are duplicated, because the loop consumes m_multi and rewrites
			// m_header, while _header and _multi must stay intact.
			StringUtil m_header = _header.duplicate();
			StringUtil m_multi;
			if (_multi[partIdx] == null)
			{
				eLog( "[resolv_IREKO_inheritateHeader][bIdx=" + partIdx + "] NO HEADER!?" , null ) ;
				m_multi = new StringUtil();
			}
			else
			{
				m_multi = _multi[partIdx].duplicate();
			}
			// The parent header is copied and each of the block's lines is appended after it. The
			// lookup of str also takes the parent line of the same field out (deleteYes), so the
			// nested message sees the block's values; str is only logged.
			while(true)
			{
				kjs = m_multi.getTop_asKjString( true , false) ;
				// The loop stops at the first line that lacks ':' or has an empty name, or when no
				// lines remain.
				if(kjs == null || !kjs.Divide(":") || kjs.isNOZLS_divFormer)
				{
					break;
				}
				str = m_header.getValue_igC(kjs.DivFormer
					,(string)null,true,false);
				m_header.put(kjs.String);
				log("[resolv_IREKO_inheritateHeader] out:\"" +
					str + "\"  in:\"" + kjs.String + "\" ");
			}
			m_header.deleteAllIfEmpty(7);

			return m_header;
		}


		private byte[] resolv_IREKO_inheriator( int partIdx)
		{
			StringUtil m_header = resolv_IREKO_inheritateHeader( partIdx ) ;

			// The merged header lines are joined with CRLF and converted to ASCII bytes for the
			// intermediate file.
			string m_headerS = m_header.get_connectedValue("\r\n", true);
		
			byte[] m_headerD = ByteConv.ToAscii( m_headerS ) ;
			return m_headerD;
		}



		/// <summary>
		///マルチパートのブロックを、ヘッダを継いだ中間ファイルに書き出して
		///新たなMailAnalyzeで解析する
		///</summary>
		private MailAnalyze resolv_IREKO(string baseDir , string classId, int partIdx)
		{
			// Writes the block as a standalone message and analyses it as a child instance. The
			// message consists of the merged header, a blank line and the block body.
			string MSG = "[resolv_IREKO][bIdx=" + partIdx + "]";
			log(MSG + " START. (classId=" + classId + ")");
			byte[] bData;

			bData = this._multiBody.getBindata(partIdx);
			if (bData == null)
			{
				log(MSG + " getBindata(" + partIdx + ") returned null.");
				return null;
			}

			byte[] hd;
			hd = resolv_IREKO_inheriator( partIdx ) ;

			log(MSG + " Writing INTERMEDIATE file...");
			// The intermediate work file is named from the class id with "_ireko" and the
			// extension "dat".
			KjLog kjw2 = new KjLog(baseDir, classId + "_ireko", 0, "dat");
			kjw2.writeBin_open(true);
			kjw2.writeBin_one( hd );
			kjw2.writeBin_asASCII("\r\n");
			kjw2.writeBin_one(bData);
			kjw2.Close();
			System.Threading.Thread.Sleep(20);
			log(MSG + " Analyzing start.");


			//新規mailAnalyzeを作成し、解析する
			MailAnalyze mAna = new MailAnalyze(false, baseDir, kjw2.FileName , DotMode.No );

            // The child reads the intermediate file with DotMode.No, so no dot handling is
            // applied. It takes the next sequence number and the parent's log, and its own
            // failures can be read through its isError.
            mAna.set_log(_log);
			mAna.analyze();

			//中間ファイルのパスを引き継ぐ
			_multiBodyDecodeFile[partIdx] = kjw2.FileName;
			// The intermediate file becomes this block's decoded result, so Dispose deletes it,
			// and its size is taken from the file.
			KjLog kjw3 = new KjLog(_multiBodyDecodeFile[partIdx], false);
			_multiBodyDecodeSize[partIdx] = (int)kjw3.fileSize();
			// The name is cleared, so get_cTypeName gives null for nested messages.
			_multiBodyContenName[partIdx] = null;
			log(MSG + " fname=\"" + _multiBodyDecodeFile[partIdx]
				+ "\" blockIndex=" + partIdx);
			return mAna;
		}

        /// <summary>
        ///添付メール(message/rfc822)のブロックを中間ファイルに書き出して
        ///新たなMailAnalyzeで解析する
        /// </summary>
		private MailAnalyze resolv_INLINE(string baseDir, string classId , int partIdx)
		{
			// Same flow as resolv_IREKO, but only the block body is written, because an attached
			// message carries its own header.
			string MSG = "[resolv_INLINE][bIdx=" + partIdx + "]";
			log(MSG + " START. (classId=" + classId + ")");
			byte[] bData;

            bData = this._multiBody.getBindata(partIdx);
			if (bData == null)
			{
				log(MSG + " getBindata(" + partIdx + ") returned null.");
				return null;
			}

			log(MSG + " Writing INTERMEDIATE file...");
			// The intermediate work file is named from the class id with "_inline" and the
			// extension "dat".
			KjLog kjw2 = new KjLog( baseDir, classId + "_inline", 0, "dat");
			kjw2.writeBin_open(true);
			kjw2.writeBin_one(bData);
			kjw2.Close();
			System.Threading.Thread.Sleep(20);
			log(MSG + " Analyzing start.");


			//新規mailAnalyzeを作成し、解析する
			MailAnalyze mAna = new MailAnalyze(false, baseDir, kjw2.FileName , DotMode.No );

            // The child is built with DotMode.No and the parent's log before analyze runs.
            mAna.set_log(_log);
            mAna.analyze();

			//中間ファイルのパスを引き継ぐ
			_multiBodyDecodeFile[partIdx] = kjw2.FileName;
			// As in resolv_IREKO, the intermediate file becomes the block's result, and its name
			// is cleared.
			KjLog kjw3 = new KjLog(_multiBodyDecodeFile[partIdx], false);
			_multiBodyDecodeSize[partIdx] = (int)kjw3.fileSize();
			_multiBodyContenName[partIdx] = null;
			log(MSG + " fname=\"" + _multiBodyDecodeFile[partIdx]
				+ "\" blockIndex=" + partIdx);
			return mAna;
		}


		/// <summary>
		///指定のContent-Typeのblockのindexを返す
		///ない場合は(-1)
		///</summary>
		private int mailBlock_getIndexByCtype(string ctype)
		{
			// Returns the first block whose stored type equals ctype exactly, or -1 when there is
			// none.
			log("[mailBlock_getIndexByCtype] _block_length=" + _block_length);
			for(int i = 0; i < _block_length; i++)
			{
				string tmp;
				tmp = this.get_cType(i ,"Error");
				if(tmp != null)
				{
					log("[mailBlock_getIndexByCtype][bIdx="+i+"] cType=\"" + tmp + "\" ");
					if(tmp.Equals(ctype))
					{
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		///Content-Typeからファイルの拡張子を返す。
		///（nullを渡した場合はnull）
		///</summary>
		public static string get_fileExtension(string cType_str)
		{
			// ConTypeList has four entries per row: the type and up to three extensions. The first
			// pass compares the argument itself against the type column, and the first matching
			// row wins, so "application/octet-stream" gives "bin".
			if(cType_str == null)
			{
				return null;
			}
			int max;
			int i;
			max = ConTypeList.Length;
			for(i = 0; i < max; i+=4)
			{
				if(cType_str.Equals(ConTypeList[i]))
				{
					return ConTypeList[i+1];
				}
			}

			// The second pass takes the text after ':' and before ';' and trims blanks, line
			// breaks and quotes. Example: "Content-Type: image/png; name=x" gives "png".
			KjString kjs = new KjString(cType_str);
			kjs.useLatter(':');
			kjs.useFormer(';');
			kjs.Trim(null, new char[] { ' ', '\t', '\r', '\n', '"' });

			max = ConTypeList.Length;
			for(i = 0; i < max; i+=4)
			{
				if(kjs.Equals(ConTypeList[i]))
				{
					return ConTypeList[i+1];
				}
			}

			//見つからない場合はファイル名に使えない文字を"_"に置換して返却
			kjs.swap_chars( ":/<>*?|\\\"" , "_" , true ) ;
			// Without a match, characters unusable in file names become '_'. Example:
			// "application/x-foo" gives "application_x-foo".
			return kjs.String;
		}

		/// <summary>
		///ファイル名の拡張子からContent-Typeを返す。
		///（見つからない場合はdef）
		/// </summary>
		public static string get_cType(string fname, string def)
		{
			// Maps a file's extension to a content type, and def, or application/octet-stream,
			// when there is none.
			if(def == null)
			{
				def = "application/octet-stream";
			}

			string[] ary_fInf = KjFile.get_fInfStrings( fname );
			if ( ary_fInf == null || ary_fInf[ 2 ] == null)
			{
				return def;
			}

			string extension = ary_fInf[ 2 ].ToLower() ;
			// A ".dat" file that passes isMail with flags 15, which requires Content-Type,
			// Received, Message-Id and From lines, is reported as message/rfc822.
			if ( extension.Equals("dat") )
			{
				if (MailAnalyze.isMail( fname , 15 ) )
				{
					return "message/rfc822" ;
				}
			}

			return getContentType_byExtension( extension , def) ;
		}

		public static string getContentType_byExtension(string extension , string def)
		{
			// The lowercased extension is compared without a dot against all three extension
			// columns, and the first row wins. Example: "xml" gives "text/xml" rather than
			// "application/xml", and "exe" gives "application/octet-stream".
			try
			{
				if(def == null)
				{
					def = "application/octet-stream";
				}
				// An empty extension returns def here, so the empty filler entries in the table
				// can never match.
				if( KjString.isNOZLS( extension ) )
				{
					return def ;
				}
				string lExtension = extension.ToLower() ;
				int i;
				for(i = 0; i < ConTypeList.Length; i += 4)
				{
					if(lExtension.Equals(ConTypeList[i+1]))
					{
						return ConTypeList[i];
					}
					if(lExtension.Equals(ConTypeList[i+2]))
					{
						return ConTypeList[i];
					}
					if(lExtension.Equals(ConTypeList[i+3]))
					{
						return ConTypeList[i];
					}

				}
			}

			catch
			{
			}
			// Any exception is swallowed, and def is returned.
			return def ;
		}


		/// <summary>
		/// multipartのブロックを、その中のtext/plainのパートに置き換えるか削除する。
		/// </summary>
		private void change_multiPartBlocks()
		{
			// Each pass stops at the first block that _change_blockContents replaced or deleted
			// and then restarts. The loop ends when a full pass over the first n indexes changes
			// nothing.
			int i;
			int n;
			bool done = false;

			n = this.BlockLength;

			log("[change_multiPartBlocks] start. mailBlock_Length=" + n);
			do
			{
				done = false;
				for (i = 0; i < n; i++)
				{
					if (_change_blockContents(i))
					{
						done = true;
						break;
					}
				}
			}while(done);
		}


		/// <summary>
		/// Flattens one multipart block. The first inner part whose strict header has Content-Type
		/// exactly "text/plain" replaces the block's header and body and is decoded again.
		/// Otherwise the whole block is deleted. Returns true whenever the block was changed.
		/// </summary>
		private bool _change_blockContents(int blkIdx)
		{
			int i;
			int n;
			byte[] bData2;
			int bData2Len;
			StringUtil sutl1;

			string cType = this.get_cType(blkIdx, null);
			if (cType == null)
			{
				return false;
			}
			if (cType.IndexOf("multipart/") != 0)
			{
				return false;
			}
				
			log("[_change_blockContents] multipart block is DETECTED. blockIndex=" + blkIdx);
			// The block's own boundary is used, taken from its own Content-Type with its case
			// kept.
			string boundary = get_valueOf(blkIdx,"content-Type","boundary","");
			if(boundary == null)
			{
				log("[_change_blockContents][?] multipart BUT boundary is NOT detected. blockIndex=" + blkIdx);
				return false;
			}

			boundary = "--" + boundary;
			// A missing body or a missing closing marker deletes the block, which still counts as
			// a change.
			byte[] hd1 = this.get_mBody(blkIdx,false);
			if(hd1 == null)
			{
				log("[_change_blockContents][?] get_mBody() returned null. blockIndex=" + blkIdx);
				this.mailBlock_delete(blkIdx);
				log("[_change_blockContents]  multipart block is DELETED.");
				return true;
			}
			byte[] hd2 = null;
			byte[] hd3 = null;
			KjByte.divideBy(hd1, boundary+"--"
				, ref hd2 , ref hd3 );
			if(hd2 == null)
			{
				log("[_change_blockContents][?] multipart boundary error. blockIndex=" + blkIdx);
				this.mailBlock_delete(blkIdx);
				log("[_change_blockContents]  multipart block is DELETED.");
				return true;
			}

			BindataUtil b1 = new BindataUtil();

			// Inner parts are split at the bare "--b" marker, without requiring a line break after
			// it.
			b1.split_byString( hd2 , boundary, -1);
			log("[_change_blockContents]  boundary=\"" + boundary + "\" blocks=" + b1.Length);
			n = b1.Length;


			sutl1 = null;
			string ctxt;
			for(i = 0; i < n; i++)
			{
				hd1 = null;
				int hd1Len = b1.getBindata(i, ref hd1);

				// Parts without a recognisable header get a null sutl1 and are skipped.
				sutl1 = extract_Header(hd1 , hd1Len, true, out bData2 , out bData2Len) ;
				ctxt = null ;
				if ( sutl1 != null )
				{
					ctxt = sutl1.getValue_igC("content-Type", null);
				}
				if (ctxt != null)
				{
					if (ctxt.Equals("text/plain") )
					{
						_multi[blkIdx] = sutl1;
						_multiBody.putDirectNS_nM(blkIdx, bData2, bData2Len);
						decode_parts(blkIdx,_baseDir);
						log("[_change_blockContents] block is REPLACED. blkIdx=" + blkIdx);
						return true;
					}
				}
			}

			this.mailBlock_delete(blkIdx);
			log("[_change_blockContents]  multipart block is DELETED.");
			return true;
		}

		/// <summary>
		/// keysのうち最初に見つかったヘッダ行の値を、エンコードされた部分ごとに分割して
		/// デコードし戻す。encFlagにはデコードした部分をtrueで戻す。
		/// 見つからない場合はnullを戻す。
		/// </summary>
		public StringUtil get_mailHeaderString( string[] keys , ref bool[] encFlag )
		{
			// Takes the first key, in array order, that has a top-level header line. Its value is
			// split into plain and encoded pieces, and the encoded ones are decoded. encFlag marks
			// those decoded pieces.
			int i;
			string wrk01 = null;
			for(i = 0; i < keys.Length; i++)
			{
				wrk01 = get_headerStr( keys[i] );
				if( wrk01 != null)
				{
					break;
				}
			}
			if( wrk01 == null)
			{
				return null;
			}

			KjString wrk02;
			wrk02 = new KjString(wrk01);
			// The value after the first ':' is taken, with leading blanks and tabs skipped.
			wrk02.Divide(":","Hungry?");
			wrk02.useLatter();
			wrk02.skip_theseChars(" \t", true, "");
			wrk01 = wrk02.ToString() ;
			// The value is split around "=?...?=" encoded words. A piece that both starts with
			// "=?" and ends with "?=" is decoded and flagged true, and plain text between them
			// stays as it is.
			StringUtil stu3 = KjString.split_by_embracingString(wrk01,"=?","?=",'?',2);
			log("[get_mailHeaderString] splitted to "+ stu3.Length);
			int cntStu3 = stu3.Length;

			encFlag = new bool[cntStu3];
			for(i = 0; i < cntStu3; i++)
			{
				int ccc=0;
				encFlag[i] = false;
				if( stu3.isStartsWith(i , "=?" ) )
				{
					ccc++;
				}
				if( stu3.isEndsWith(i , "?=" ) )
				{
					ccc++;
				}
				if( ccc == 2 )
				{
					string vof = stu3.getString(i);
					stu3.replaceOne(i,EncDec.decodeBase64Z( vof ));
					encFlag[i] = true;
				}
			}
			return stu3 ;
		}

		public string _get_subject(string def_str)
		{
			string[] wrk9 = new string[1];
			bool[] wrk8 = null;
			wrk9[0]="subject";
			StringUtil wrk7;
			wrk7 = get_mailHeaderString( wrk9 , ref wrk8);
			if(wrk7 == null)
			{
				return def_str;
			}
			// The decoded pieces are joined and cached in _Subject, which get_subject returns on
			// later calls.
			_Subject = wrk7.get_connectedValue(null);
			log("[_get_subject] connected values. \"" + _Subject + "\" ");
			return _Subject;
		}

		string _Subject = null;
		public string get_subject( string def_str)
		{
			string MSG = "[get_subject]";
			// A cached subject is returned without parsing again.
			if( _Subject != null )
			{
				return _Subject;
			}
			byte[] bin3 = KjByte.ABtoABAB(_crlfCode) ;

			byte[] bin1;
			byte[] bin2;
			int i;

			//_orig のヘッダ部から Subject:を捜し、継続行も含めて取り出す
			bin1 = null;
			i = -1;
			// Only the bytes before the first blank line are searched, so a body line that happens
			// to start with "Subject:" cannot match.
			if (!KjByte.divideBy(_orig, 0, _origLen, bin3, ref bin1, ref i))
			{
				log(MSG + " _orig contains NO Header. (cannot divide!)");
				return def_str;
			}
			if (bin1 == null || bin1.Length < 1)
			{
				log(MSG + " _orig contains NO Header. (Is this a mail?)");
				return def_str;
			}

			bin2 = null;
			i = -1;
			// The match needs a preceding line feed, so a Subject line that is the very first line
			// of the message returns def_str. i receives the position where collection starts.
			if (! KjByte.divideByW(bin1 , 0 , bin1.Length , "\nSubject:" , ref bin2 , ref i ))
			{
				return def_str;
			}

			log(MSG + " Detect Subject: byteArray in Header.  pos=" + i);

			BindataUtil b1 = new BindataUtil();
			int sectionEnd;
			// Collects the Subject line up to the next line break, then keeps collecting while the
			// following line starts with a space or tab, that is while it is folded.
			while(i >= 0)
			{
				log(MSG + " pos="+i);
				bin2 = null;
				sectionEnd = -1;
				if (!KjByte.divideBy(bin1 , i , bin1.Length , _crlfCode
					,ref bin2 , ref sectionEnd))
				{
					b1.put( bin1 , i , bin1.Length-i ) ;
					break;
				}
				if (bin2 == null || bin2.Length < 1)
				{ 
					log(MSG + " Divided by _crlfCode, but length ZERO.");
				}
				else
				{
					b1.putDirect(bin2, bin2.Length);
				}

#region ISO-2022-JP support
				if (sectionEnd < 0  || sectionEnd >= bin1.Length
					|| (bin1[sectionEnd] != 32 && bin1[sectionEnd] != 9))
				{
					break;
				}
				bool skipX2QConfirm ;
				skipX2QConfirm = false ;
				// This loop runs once. When the collected piece ends with "?=" and the folded line
				// continues with " =?charset?", and the charset is not iso-8859*, us-ascii or
				// utf*, i skips the folding blank. The two encoded words then join directly. In
				// every other case the blank is kept.
				while( KjByte.isEndsWith(bin2, bin2.Length, "?=") )
				{
					if(!KjByte.Equals(bin1, sectionEnd+1,
						bin1.Length , "=?" ))
					{
						break;
					}
					int ii = KjByte.indexOf(bin1 , "?" , sectionEnd + 3);
					if(ii <= 0)
					{
						break;
					}
					int jj = ii - (sectionEnd + 3);
					string charSet2 = ByteConv.other2Uni_byCount( "us-ascii",
						bin1 , sectionEnd + 3 , jj);
					log(MSG + " encTypeQ=" + charSet2);
					if(KjString.isNOZLS( charSet2 ))
					{
						break;
					}
					charSet2 = charSet2.ToLower();
					if(charSet2.StartsWith("iso-8859") || charSet2.StartsWith(
						"us-ascii") || charSet2.StartsWith("utf"))
					{
						break;
					}
					skipX2QConfirm = true ;
					i = sectionEnd + 1 ;
					log(MSG + " 継続記号削除 pos="+i+" encTypeQ="+charSet2);
					break;
				}
				if(!skipX2QConfirm)
				{
					i = sectionEnd ;
					log(MSG + " 継続記号残存 pos="+i);
				}
				if(i >= bin1.Length )
				{
					break ;
				}
#endregion
			}
			bin2 = b1.connectedData;
			if(bin2 == null || bin2.Length < 1)
			{
				log(MSG + " Collected, but Length ZERO.");
				return def_str;
			}

			// For pure-ASCII bytes, line breaks become spaces, and the gap between adjacent
			// ISO-2022-JP B-encoded words is removed. The result is then decoded and made
			// printable before caching.
			if (EncDec.isConvertableToASCII( bin2 , bin2.Length , true ) )
			{
				string outStr = ByteConv.Ascii2Uni(bin2,bin2.Length);
				if(KjString.isNOZLS( outStr ) )
				{
					return def_str;
				}
				outStr = outStr.Replace( '\r' , ' ' ) ;
				outStr = outStr.Replace( '\n' , ' ' ) ;
				outStr = outStr.Trim(' ','\t', '\x00a0') ;

				outStr = outStr.Replace("?= =?ISO-2022-JP?B?", "?==?ISO-2022-JP?B?");
				if (_log != null)
				{
					log( MSG + " Converted from ASCII, \"" + outStr + "\"") ;
				}
				outStr = EncDec.decodeBase64Z(outStr);
				if(outStr == null)
				{
					outStr = "" ;
				}
				outStr = outStr.Trim(' ','\t','\r','\n') ;

				if (_log != null)
				{
					log( MSG + " Converted Base64, \"" + outStr + "\"") ;
				}

				_Subject = EncDec.convToPrintable(outStr);
				return _Subject;
			}
			log( MSG + " 'out2' is containing NON-ASCII characters.");
			// Non-ASCII raw bytes are decoded with the top-level charset, or with a detected one
			// whose default is UTF-8.
			string encoding = get_headerStr("Content-type","charset",true);
			if(encoding == null)
			{
				encoding = TextEnc.encTypeAutoDetect( bin2 , 0 , bin2.Length , false , "UTF-8" );
			}
			log( MSG + " Decode byteArray as \"" + encoding + "\"");
			_Subject = ByteConv.other2Uni( encoding , bin2 , bin2.Length );
			log( MSG + " DEBUG!! _Subject=\"" + _Subject + "\" " );
			_Subject = EncDec.convToPrintable( _Subject ) ;
			// An empty result falls back to the piece-wise decoding in _get_subject.
			if(KjString.isNOZLS( _Subject ) )
			{
				log( MSG + " _Subject is NOZLS. Call _get_subject() for resolve...");
				return _get_subject(def_str);
			}
			log( MSG + " Got printable Unicode string. _Subject=\"" + _Subject + "\"" );
			return _Subject;
		}



		/// <summary>
		/// ヘッダの"from"または"reply-to"行より抜粋した
		/// メールアドレス[0]と名前[1]の文字列配列を戻す。
		/// </summary>
		public string[] get_From(bool isReplyTo , string def0 , string def1 )
		{
			// The result is always a two-element array of address and name, and both are defaults
			// when there is no header line.
			string[] ret = get_from_inner( isReplyTo , def0 , def1 ) ;

			if( ret == null )
			{
				ret = new string[2] ;
				ret[0] = def0 ;
				ret[1] = def1 ;
				return ret ;
			}
			return ret;
		}

		public string[] get_from_inner( bool isReplyTo , string def0 , string def1 )
		{
			string MSG = "[get_from_inner]";
			bool[] encFlagX = null;
			// Reads Reply-To or From and returns the address and the display name, or null when
			// the line is missing or has no pieces.
			string[] wrk9 = new string[1];
			if(isReplyTo)
			{
				wrk9[0]="reply-to";
			}
			else
			{
				wrk9[0]="from";
			}
			log( MSG + KjString.str_Enter + ", isReplyTo=" + isReplyTo);
			StringUtil wrk7;
			wrk7 = get_mailHeaderString( wrk9 , ref encFlagX);
			if(wrk7 == null)
			{
				return null;
			}

			string[] retvs = new string[2];
			retvs[0] = null;
			retvs[1] = null;

			KjString kjs = null;


			int i;
			int cntWrk7 = wrk7.Length;
			if ( cntWrk7 < 1 )
			{
				return null ;
			}
			// Pass 1 looks at unencoded pieces containing '@'. The text inside the last "<...>" is
			// taken when it holds '@', and otherwise the address is narrowed by extractMailAddress
			// and its first blank-separated token is used.
			for(i = 0; i < cntWrk7; i++)
			{
				if ( ! encFlagX[i] )
				{
					if ( _log != null)
					{
						log( MSG + " checking \"" +  wrk7.getString( i ) + "\"");
					}
					if( wrk7.isIncluding(i, "@" ) )
					{
						kjs = wrk7.getAsKjString(i , true);
						if(kjs != null)
						{
							if (kjs.chunk_Last("<" , ">" ,"in") != null
								&& kjs.isIncluding( "@") )
							{
								retvs[0] = kjs.ToString() ;
							}
							else
							{
								if ( _log != null)
								{
									log( MSG + " hoge@hoge type detected");
								}
								kjs = wrk7.getAsKjString(i , true);
								if(kjs != null)
								{
									extractMailAddress( ref kjs );
									retvs[0] = kjs.get_One(" \t"," \t");
									if ( _log != null)
									{
										log( MSG + " Got. retvs[0]=\"" + retvs[0] + "\" ");
									}
								}
							}
						}
					}
				}
				if ( retvs[0] != null)
				{
					break;
				}
			}

			// Pass 2: an encoded piece whose "<...>" content contains '@'.
			if ( retvs[0] == null )
			{
				log( MSG + " Try to detect from encoded string (with <>)...");
				for(i = 0; i < cntWrk7; i++)
				{
					if( encFlagX[i] && wrk7.isIncluding(i, "<" ) && wrk7.isIncluding(i, ">" ) )
					{
						KjString kjsz = wrk7.getAsKjString(i , true);
						if(kjsz != null)
						{
							kjsz.chunk( "<" , ">" , "in" ) ;
							if( kjsz.isIncluding( "@") )
							{
								retvs[0] = kjsz.ToString() ;
							}
						}
					}
					if ( retvs[0] != null)
					{
						break;
					}
				}
			}


			// Pass 3: an encoded piece that divides at '@' into two non-null sides.
			if ( retvs[0] == null )
			{
				log( MSG + " Try to detect from encoded string (without <>)...");
				for(i = 0; i < cntWrk7; i++)
				{
					if( encFlagX[i] && wrk7.isIncluding(i, "@" ) )
					{
						KjString kjsz = wrk7.getAsKjString(i , true);
						if(kjsz != null
							&& kjsz.Divide("@")
							&& kjsz.DivFormer != null
							&& kjsz.DivLatter != null
							)
						{
							retvs[0] = kjsz.ToString() ;
						}
					}
					if ( retvs[0] != null)
					{
						break;
					}
				}
			}


			if ( retvs[0] == null )
			{
				retvs[0] = def0 ;
			}

			// The name is first taken from the first decoded piece, with any "<...>" part cut out.
			// Both branches store the same string.
			for(i = 0; i < cntWrk7; i++)
			{
				if ( encFlagX[i] )
				{
					kjs = wrk7.getAsKjString(i , true);
					if(kjs != null)
					{
						if ( kjs.chunk( "<" , ">" , "out" ) != null)
						{
							retvs[1] = kjs.String;
						}
						else
						{
							retvs[1] = kjs.String ;
						}
					}
				}
				if (retvs[1] != null)
				{
					break;
				}
			}
			// Otherwise the first piece with a "<...>" part removed is used, trimmed of blanks,
			// quotes and parentheses.
			if ( retvs[1] == null)
			{
				if ( _log != null)
				{
					wrk7.dump(_log,MSG + " debug1 ");
				}
				for(i = 0; i < cntWrk7; i++)
				{
					kjs = wrk7.getAsKjString(i , true);
					if(kjs != null && kjs.chunk( "<" , ">" , "out") != null )
					{
						kjs.Trim( null , new char[] { ' ', '\u3000', '\t', '"', '(', ')' } ) ;
						retvs[1] = kjs.String;
					}
					if (retvs[1] != null)
					{
						break;
					}
				}
			}

			// Otherwise the first piece with "(...)" content is used.
			if ( retvs[1] == null )
			{
				if ( _log != null)
				{
					wrk7.dump(_log,MSG + " debug2 ");
				}
				for(i = 0; i < cntWrk7; i++)
				{
					kjs = wrk7.getAsKjString(i , true);
					if(kjs != null && kjs.chunk( "(" , ")" , "in") != null )
					{
						retvs[1] = kjs.String ;
					}
					if (retvs[1] != null)
					{
						break;
					}
				}
			}

			// As a last resort the name is the part of the address before '@', or def1 when the
			// address has no '@'.
			if ( retvs[1] == null )
			{
				KjString kjs2 = new KjString( retvs[0] );
				if ( kjs2.useFormer('@' ) )
				{
					retvs[1] = kjs2.String;
				}
				else
				{
					retvs[1] = def1;
				}
			}
			// Surrounding spaces and double quotes are removed from the name.
			if(retvs[1] != null)
			{
				retvs[1] = retvs[1].Trim(' ','\"');
			}
			log( MSG + " retvs[1]=\"" + retvs[1] + "\"");
			return retvs;
		}

		private void extractMailAddress( ref KjString fx )
		{
			// Narrows fx to the address. At each '<' or '>' the side with more '@' is kept. A tie
			// is broken by '.', and otherwise the latter side is kept. Example: for the form "name
			// <addr>", the '<' split keeps "addr>", and the '>' split then keeps "addr".
			while( fx != null)
			{
				bool countDown = true ;
				if(fx.Divide("<"))
				{
					countDown = false;
					int ccc = 0 ;
					int ddd = 0 ;
					if (fx.isIncluding_divFormer('@') )
					{
						ccc++;
					}
					if (fx.isIncluding_divLatter('@') )
					{
						ddd++;
					}
					if( ccc > ddd )
					{
						fx.useFormer();
					}
					else if( ccc < ddd )
					{
						fx.useLatter();
					}
					else
					{
						ccc= 0 ;
						ddd= 0 ;
						if (fx.isIncluding_divFormer('.') )
						{
							ccc++;
						}
						if (fx.isIncluding_divLatter('.') )
						{
							ddd++;
						}
						if( ccc > ddd )
						{
							fx.useFormer();
						}
						else
						{
							fx.useLatter();
						}
					}
				}
				if(fx.Divide(">"))
				{
					countDown = false;
					int ccc = 0 ;
					int ddd = 0 ;
					if (fx.isIncluding_divFormer('@') )
					{
						ccc++;
					}
					if (fx.isIncluding_divLatter('@') )
					{
						ddd++;
					}
					if( ccc > ddd )
					{
						fx.useFormer();
					}
					else if( ccc < ddd )
					{
						fx.useLatter();
					}
					else
					{
						ccc= 0 ;
						ddd= 0 ;
						if (fx.isIncluding_divFormer('.') )
						{
							ccc++;
						}
						if (fx.isIncluding_divLatter('.') )
						{
							ddd++;
						}
						if( ccc > ddd )
						{
							fx.useFormer();
						}
						else
						{
							fx.useLatter();
						}
					}
				}
				// The loop repeats until neither bracket is found.
				if( countDown )
				{
					return ;
				}
			}
			return ;
		}


		/// <summary>
		/// ヘッダの"Organization"行の値を戻す。無ければdefを戻す。
		/// </summary>
		public string get_Organization(string def)
		{
			bool[] encFlagX = null;
			string[] wrk9 = new string[1];
			wrk9[0]="Organization";
			StringUtil wrk7;
			wrk7 = get_mailHeaderString( wrk9 , ref encFlagX);
			if(wrk7 == null)
			{
				return def;
			}
			if(wrk7.Length < 1)
			{
				return def;
			}

			// The decoded pieces are joined, so encoded words in the value are returned decoded.
			return wrk7.get_connectedValue(null);
		}



		/// <summary>
		/// ヘッダの"date"行を取り出し、outYMDとoutHMSに文字表現の日付と時刻を入れ、
		/// epiLogの時間を返す。失敗時は-1を返す。
		/// </summary>
		public long get_date( 	string tzHere , ref string outYMD , ref string outHMS )
		{
			bool[] encFlagX = null;
			string[] wrk9 = new string[1];
			wrk9[0]="date";
			StringUtil wrk7;
			wrk7 = get_mailHeaderString( wrk9 , ref encFlagX);
			if(wrk7 == null)
			{
				return -1 ;
			}
			// Parses the joined Date value relative to tzHere. On failure it returns -1 and leaves
			// outYMD and outHMS unchanged.
			string str = wrk7.get_connectedValue(null) ;
			log( "[get_date] connected values. \"" + str + "\" ");

			long epiLog;
			long tmpEpiLogMin;
			int[] retvs = KjTime.convTime_fromStr_toYMDHMS(
             str , tzHere , out epiLog , out tmpEpiLogMin);
			if(retvs == null)
			{
				eLog( "[get_date] convTime_fromStr_toYMDHMS() returned null for \"" + str + "\" ",null ) ;
				return -1;
			}
			try
			{
				// The DateTime is built only so that out-of-range fields, such as month 13, throw
				// and are rejected.
				System.DateTime dt = new System.DateTime(
					retvs[0] , retvs[1] , retvs[2] , retvs[3] ,retvs[4] ,retvs[5] ) ;
			}
			catch (Exception ex)
			{
				eLog("[get_date] System.DateTime Exception.",ex);
				int kk;
				for(kk = 0; kk < 6; kk++)
				{
					eLog( "[get_date] ymdhms["+kk+"] = " + retvs[kk] , null );
				}
				return -1;
			}
			// The date is padded to widths 4, 2 and 2 with '/' separators, and the time to 2
			// digits each with ':' separators.
			outYMD = retvs[0].ToString().PadLeft(4,'0') + "/"
				+ retvs[1].ToString().PadLeft(2,'0') + "/"
				+ retvs[2].ToString().PadLeft(2,'0');
			outHMS = retvs[3].ToString().PadLeft(2,'0') + ":"
				+ retvs[4].ToString().PadLeft(2,'0') + ":"
				+ retvs[5].ToString().PadLeft(2,'0');
			return epiLog ;
		}

		/// <summary>
		/// mailBlockの中から最初に出現する「添付メール」の分析済みの情報への参照を
		/// 戻す。
		///（もしなければnullを戻す）
		///</summary>
		public MailAnalyze get_1stAttachedMail()
		{

			string MSG = "[get_1stAttachedMail]";
			log( MSG + KjString.str_Enter);
			{
				int i;
				int n;
				// message/rfc822 blocks that have no child instance, for example ones not marked
				// inline, are skipped.
				n = BlockLength;
				for(i = 0; i < n; i++)
				{
					string ctype;
					ctype=this.get_cType(i,"");
					if(ctype.Equals("message/rfc822") )
					{
						log( MSG + "[" + i + "] detected");
						if(_multiBodyInstance[i] != null)
						{
							return _multiBodyInstance[i];
						}
					}
				}
			}
			return null;
		}


		/// <summary>指定のcTypeのblockが見つかればその内容を返し、なければnullを返す。</summary>
		public string get_1stBlockContents(string ctype, bool recursive)
		{
			string MSG = "[get_1stBlockContents]";
			int i;


			log(MSG + KjString.str_Enter + ", ctype=" + ctype + " recursive=" + recursive);

			// A block of ctype whose decoded data is empty also counts as not found, because the
			// first file name is then null.
			string fpath = this.get_1stBlockFilename(ctype);
			if (fpath == null)
			{
				if (!recursive)
				{
					log( MSG + " \""  + ctype + "\"'s file is NOT found.");
					return null;
				}

				//再帰
				string s2 = null;
				// The recursive search goes depth first in block order and returns the first child
				// result that is not null.
				int n = this.BlockLength;
				for (i = 0; i < n; i++)
				{
					if (_multiBodyInstance[i] != null)
					{
						s2 = _multiBodyInstance[i].get_1stBlockContents(ctype, recursive);
						if (s2 != null)
						{
							break;
						}
					}
				}

				if (s2 == null)
				{
					log( MSG + " searched recursive;y, but \"" 
						+ ctype + "\"'s file is NOT found.");
					return null;
				}

				return s2;
			}

			// In-memory text is returned without its prefix, and a file is read through
			// KjLog.readFileContents.
			if (fpath.StartsWith("/Text/"))
			{
				return fpath.Substring(6);
			}

			KjLog kjl = new KjLog(fpath, false);
			string charset = null;
			int bdatLen = -1;
			string retv = null;
			kjl.readFileContents(
				ref retv, ref charset, ref bdatLen);

			if (retv == null)
			{
				eLog(MSG + " \"" + ctype + "\"'s file \"" + fpath + "\" is VOID.", null);
				return null;
			}
			return retv;
		}

		public string get_blocksContents(string ctype, string separator, int maxChars)
		{
			// Joins the decoded contents of every block of ctype with separator. A maxChars below
			// 1 means no limit.
			string MSG = "[get_blocksContents][" + ctype + "]";
			int i;
			StringBuilder strbuf;
			strbuf = new StringBuilder(1024);
			string[] fpath = this.get_blockFilenames(ctype);

			if (fpath == null)
			{
				log( MSG + " cType's block file is NOT found.");
				return null;
			}

			for (i = 0; i < fpath.Length; i++)
			{
				string dat = null;

				// This while runs once. In-memory text is used directly, and files are read with a
				// charset guessed from the block's attachment name.
				while(fpath[i] != null)
				{
					if (fpath[i].StartsWith("/Text/" ,StringComparison.OrdinalIgnoreCase))
					{
						dat = fpath[i].Substring(6);
						break;
					}
					
					KjLog kjl = new KjLog(fpath[i], false);
					kjl.log = _log ;
					string realFilename = getObjectname_inContentType_byRealFilename(fpath[i]);
					int xxx ;
					string charset = KjLog.getEnctype_byFilename( realFilename , out xxx ) ;

					log(MSG + " Reading \"" + fpath[i] + "\"...  (" + realFilename + ", " + charset + ")");
					dat = null;
					kjl.readFileContents(ref dat, ref charset, ref xxx);
					break;
				}

				// A block is appended only when it fits in maxChars together with what is already
				// collected, not counting separators. Example: with maxChars 10 and blocks of 6, 6
				// and 3 characters, the first and third are taken, totalling 9.
				bool separatorPut = false ;
				if(dat == null)
				{
					log(MSG + " file -or- /Text/ is empty");
				}
				else if( maxChars < 1)
				{
					separatorPut = true;
				}
				else if(maxChars >= (strbuf.Length + dat.Length))
				{
					separatorPut = true;
				}
				if(separatorPut)
				{
					if ( strbuf.Length > 0 )
					{
						strbuf.Append(separator);
					}
					strbuf.Append(dat);
					log(MSG + " Append " + dat.Length + " chars");
				}
			}
			// The result is null when nothing was appended.
			if(strbuf.Length < 1)
			{
				return null;
			}
			return strbuf.ToString();
		}

		/// <summary>
		/// Reverse lookup of the attachment name for the block whose decoded path equals workfile.
		/// It gives null when there is none or on any exception.
		/// </summary>
		private string getObjectname_inContentType_byRealFilename(string workfile)
		{
			try
			{
				int i;
				int n;
				n = _multiBodyDecodeFile.Length;
				for(i = 0; i < n; i++)
				{
					string tmp = _multiBodyDecodeFile[i];
					if ( tmp == null )
					{
						continue ;
					}
					if(tmp.Equals(workfile))
					{
						return _multiBodyContenName[i];
					}
				}
				return null;
			}
			catch
			{}
			return null;
		}

		public string get_1stBlockFilename(string ctype)
		{
			string[] ary = get_blockFilenames( ctype ) ;
			if ( ary == null )
			{
				return null;
			}
			// The first matching block's entry may itself be null when that block has no decoded
			// data.
			return ary[ 0 ];
		}

		public string[] get_blockFilenames(string ctype)
		{
			string MSG = "[get_blockFilenames]["+ctype+"]";
			int i;
			log(MSG + KjString.str_Enter);

			int n = BlockLength;

			// Blocks are matched by exact equality with the stored lowercase type.
			if(n < 1)
			{
				return null;
			}
			int[] idx = new int[n];
			int j = 0;

			for(i = 0; i < n; i++)
			{
				string str;
				str=get_cType(i,null);
				if ( str != null )
				{
					if (str.Equals(ctype))
					{
						idx[j] = i;
						j++;
					}
				}
			}

			if ( j < 1 )
			{
				log(MSG + " No Block Matched");
				return null;
			}

			string[] retv = new string[ j ] ;

			for(i = 0; i < j; i++)
			{
				// The result runs parallel to the matched blocks, and an entry is null where a
				// block has no usable decoded data.
				retv[i] = this.getFilename_decodedData(idx[i]);
				if(retv[i] == null)
				{
					log(MSG + " Empty contents, BlockNum=" + idx[i]);
				}
			}
			return retv;
		}

        /// <summary>
        /// メールの本文を返す。text/plain、text/htmlの順に探し、
        /// なければ単一パートの内容または添付メールの本文を返す。
        /// </summary>
		public string get_mailMainContents(string separator, int maxChars)
		{
			// The search order is: all text/plain blocks joined, then the first text/html block,
			// searched recursively. After that, a single-part mail yields block 0, and a multipart
			// mail yields the first child that has main contents.
			string fpath = null;
			int i;
			int n;

			fpath = get_blocksContents("text/plain", separator, maxChars);
			if (fpath != null)
			{
				return fpath;
			}

			fpath = get_1stBlockContents("text/html", true);
			if (fpath != null)
			{
				return fpath;
			}


			//マルチパート以外ならば
			if (_boundary == null)
			{
				if (BlockLength >= 1)
				{
					fpath = this.getFilename_decodedData(0);
                    if (fpath == null)
                    {
                        return fpath;
                    }
                    if (fpath.StartsWith("/Text/"))
                    {
                        return fpath.Substring(6);
                    }
                    string ctype;
                    if ((ctype = this.get_cType(0, null)) == null)
                    {
                        KjLog kjl = new KjLog(fpath, false);
                        string charset = "UTF-8";
                        int xxx = 65001;

                        fpath = null;
                        kjl.readFileContents(ref fpath, ref charset, ref xxx);
                        return fpath;
                    }

					// For a non-text single part, the content type string itself is returned, for
					// example "image/png", instead of the data.
					if ( ! (ctype.StartsWith("text/")) )
					{
						return ctype;
					}
					KjLog kjl2 = new KjLog(fpath, false);
					fpath = null;
					string charset2 = "UTF-8";
					int xxx2 = 65001;
					kjl2.readFileContents(ref fpath, ref charset2, ref xxx2);
					return fpath;
				}
				return null;
			}


			//マルチパートならば
			fpath = null;
			// For a multipart mail, each child is asked in block order.
			n = BlockLength;
			for (i = 0; i < n; i++)
			{
				if (_multiBodyInstance[i] != null)
				{
					fpath =_multiBodyInstance[i].get_mailMainContents(separator, maxChars);
					if ( fpath != null)
					{
						break;
					}
				}
			}
			return fpath;
		}


		/// <summary>mailBlockより、最初に出現する画像ファイルのContent-Typeを返す
		///（なければnullを戻す）
		///画像のファイル名はfnameに入れて返す
		///</summary>
		public string get_1stAttachedImagefile(out string fname)
		{
			// Finds the first block typed image/jpeg, image/tiff, image/gif or image/png. The type
			// is returned only when its decoded file exists on disk, so an in-memory result gives
			// null.
			int i;
			int n;
			int ret;
			string ctype = null;
			fname = null;
			n = BlockLength;
			ret = -1;
			for(i = 0; i < n; i++)
			{
				ctype = this.get_cType(i , null );
				log("[get_1stAttachedImagefile]["+i+"] cType=" + ctype);
				if(ctype != null)
				{
					ctype = ctype.ToLower();
					if(ctype.Equals("image/jpeg"))
					{
						ret = i;
						break;
					}
					if(ctype.Equals("image/tiff"))
					{
						ret = i;
						break;
					}
					if(ctype.Equals("image/gif"))
					{
						ret = i;
						break;
					}
					if(ctype.Equals("image/png"))
					{
						ret = i;
						break;
					}
				}
			}
			if ( ret < 0 )
			{
				return null;
			}
			fname = this.getFilename_decodedData(ret);
			if(KjFile.Exists(fname, false))
			{
				return ctype;
			}
			else
			{
				return null;
			}
		}

      public SSSutil get_Cc(string head_str)
      {
         StringUtil sutl;
         KjString kjs;
         // Collects every top-level line of head_str, such as Cc, joins the values with ',' and
         // parses them into address and name pairs.
         sutl = get_headerStrs(head_str);
         if (sutl == null)
         {
            return null;
         }
         StringBuilder bld = new StringBuilder(256);
         // The loop consumes sutl from the top and stops at the first empty entry.
         while (true)
         {
             kjs = new KjString(sutl.getTop(true));
             if (kjs.NOZLS)
             {
                 break;
             }
             if (kjs.Divide(":"))
             {
                 kjs.useLatter();
             }
             kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
             if(bld.Length > 0 )
             {
                bld.Append( ",");
             }
             bld.Append( kjs.String);
             continue;
         }
         return get_CcAddress(bld.ToString(), _log);
      }

      /// <summary>
      /// Splits an address list into SSSutil entries of address and name. An empty input gives an
      /// empty SSSutil, not null.
      /// </summary>
      public static SSSutil get_CcAddress(string src_str, DbgLog log)
      {
         KjString kjs;
         SSSutil strary = null;
         SSSutil wkstutl = new SSSutil();
         kjs = new KjString(src_str);
         kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
         if (kjs.NOZLS)
         {
            return wkstutl;
         }
         // Quoted strings are swapped for placeholders, which are kept in strary, so that commas
         // inside quotes do not split entries.
         kjs.embracingReplacer(
            '"' , '"' , false , ref strary , "|addr|" );

         string[] cmp_array_1 = new string[1];
         cmp_array_1[0] = "," ;
         string[] escape_array_1 = new string[1];
         escape_array_1[0]="，";
         // Encoded words are decoded with ',' and the full-width '，' passed as the replacement
         // pair, so decoded text does not add separators.
         string dst_str = EncDec.decodeBase64Z(kjs.String , cmp_array_1 , escape_array_1 ) ;
         StringUtil kjhtuf3 = new StringUtil();
         kjhtuf3.split_byString(dst_str, "," , false ,null);
         int n = kjhtuf3.Length;
         int ii;
         SSSutil retv123 = new SSSutil();
		 for(ii = 0; ii < n; ii++)
		{
			 kjs = kjhtuf3.getAsKjString(ii,true);
			 kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
			 if (log != null)
			 {
				 log.wLog("[get_CcAddress][" + ii + "] kjs2=\""+kjs.String+"\"" );
			 }
			if(kjs.not_NOZLS )
			{
				// Each entry is tried first as "name <address>" and then as a bare address with
				// text around it. Entries that fit neither form are skipped.
				string[] ary = get_Cc_sub(kjs , log);
				if ( ary != null )
				{
					KjString kika1 = new KjString(ary[0]);
					kika1.embracingReplacer_reverse(strary);
					KjString kika2 = new KjString(ary[1]);
					kika2.embracingReplacer_reverse(strary);
					// A quoted name comes back undecoded from the placeholder, so it is decoded here.
					kika2.String = EncDec.decodeBase64Z(kika2.String);
					kika2.Trim("", new char[] { ' ', '\t', '\u3000' });
					// A name that starts with '(' is replaced by its parenthesised text. A name
					// that has text before '(' keeps only that text.
					if(kika2.Divide("(") )
					{
						if(kika2.isNOZLS_divFormer )
						{
							kika2.useLatter();
							kika2.prepend("(");
							kika2.Trim_byPairRep('(',')',"");
							kika2.Trim("", new char[] { ' ', '\t', '\u3000' });
						}
						else
						{
							kika2.useFormer();
						}
						kika2.Trim("", new char[] { ' ', '\t', '\u3000' });
					}
					if ( kika2.isNull )
					{
						kika2.String = "";
					}
					retv123.put_nM(kika1.String , kika2.String , null ) ;
					continue ;
				}
				ary = get_Cc_sub2(kjs , log);
				if( ary != null)
				{
					KjString kika1 = new KjString(ary[0]);
					kika1.embracingReplacer_reverse(strary);
					KjString kika2 = new KjString(ary[1]);
					kika2.embracingReplacer_reverse(strary);
					kika2.String = EncDec.decodeBase64Z(kika2.String);
					kika2.Trim("", new char[] { ' ', '\t', '\u3000' });
					kika2.Trim_byPairRep('(',')',"");
					kika2.Trim("", new char[] { ' ', '\t', '\u3000' });
					// An empty name becomes the part of the address before '@'.
					if ( kika2.NOZLS )
					{
						kika2.String = kika1.String ;
						if ( kika2.Divide("@") )
						{
							kika2.useFormer();
						}
					}
					if ( kika2.isNull )
					{
						kika2.String = "";
					}

					retv123.put_nM(kika1.String , kika2.String , null ) ;
					continue ;
				}
			}
		}
		return retv123;
         
      }


		private static string[] get_Cc_sub(KjString kjs , DbgLog log)
		{
			if (log != null)
			{
				log.wLog("[get_Cc_sub] Enter.  kjs=\"" + kjs.String + "\"");
			}
			// Needs both '<' and '>'. The first "<...>" piece that contains '@' is the address,
			// with its brackets trimmed, and all other pieces joined form the name.
			if ( ! kjs.isIncluding('<' ) )
			{
				return null;
			}
			if ( ! kjs.isIncluding('>' ) )
			{
				return null;
			}
			StringUtil stutl = kjs.splitBy_embracingChar('<','>',false);
			int n = stutl.Length;
			int ii;
			int idx = -1;
			for(ii=0 ; ii<n ; ii++)
			{
				if(stutl.isStartsWith(ii ,'<') && stutl.isEndsWith(ii ,'>'))
				{
					if(stutl.isIncluding(ii ,"@"))
					{
						idx = ii ;
					}
				}
				if(idx != -1)
				{
					break;
				}
			}
			if(idx < 0)
			{
				return null;
			}
			StringBuilder sb2000 = new StringBuilder(512);
			for(ii=0 ; ii < n ; ii++)
			{
				if(ii != idx)
				{
					sb2000.Append( stutl.getString(ii) );
				}
			}

			KjString kjsw1000=stutl.getAsKjString(idx,true);
			if(kjsw1000 == null)
			{
				return null;
			}
			kjsw1000.Trim(null, new char[] { ' ', '\t', '<', '>' });
			string[] retv = new string[2];
			retv[0]=kjsw1000.String;
			retv[1]=sb2000.ToString().Trim(' ','\t','\u3000');
			return retv;
		}


      private static string[] get_Cc_sub2(KjString kjs, DbgLog log)
      {
         if (log != null)
         {
            log.wLog("[get_Cc_sub2] Enter.  kjs=\"" + kjs.String + "\"");
         }
         StringUtil stutl ;
         // Splits at blanks, angle brackets and parentheses. The first token that contains '@' but
         // neither starts nor ends with it is the address.
         stutl = kjs.splitBy_chars(true, false, new char[] { ' ', '\t', '<', '>', '(', ')' });
         if (stutl == null)
         {
            return null;
         }
         int n = stutl.Length;
         int ii;
         int idx = -1;
         for (ii = 0; ii < n; ii++)
         {

            if (!stutl.isStartsWith(ii, '@') 
					&& ! stutl.isEndsWith(ii, '@') )
            {
                if (stutl.isIncluding(ii, "@"))
                {
                    idx = ii;
                }
            }
            if (idx != -1)
            {
                break;
            }
         }
         if (idx < 0)
         {
            return null;
         }

			string tmp = stutl.get_Item( idx );
			// The name is the original text before and after the address token, joined and
			// trimmed. A trailing "(comment)" is stripped of its parentheses later by
			// get_CcAddress.
			if (!kjs.Divide(tmp) )
			{
				return null;
			}
		StringBuilder sb2000 = new StringBuilder(512);

		sb2000.Append( kjs.DivFormer);
		sb2000.Append( kjs.DivLatter);
		string[] retv = new string[2];
		retv[0]=tmp ;

		retv[1]=sb2000.ToString().Trim(' ','\t');

		return retv;
      }
   

   #region public staticな(サーバのモジュールで直接使われうる)メソッド(もの)
   /// <summary>対象ファイルがメールファイルかどうか返す</summary>
   public static bool isMail(string fname , int flags)
   {
      return isMail( fname , flags , null);
   }

   /// <summary>
   /// Reads at most the first 10000 bytes and splits them into lines. Each flag bit requires a line
   /// starting with a given name ignoring case: 1 Content-Type, 2 Received, 4 Message-Id, 8 From.
   /// Flags 0 accept any readable non-empty file.
   /// </summary>
   public static bool isMail(string fname , int flags , DbgLog log)
   {
      int i;
      KjLog kjl1 = new KjLog( fname , false ) ;
      byte[] bin1 = null;
      int binLen = -1;
      if(! kjl1.readBinData( 10000 ,ref bin1, out binLen ) )
      {
         kjl1.Close();
         return false;
      }
      kjl1.Close();
      if ( binLen  < 1 )
      {
         return false;
      }


      BindataUtil b1 = new BindataUtil();
      b1.Log = log ;
		// The line break code is detected from the bytes read here, independently of any instance.
		byte[] codecode = KjByte.get_CRLFbyteCode( bin1 , binLen );
		bool zeresult;
		b1.split_byBindata( bin1 , binLen , codecode , codecode.Length ,false , true , 100 , out zeresult);
      if((flags & 1) > 0)
      {
         i = b1.getIndex_startsWith_igC("Content-Type:" , -1 );
         if(i == -1)
         {
            return false;
         }
      }
      if((flags & 2) > 0)
      {
         i = b1.getIndex_startsWith_igC("Received:" , -1 );
         if(i == -1)
         {
            return false;
         }
      }
      if((flags & 4) > 0)
      {
         i = b1.getIndex_startsWith_igC("Message-Id:" , -1 );
         if(i == -1)
         {
            return false;
         }
      }
      if((flags & 8) > 0)
      {
         i = b1.getIndex_startsWith_igC("From:" , -1 );
         if(i == -1)
         {
            return false;
         }
      }
      return true;
		

   }

		public static string create_rfc2231filename(string fname , string encType , string elemName)
		{
			int i;

			string flagAbp = fname;
			// A name made only of letters, digits and '.' is written plainly. Under 60 characters
			// it becomes "elem=name". Longer names are cut into 60-character sections "elem*0=…",
			// "elem*1=…" joined with ";\r\n", so 130 characters give 3 sections.
			if(EncDec.isAZaz09ASCII(flagAbp , new char[] { '.' } ) )
			{
				if(fname.Length < 60)
				{
					return elemName + "=" + fname;
				}
				KjString kjs = new KjString(fname);
				StringUtil su = kjs.splitByLength(60);
				int susiz = su.Length; 
				for(i = 0; i < susiz; i++)
				{
					string[] ary1 = new string[5];
					ary1[0] = elemName ;
					ary1[1] = "*";
					ary1[2] = "" + i;
					ary1[3] = "=";
					ary1[4] = su.getString(i);
					string msga = string.Concat(ary1);
					su.replaceOne(i, msga);
				}
				return su.get_connectedValue(";\r\n");
			}
			
			// Other names are encoded into bytes in encType. If that fails, a fixed notice text is
			// encoded instead, and "?" is returned when even that fails.
			StringUtil su3 = new StringUtil();
			// encType is passed by ref, so the value written into the first section is whatever
			// getEncoding left in it.
			System.Text.Encoding encod = TextEnc.getEncoding( ref encType );

			StringBuilder bld = new StringBuilder(128);
			byte[] ary1b = null;
			try
			{
				ary1b = encod.GetBytes( fname ) ;
			}
			catch{}
			if(ary1b == null )
			{
				try
				{
					ary1b = encod.GetBytes( "Couldnot_encode_by_" + encType) ;
				}
				catch{}
				if(ary1b == null )
				{
					return "?";
				}
			}


			// Bytes outside A-Z, a-z and 0-9 become "%XX" in uppercase hex, for example a space
			// becomes "%20". A section closes once it exceeds 60 characters, so it can be up to 63
			// long.
			for(i = 0; i < ary1b.Length; i++)
			{
				if(EncDec.isAZaz09ASCIIcode(ary1b[i]))
				{
					char cc=Convert.ToChar( ary1b[i]);
					bld.Append(cc);
				}
				else
				{
					string bary3 = (ary1b[i] ).ToString("X2");
					bld.Append('%');
					bld.Append(bary3);
				}
				if(bld.Length > 60)
				{
					string jki2 = bld.ToString();
                    su3.put(jki2);
					bld = new StringBuilder(128);
				}
			}
			string bdz2 = bld.ToString();
			if(! KjString.isNOZLS(bdz2) )
			{
				su3.put(bdz2);
			}

			// The first section is written as "elem*0*=charset''…" with the charset lowercased,
			// and later ones as "elem*N*=…". All sections are joined with ";\r\n".
			int susiz2=su3.Length;
			encType = encType.ToLower();
			for(i = 0; i < susiz2; i++)
			{
				string[] ary2=new string[6];
				string bdz3 = su3.getString(i);
				if(i == 0)
				{
					ary2[0] = elemName;
					ary2[1] = "*";
					ary2[2] = "" + i;
					ary2[3] = "*=";
					ary2[4] = encType;
					ary2[5] = "''" + bdz3;
					su3.replaceOne(i, string.Concat(ary2));
				}
				else
				{
					string[] ary3=new string[5];
					ary3[0] = elemName;
					ary3[1] = "*";
					ary3[2] = "" + i;
					ary3[3] = "*=";
					ary3[4] = bdz3;

                    su3.replaceOne(i, string.Concat(ary3));
				}
			}			
			return su3.get_connectedValue(";\r\n");
		}

     public static bool convertFileToBase64File(string binfile, string cType, string name0, string name_charset,
         string cDisp, bool rfc2231ct, bool rfc2231cd, string fname, ref MonitoredInt cancel , DbgLog log)
     {
         // Keywords in both paths are expanded before use. A missing or empty source file gives
         // false.
         binfile = KjLog.convert_Keywords(binfile);
         fname = KjLog.convert_Keywords(fname);
         string[] exname = new string[2];
         exname[0] = null;
         exname[1] = null;
         int flsize = (int)KjFile.Size(binfile);
         if (flsize < 1)
         {
             return false;
         }
         exname[0] = convertToAttachmentName(name0, name_charset, " name", rfc2231ct);
         exname[1] = convertToAttachmentName(name0, name_charset, " filename", rfc2231cd);

         // The part header puts the name and filename parameters on their own lines. Those lines
         // start with a space, which makes them continuation lines of the preceding field.
         StringBuilder sb2 = new StringBuilder(256);
         sb2.Append("Content-Type: " + cType + ";");
         sb2.Append("\r\n");
         sb2.Append(exname[0]);
         sb2.Append("\r\n");
         sb2.Append("Content-Transfer-Encoding: base64");
         sb2.Append("\r\n");
         sb2.Append("Content-Disposition: " + cDisp + ";");
         sb2.Append("\r\n");
         sb2.Append(exname[1]);
         sb2.Append("\r\n");
         sb2.Append("\r\n");
         if (log != null)
         {
             log.wLog("convB64 S");
         }
		 // The file is written as the part header followed by base64 of the source in 76-character
		 // CRLF lines. cancel is passed by ref to the encoder, and a negative result gives false.
		 int intret = EncDec.convToBase64file_fromFile(
			binfile , fname , 76 , "\r\n" , sb2.ToString() , true, ref cancel);
		 if (log != null)
		 {
            log.wLog("convB64 E");
         }
		 if (intret < 0)
		 {
			return false;
		 }
		 return true;
	}

   /// <summary>
   /// 添付ファイル名の要素(name=、filename=等)を、必要に応じてエンコードして作る。
   ///</summary>
   public static string convertToAttachmentName(string name , string encType ,
      string prefix , bool rfc2231)

   {
      // A null charset becomes UTF-8 and a null name becomes "". With rfc2231 set, the RFC 2231
      // section form is used.
      if(encType == null)
      {
         encType = "UTF-8";
      }
      if(name == null)
      {
         name = "";
      }
      if( rfc2231 )
      {
         return create_rfc2231filename( name , encType , prefix );
      }

      // A non-ASCII name is quoted and encoded in encType. An ASCII name containing ';', space,
      // tab or '"' is quoted and encoded as US-ASCII. Otherwise the result is plain, for example "
      // name=a.txt".
      if( ! EncDec.isASCII(name , true , new char[0] ) )
      {
         return prefix + "=\"" 
            + EncDec.encodeToB64encoding(
               name,encType)
            + "\"";
      }
      char[] chary2 = new char[4] ;
      chary2[0]=';' ;
      chary2[1]=' ';
      chary2[2]='\t';
      chary2[3]='\"';

      if( name.IndexOfAny( chary2 ) >= 0 )
      {
         return prefix + "=\"" + EncDec.encodeToB64encoding(name,"US-ASCII") + "\"";
      }
      return prefix + "=" + name;
   }

   /// <summary>
   /// ASCIIファイルの内容にMIMEパートヘッダを付けて、添付ファイル形式のファイルに書き出す。
   ///</summary>
    public static bool convertFileToAttachmentFile(string asciiFile, string cType, string name0, string name_charset,
        string cDisp, bool rfc2231ct, bool rfc2231cd, string ctEnc,  string fname)
   {
      // Writes a part header and then the lines of an ASCII file, as a UTF-8 file with CRLF line
      // ends. It returns true without checking the writes.
      asciiFile = KjLog.convert_Keywords(asciiFile);
      fname = KjLog.convert_Keywords(fname);
      KjLog kjl1 = new KjLog( fname , true ) ;
      kjl1.writeText_open("UTF-8" , true , "\r\n" , false ) ;
      string[] exname = new string[2] ;

      // Unlike convertToAttachmentName, an ASCII name is written unquoted here even when it
      // contains ';' or blanks.
      if(rfc2231ct)
      {
         exname[ 0 ] = create_rfc2231filename( name0 , name_charset , " name" ) ;
      }
      else if( ! EncDec.isASCII(name0 , true , new char[0] ) )
      {
         exname[ 0 ] = " name=\"" 
            + EncDec.encodeToB64encoding(
               name0,name_charset) + "\"";
      }
      else
      {
         exname[ 0 ] = " name=" + name0 ;
      }



      if(rfc2231cd)
      {
         exname[ 1 ] = create_rfc2231filename( name0 , name_charset , " filename" ) ;
      }
      else if( ! EncDec.isASCII(name0 , true , new char[0] ) )
      {
         exname[ 1 ] = " filename=\"" 
            + EncDec.encodeToB64encoding(
               name0,name_charset
               ) + "\"";
      }
      else
      {
         exname[ 1 ] = " filename=" + name0 ;
      }

      kjl1.writeText_one( "Content-Type: " + cType +  ";");
      kjl1.writeText_one( exname[ 0 ]);
      kjl1.writeText_one("Content-Transfer-Encoding: "+ctEnc);
      kjl1.writeText_one( "Content-Disposition: " + cDisp + ";");
      kjl1.writeText_one( exname[ 1 ]);
      kjl1.writeText_one("");

      KjLog kjl2 = new KjLog( asciiFile , false ) ;
      StringUtil su = kjl2.readFile( "us-ascii" , true , null ) ;
      kjl2.Close();
      kjl2 = null;
      kjl1.writeStringUtil( su , null );

      kjl1.Close();
      kjl1 = null;

      return true;
   }


    #region old presentation logic - getter methods related to Received
    /// <summary>
    /// Received行から中継元のIPv4アドレスをカンマ区切りで返す。
    /// </summary>
    public string get_ReceivedList()
    {
        // Collects one IPv4 address per Received line, joined with ','. It returns "" when there
        // is no header, no Received line, or an exception.
        string MSG = "[get_ReceivedList]";

        //[xxx.xxx.xxx.xxx]形式があればそれを採用し、無ければ from の次の語、
        //または ( ) 内の部分を取り出す（IPv4のみ）
        string str ;
        bool isFirst = true;
        try
        {
            if ((_log != null))
            {
                log(MSG + KjString.str_Enter);
            }

            if ((_header == null))
            {
                eLog(MSG + " _header null", null);
                return "";
            }

            StringUtil kuts = null;
            _header.collect_startsWith_igC(ref kuts, "Received:", false );
            if ((kuts == null))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(512);
            int kutsn;
            KjString kjs ;
            kutsn = kuts.Length;
            // Each Received line is taken from the top of kuts, and the loop stops early when none
            // is left.
            for(int kue = 0;(kue<kutsn);kue++)
            {
                kjs = kuts.getTop_asKjString( true , false) ;
                if(kjs == null )
                {
                    break ;
                }
                int eee;
                // Bracketed "[...]" text that is an IPv4 address is used first.
                str=kjs.get_nonNestedEmbracingString(0, '[', ']', false, null, out eee);
                if (str == null)
                {
                    int i;
                    // Without brackets, the word after "from" is used when it is an IPv4 address.
                    if ((i = kjs.indexOf_igC(0, "from")) >= 0)
                    {
                        i += 4;
                        if ((i = kjs.indexOutofAny( " \t\r\n" , i )) >= 0)
                        {
                            str = kjs.substringUntil( i , " \t\r\n" ,null , true );
                            if (TcpUdpStat.isIpv4AddressNumeric(str))
                            {
								if (! isFirst)
								{
									sb.Append( ',');
								}
                                sb.Append(str);
								isFirst = false;
                            }
                            else
                            {
                                eLog(MSG + " Unknown type: " + kjs.String, null);
                            }
                        }
                    }
                }
                else if (TcpUdpStat.isIpv4AddressNumeric(str))
                {
					if ( ! isFirst )
					{
						sb.Append( ',');
					}
                    sb.Append(str);
					isFirst = false ;
                }
                else
                {
                    // With non-address brackets, the first "(...)" whose content is an IPv4
                    // address is used, and any text from ':' on is dropped. A line that matches
                    // none of these forms is only logged.
                    bool ppp=false;
		    while( kjs.DivideKey( "(" , null , 0 , " \t" ) )
		    {
			    KjString kjs6 = new KjString( kjs.DivLatter);
			    if( ! kjs6.Divide( ")" ) )
			    {
				    break;
			    }
			    kjs6.useFormer();
                if (! TcpUdpStat.isIpv4AddressNumeric(kjs6.String))
                {
                    break;
                }
			   	if(kjs6.Divide(":") )
			    {
				    kjs6.useFormer();
			    }
				if ( ! isFirst )
				{
					sb.Append(",");
				}
                sb.Append(kjs6.String);
				isFirst = false;
				ppp=true;
				break;
                 }
					if( ! ppp)
					{
                    eLog(MSG + " Unknown type: " + kjs.String, null);
					}
                }
            }

			str = sb.ToString();
			if(_log != null)
			{
				log( MSG + " End, retv=" + str);
			}
			return str ;
		}
		
	
		catch(Exception e)
		{
			eLog(MSG, e);
		}
		return "";
}
#endregion

	/// <summary>メールアドレスならローカル部[0]とドメイン部[1]を返し、
	/// そうでなければnullを返す。</summary>
	public static string[] isMailAddress(string str)
	{
		// Parenthesised comments are removed and the "<...>" content is taken, then blanks and
		// quotes are trimmed. Anything still containing '<', '>', ',' or '"' is rejected.
		KjString kjs = new KjString(str);
		kjs.chunk("(", ")", "out");
		kjs.chunk("<", ">", "in");
		kjs.Trim(null, new char[] { ' ', '\t', '"' });
		if (kjs.isIncludingAny(new char[] { '<', '>', ',', '"' }))
		{
			return null;
		}
		// The split is at the first '@'. Both sides must be non-empty, so a second '@' stays in
		// the domain and is rejected below.
		if (!kjs.Divide("@"))
		{
			return null;
		}
		if (kjs.isNOZLS_divFormer)
		{
			return null;
		}
		if (kjs.isNOZLS_divLatter)
		{
			return null;
		}
		string localPart = kjs.DivFormer;
		kjs.useLatter();
		// The domain must contain '.', must not start with '.', and must contain no '@' or ';'.
		if (!kjs.isIncluding('.'))
		{
			return null;
		}
		if (kjs.StartsWith("."))
		{
			return null;
		}
		if (kjs.isIncludingAny(new char[] { '@', ';' }))
		{
			return null;
		}
		string[] retv = new string[2];
		retv[0] = localPart;
		retv[1] = kjs.String;
		return retv;
	}

	public static bool isCommentableASCII(string str)
	{
		string strw = str;
		char[] cary = new char[4];
		cary[0] = '(';
		cary[1] = ')';
		cary[2] = '<';
		cary[3] = '>';

		// True when EncDec.isASCII accepts the string with the characters ( ) < > passed as its
		// list.
		if(EncDec.isASCII(strw,cary))
		{
			return true;
		}
		return false;
	}


	/// <summary>任意のメールコメントデータのエンコードを決定して戻す。
	/// 以下の優先順位で決定
	/// ・コメントが半角ASCIIであれば、US-ASCIIとする。
	/// ・コメントが半角ASCII＋Latinであれば、ISO-8859-1とする。
	/// ・ISO-2022-JPに変換できるなら、ISO-2022-JPとする。
	/// ・何れでもなければ、UTF-8とする。
	/// </summary>
	public static string getEncType_forComment(string comm)
      {
		if(isCommentableASCII(comm))
		{
			return "US-ASCII";
		}
		if(EncDec.isLatin(comm, true, new char[0]))
		{
			return "ISO-8859-1";
		}
		string iso = "ISO-2022-JP" ;
		// A non-null result from Uni2Other counts as convertible. iso is passed by ref, and its
		// value afterwards is what gets returned.
		if(ByteConv.Uni2Other(comm,ref iso) != null)
		{
			return iso;
		}
		return "UTF-8";
		
      }


		/// <summary>
		///表示名、Content-Type、拡張子説明の３要素ずつの表。
		///</summary>
		public static string[] cTypeTable = { "application/octet-stream" , "application/octet-stream" , "汎用"
		 , "Image: JPEG", "image/jpeg", ".jpg, .jpe, .jpeg"
		 , "Image: TIFF", "image/tiff", ".tiff, .tif"
		 , "Image: GIF", "image/gif", ".gif"
		 , "Image: PNG", "image/png", ".png"
		 , "Image: BMP", "image/bmp", ".bmp (Bitmap)"
		 , "Video: MPEG", "video/mpeg", ".mpg, .mpeg (MPEG)"
		 , "Video: FLV", "video/x-flv", ".flv (Flash Video)"
		 , "Video: QuickTime", "video/quicktime", ".mov, .qt (QuickTime)"
		 , "Video: MS avi", "video/x-msvideo", ".avi (Windows Media Player)"
		 , "Video: MS asf", "video/x-ms-asf", ".asf, .asx (Windows Media Player)"
		 , "Video: MS wmv", "video/x-ms-wmv", ".wmv (Windows Media Player)"
		 , "Video: Flash swf", "application/x-shockwave-flash", ".swf, .swfl (Flash Video)"
		 , "Audio: Midi", "audio/x-midi", ".midi, .mid (MIDI)"
		 , "Audio: MP3", "audio/mpeg", ".mp3 (MPEG Audio)"
		 , "Audio: Real", "audio/x-pn-realaudio", ".ra, .ram (Real Player Audio)"
		 , "Audio: Wave", "audio/x-wav", ".wav (Wave)"
		 , "圧縮 zip", "application/zip", ".zip"
		 , "圧縮 tar", "application/x-tar", ".tar"
		 , "圧縮 gzip", "application/x-gzip", ".gz, .tgz"
		 , "圧縮 gtar", "application/x-gtar", ".gtar"
		 , "圧縮 LHA", "application/x-lha", ".lzh, .lha"
		 , "HTMLファイル", "text/html", "HTMLのソースコード"
		 , "XMLファイル", "text/xml", "XMLファイル"
		 , "テキスト", "text/plain", ".txt, .text (テキストファイル)"
		 , "MS Excel", "application/vnd.ms-excel", ".xls (MSエクセルのシート)"
		 , "MS Word", "application/msword", ".doc (MSワード文書)"
		 , "MS PowerPoint", "application/mspowerpoint", ".ppt, .ppz (MSパワーポイント)"
		 , "メールファイル", "message/rfc822", "メール"
		 , "X.509証明書", "application/pkix-cert", ".cer, .crt, .der"
		 , "PKCS#7証明書", "application/pkcs7-mime", ".p7c"
		 , "S/MIME クリア署名", "application/pkcs7-signature", ".p7s (クリア署名)"
		 , "S/MIME 署名/暗号化", "application/pkcs7-mime", ".p7m (暗号化、及び非分離署名)"
		 , "S/MIME クリア署名(旧表記)", "application/x-pkcs7-signature", ".p7s (クリア署名)"
		 , "X.509証明書(旧表記)", "application/x-x509-ca-cert", ".crt"
		 , "S/MIME (旧表記)", "application/x-pkcs7-mime", ".p7m"
		};


		/// <summary>
		///Content-Typeと最大３つの拡張子の４要素ずつの表。
		///get_fileExtension , getContentType_byExtension で使う。
		///</summary>
		public static string[] ConTypeList = { "image/tiff", "tiff", "tif", ""
		 , "image/jpeg", "jpg", "jpeg", "jpe"
		 , "image/gif", "gif", "", ""
		 , "image/png", "png", "", ""
		 , "image/bmp", "bmp", "", ""
		 , "image/ief", "ief", "", ""
		 , "text/plain", "txt", "text", ""
		 , "text/html", "htm", "html", ""
		 , "text/xml", "xml", "", ""
		 , "text/css", "css", "", ""
		 , "text/richtext", "rtx", "", ""
		 , "text/tab-separated-values", "tsv", "", ""
		 , "text/vnd.wap.wml", "wml", "", ""
		 , "text/vnd.wap.wmlscript", "wmls", "", ""
		 , "application/xml", "xml", "", ""
		 , "application/font-tdpfr", "pfr", "", ""
		 , "application/futuresplash", "spl", "", ""
		 , "application/mac-binhex40", "hqx", "", ""
		 , "application/mac-compactpro", "cpt", "", ""
		 , "application/msword", "doc", "", ""
		 , "application/mspowerpoint", "ppt", "ppz", "pps"
		 , "application/octet-stream", "bin", "dms", "exe"
		 , "application/oda", "oda", "", ""
		 , "application/pdf", "pdf", "", ""
		 , "application/postscript", "ai", "eps", "ps"
		 , "application/powerpoint", "ppt", "", ""
		 , "application/rtf", "rtf", "", ""
		 , "application/x-gtar", "gtar", "", ""
		 , "application/x-gzip", "gz", "tgz", ""
		 , "application/x-sh", "sh", "", ""
		 , "application/x-csh", "csh", "", ""
		 , "application/x-tar", "tar", "", ""
		 , "application/x-httpd-cgi", "cgi", "", ""
		 , "application/x-javascript", "js", "", ""
		 , "application/x-lha", "lzh", "lha", ""
		 , "application/zip", "zip", "", ""
		 , "application/x-zip-compressed", "zip", "", ""
		 , "application/x-rar-compressed", "rar", "", ""
		 , "application/vnd.ms-excel", "xls", "", ""
		 , "application/x-shockwave-flash", "swf", "swfl", ""
		 , "application/x-smaf", "mmf", "", ""
		 , "audio/basic", "au", "snd", ""
		 , "audio/mpeg", "mpga", "mp2", "mp3"
		 , "audio/mp4", "m4a", "", ""
		 , "audio/x-midi", "midi", "mid", ""
		 , "audio/x-pn-realaudio", "ra", "ram", ""
		 , "audio/x-wav", "wav", "", ""
		 , "audio/wav", "wav", "", ""
		 , "video/mpeg", "mpg", "mpeg", "mpe"
		 , "video/x-flv", "flv", "", ""
		 , "video/flv", "flv", "", ""
		 , "flv-application/octet-stream", "flv", "", ""
		 , "video/mp4", "mp4", "", ""
		 , "video/x-msvideo", "avi", "", ""
		 , "video/x-m4v", "m4v", "mp4v", ""
		 , "video/m4v", "m4v", "mp4v", ""
		 , "video/quicktime", "qt", "mov", ""
		 , "video/x-msvideo", "avi", "", ""
		 , "video/x-ms-asf", "asf", "asx", ""
		 , "video/x-ms-wma", "wma", "", ""
		 , "video/x-ms-wax", "wax", "", ""
		 , "video/x-ms-wmv", "wmv", "", ""
		 , "video/x-ms-wvx", "wvx", "", ""
		 , "video/x-ms-wm", "wm", "", ""
		 , "video/x-ms-wmx", "wmx", "", ""
		 , "video/x-ms-wmz", "wmz", "", ""
		 , "video/x-ms-wmd", "wmd", "", ""
		 , "video/3gpp", "3gp", "", ""
		 , "video/3gpp2", "3g2", "", ""
		 , "video/x-matroska", "mkv", "", ""
		 , "audio/3gpp", "3gp", "", ""
		 , "audio/3gpp2", "3g2", "", ""
		 , "application/pkcs7-mime", "p7m", "p7c", ""
		 , "application/pkcs7-signature", "p7s", "", ""
		 , "application/pkix-cert", "crt", "cer", "der"
		 , "application/x-pkcs7-mime", "p7m", "p7c", ""
		 , "application/x-pkcs7-signature", "p7s", "", ""
		};

   #endregion
   }

}
