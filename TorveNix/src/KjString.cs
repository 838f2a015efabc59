/*
 * Wraps one mutable text value that nearly every instance method reads, and that many methods
 * rewrite through the String property when a replYes-style flag asks for it. The divide methods
 * split the text at a key and keep the two halves in _divFormer and _divLatter, so a divide call
 * must come before get_divFormer, useLatter, isIncluding_divLatter or get_divLatter_asInt.
 * skip_theseChars and trim record how often each key char was matched, and get_detectedCount reads
 * those counts back. The static helpers cover number parsing, backslash and percent escapes, tag
 * scanning for XML-like text, URL encoding and decoding, and a list packing that uses '☯' as the
 * separator. A shared static table, loaded from a file, lets convUnicodeChar turn bracketed names
 * into chars. Most members catch their own exceptions and return a default value or a negative
 * code.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveNix
{
	/// <summary>
	/// Holds the text plus the state left by the last divide, skip or trim call; that state stays
	/// until one of those methods is called again.
	/// </summary>
	public class KjString
	{
		/// <summary>
		/// The chars passed to the last skip_theseChars or trim call; both arrays are cleared at
		/// the start of each of those calls.
		/// </summary>
		private char[] _keys;
		/// <summary>
		/// The match count for the char at the same index in _keys, filled by the scan in
		/// skip_theseChars or trim.
		/// </summary>
		private int[] _dete;
		/// <summary>
		/// The wrapped text; it may be null, and most readers treat null and empty alike.
		/// </summary>
		private string _orig;
		/// <summary>The logger (also set by set_log).</summary>
		public DbgLog log;
		/// <summary>
		/// A private alias of the public log field, used by the logging helpers.
		/// </summary>
		private DbgLog _log{ get{ return log; } set{ log=value; } }
		/// <summary>
		/// The text before the key found by the last divide, or that call's empty value when the
		/// key was at position 0 or not found.
		/// </summary>
		private string _divFormer;
		/// <summary>
		/// The text after the key found by the last divide, or that call's empty value when nothing
		/// follows the key or the key was not found.
		/// </summary>
		private string _divLatter;
		/// <summary>
		/// The default stop chars of skipGet_oneWord for an unquoted word; the property setter
		/// falls back to this same set.
		/// </summary>
		private string _skipGet_oneWord_keyChars = " \t;";

		/// <summary>
		/// Stores the text as given, null included.
		/// </summary>
		public KjString(string str = null)
		{
			_orig = str;
		}

		/// <summary>
		/// Keeps at most len chars: "abcdef" with 3 stores "abc". Null text, or text no longer than
		/// len, is stored unchanged.
		/// </summary>
		public KjString(string str, int len)
		{
			if (str == null || str.Length <= len)
			{
				_orig = str;
				return;
			}
			_orig = str.Substring(0, len);
		}

		/// <summary>
		/// The same as the indexer, so a negative index counts from the end here too.
		/// </summary>
		public char get_Item(int index)
		{
			return this[index];
		}

		/// <summary>
		/// A negative index counts from the end: with "abcde", -1 reads 'e' and -2 reads 'd'. Any
		/// failing read, including null text, gives '\0' instead of throwing.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("Char")]
		public char this[int index]
		{
			get
			{
				try
				{
					if (index < 0)
					{
						// The negative index is mapped once: for length 5, -2 becomes 3. If it is
						// still negative, the read below throws and the caught path returns '\0'.
						index = _orig.Length + index;
					}
					return _orig[index];
				}
				catch
				{
				}
				return '\0';
			}
			set
			{
				try
				{
					if (index < 0)
					{
						index = _orig.Length + index;
					}
					// head and tail are cut separately so that a failing cut leaves that side
					// null, which StringBuilder then appends as nothing. "abc" at 1 with 'X' gives
					// "aXc"; at index 3 the head is the whole text and the tail cut fails, so 'X'
					// is appended.
					string head = null;
					string tail = null;
					try
					{
						head = _orig.Substring(0, index);
					}
					catch
					{
					}
					try
					{
						tail = _orig.Substring(index + 1);
					}
					catch
					{
					}
					StringBuilder sb = new StringBuilder(256);
					sb.Append(head);
					sb.Append(value);
					sb.Append(tail);
					// Writes through the String property, so the whole text is replaced by the
					// rebuilt string.
					String = sb.ToString();
				}
				catch
				{
				}
			}
		}

		public string DivFormer
		{
			get { return _divFormer; }
		}

		public string DivLatter
		{
			get { return _divLatter; }
		}

		/// <summary>
		/// Returns the former half of the last divide; with replYes the wrapped text becomes that
		/// half as well.
		/// </summary>
		public string get_divFormer(bool replYes)
		{
			if (replYes)
			{
				String = _divFormer;
			}
			return _divFormer;
		}

		/// <summary>
		/// The same as get_divFormer, but for the half after the key.
		/// </summary>
		public string get_divLatter(bool replYes)
		{
			if (replYes)
			{
				String = _divLatter;
			}
			return _divLatter;
		}

		/// <summary>
		/// Replaces the text with the latter half of the last divide and returns the new text,
		/// which may be null.
		/// </summary>
		public string useLatter()
		{
			String = _divLatter;
			return _orig;
		}

		/// <summary>
		/// Replaces the text with the former half of the last divide and returns it.
		/// </summary>
		public string useFormer()
		{
			String = _divFormer;
			return _orig;
		}

		/// <summary>
		/// Keeps only the text before the first ch: "key=val" with '=' gives "key". It returns
		/// false, leaving the text as it was, when ch is absent or the text is null.
		/// </summary>
		public bool useFormer(char ch)
		{
			try
			{
				int pos = _orig.IndexOf(ch);
				if (pos < 0)
				{
					return false;
				}
				String = _orig.Substring(0, pos);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Keeps only the text after the first ch: "key=val" with '=' gives "val". When ch is the
		/// last char the text becomes empty, and this still counts as success.
		/// </summary>
		public bool useLatter(char ch)
		{
			try
			{
				int pos = _orig.IndexOf(ch);
				if (pos < 0)
				{
					return false;
				}
				if (pos + 1 >= _orig.Length)
				{
					String = string.Empty;
					return true;
				}
				String = _orig.Substring(pos + 1);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Keeps the text after the last ch: "a.b.c" with '.' gives "c". The text stays as it was
		/// when ch is absent.
		/// </summary>
		public bool useLatter_lastIndexOf(char ch)
		{
			try
			{
				int pos = _orig.LastIndexOf(ch);
				if (pos < 0)
				{
					return false;
				}
				String = _orig.Substring(pos + 1);
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Stores the logger and writes a start line. The logging helpers write nothing while no
		/// logger is set.
		/// </summary>
		public void set_log(DbgLog s)
		{
			_log = s;
			wLog("[LOGGING START] ");
		}

		/// <summary>
		/// Prefixes each line with "[KjS]" so this class's output can be told apart in a shared
		/// log.
		/// </summary>
		private void wLog(string str)
		{
			if (_log == null)
			{
				return;
			}
			_log.wLog("[KjS]" + str);
		}

		private void wLog(string str, int intv)
		{
			if (_log == null)
			{
				return;
			}
			_log.wLog("[KjS]" + str + " " + intv.ToString());
		}

		/// <summary>
		/// Writes the message and, when given, the exception text as a second line.
		/// </summary>
		private void eLog(string str, Exception ex)
		{
			if (_log == null)
			{
				return;
			}
			_log.wLog("[!][KjS]" + str);
			if (ex != null)
			{
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		/// <summary>
		/// The plain getter and setter for the wrapped text; the rewriting methods mostly assign
		/// through here.
		/// </summary>
		public string String
		{
			get { return _orig; }
			set { _orig = value; }
		}

		public override string ToString()
		{
			return _orig;
		}

		/// <summary>
		/// Gives -1 for null text, because the null access throws and is caught, so callers can
		/// tell null apart from empty.
		/// </summary>
		public int Length
		{
			get
			{
				try
				{
					return _orig.Length;
				}
				catch
				{
				}
				return -1;
			}
		}

		public bool isNull
		{
			get { return _orig == null; }
		}

		/// <summary>
		/// Drops the leading run of chars found in key_str and returns the rest. Each key char's
		/// count says how many of the skipped chars matched it: "  ;ab" with " ;" gives "ab", with
		/// 2 for ' ' and 1 for ';'. Null text, or text made only of key chars, gives empty_value.
		/// </summary>
		public string skip_theseChars(string key_str, bool replYes, string empty_value)
		{
			_keys = null;
			_dete = null;
			// A null key set returns the text as it is and leaves the counts cleared, so
			// get_detectedCount then answers -1.
			if (key_str == null)
			{
				return _orig;
			}
			if (_orig == null)
			{
				if (replYes)
				{
					String = empty_value;
				}
				return empty_value;
			}
			wLog("[skip_theseChars] Enter. _orig is \"" + _orig + "\" ");
			_keys = key_str.ToCharArray();
			_dete = new int[_keys.Length];
			int firstPos = -1;
			// Scans forward and stops at the first char that matches no key. A char listed twice
			// in key_str bumps both slots.
			for (int i = 0; i < _orig.Length; i++)
			{
				char ch = _orig[i];
				int hits = 0;
				for (int k = 0; k < _keys.Length; k++)
				{
					if (ch == _keys[k])
					{
						_dete[k]++;
						hits++;
					}
				}
				if (hits == 0)
				{
					firstPos = i;
					break;
				}
			}
			// firstPos stays -1 when every char was a key char or the text was empty.
			if (firstPos < 0)
			{
				if (replYes)
				{
					String = empty_value;
				}
				return empty_value;
			}
			string rest = _orig.Substring(firstPos);
			if (rest.Length < 1)
			{
				rest = empty_value;
			}
			wLog("[skip_theseChars] exstracted this \"" + rest + "\" ");
			if (replYes)
			{
				String = rest;
			}
			return rest;
		}

		/// <summary>
		/// Trims trimChars from both ends; an empty trimChars array trims white space, as
		/// String.Trim does. Null text, or text that trims down to nothing, becomes ifNOZLS.
		/// </summary>
		public void Trim(string ifNOZLS = null, params char[] trimChars)
		{
			try
			{
				string trimmed = _orig.Trim(trimChars);
				if (isNOZLS(trimmed))
				{
					String = ifNOZLS;
					return;
				}
				String = trimmed;
			}
			catch
			{
				// Null text lands here, since Trim on null throws, and becomes ifNOZLS as well.
				String = ifNOZLS;
			}
		}

		/// <summary>
		/// A null or empty char string leaves the text untouched, rather than trimming white space
		/// as the char-array form does.
		/// </summary>
		public void Trim(string ifNOZLS, string trimChars)
		{
			if (isNOZLS(trimChars))
			{
				return;
			}
			Trim(ifNOZLS, trimChars.ToCharArray());
		}

		/// <summary>
		/// The same rule as the first Trim, but it returns the result and stores it only when
		/// replYes is set.
		/// </summary>
		public string Trim(bool replYes, string ifNOZLS, params char[] trimChars)
		{
			if (_orig == null || _orig.Length < 1)
			{
				if (replYes)
				{
					String = ifNOZLS;
				}
				return ifNOZLS;
			}
			string trimmed = _orig.Trim(trimChars);
			if (trimmed.Length < 1)
			{
				if (replYes)
				{
					String = ifNOZLS;
				}
				return ifNOZLS;
			}
			if (replYes)
			{
				String = trimmed;
			}
			return trimmed;
		}

		/// <summary>
		/// Returns whether anything is left after trimming. Null or empty text is left alone and
		/// gives false.
		/// </summary>
		public bool TrimStart(params char[] trimChars)
		{
			if (isNOZLS(_orig))
			{
				return false;
			}
			_orig = _orig.TrimStart(trimChars);
			return !isNOZLS(_orig);
		}

		public bool TrimEnd(params char[] trimChars)
		{
			if (isNOZLS(_orig))
			{
				return false;
			}
			_orig = _orig.TrimEnd(trimChars);
			return !isNOZLS(_orig);
		}

		/// <summary>
		/// Cuts the last chN chars: "abcde" with 2 gives "abc". A chN below 1 returns the text
		/// unchanged; text no longer than chN gives ifNOZLS, which is stored by default.
		/// </summary>
		public string trimTail(int chN, string ifNOZLS = null, bool replYes = true)
		{
			if (chN < 1)
			{
				return _orig;
			}
			if (_orig == null || _orig.Length < 1 || _orig.Length <= chN)
			{
				if (replYes)
				{
					String = ifNOZLS;
				}
				return ifNOZLS;
			}
			string result = _orig.Substring(0, _orig.Length - chN);
			if (replYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// Strips trailing chars found in key_chars and counts them per key: "ab;; " with "; "
		/// gives "ab", with 2 for ';' and 1 for ' '. The scan runs backward to the last char that
		/// is no key.
		/// </summary>
		public string trim(string key_chars, bool replYes)
		{
			_keys = null;
			_dete = null;
			if (_orig == null)
			{
				wLog("[trim] Enter. _orig is null.");
				return null;
			}
			wLog("[trim] Enter. _orig is \"" + _orig + "\" ");
			_keys = key_chars.ToCharArray();
			_dete = new int[_keys.Length];
			// Empty text returns at once, but the count arrays are already sized, so
			// get_detectedCount answers 0 rather than -1.
			if (_orig.Length < 1)
			{
				return _orig;
			}
			int lastPos = -1;
			for (int i = _orig.Length - 1; i >= 0; i--)
			{
				char ch = _orig[i];
				bool hit = false;
				for (int k = 0; k < _keys.Length; k++)
				{
					if (ch == _keys[k])
					{
						_dete[k]++;
						hit = true;
					}
				}
				if (!hit)
				{
					lastPos = i;
					break;
				}
			}
			// When every char is a key char, the text is returned whole and unchanged rather than
			// emptied.
			if (lastPos < 0)
			{
				return _orig;
			}
			string result = _orig.Substring(0, lastPos + 1);
			wLog("[skip_theseChars] exstracted this \"" + result + "\" ");
			if (replYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// Strips matching c1 and c2 from the ends for as long as they match: "((x))" with '(' and
		/// ')' gives "x". The Once form gives "(x)".
		/// </summary>
		public void Trim_byPairRep(char c1, char c2, string ifNOZLS)
		{
			Trim_byPair(c1, c2, true, ifNOZLS);
		}

		public void Trim_byPairOnce(char c1, char c2, string ifNOZLS)
		{
			Trim_byPair(c1, c2, false, ifNOZLS);
		}

		/// <summary>
		/// The result is stored in every case. A single char is kept even if it equals c1, and a
		/// bare "c1c2" pair becomes ifNOZLS.
		/// </summary>
		private void Trim_byPair(char c1, char c2, bool repeat, string ifNOZLS)
		{
			string current = _orig;
			string result;
			while (true)
			{
				if (current == null || current.Length == 0)
				{
					result = ifNOZLS;
					break;
				}
				if (current.Length == 1)
				{
					result = current;
					break;
				}
				// The loop stops as soon as either end fails to match, so "(x]" stays as it is.
				if (current[0] != c1 || current[current.Length - 1] != c2)
				{
					result = current;
					break;
				}
				if (current.Length == 2)
				{
					result = ifNOZLS;
					break;
				}
				result = current.Substring(1, current.Length - 2);
				if (!repeat)
				{
					break;
				}
				current = result;
			}
			String = result;
		}

		/// <summary>
		/// True for text that starts with c1, ends with c2 and has at least two chars, so "'" with
		/// '\'' for both gives false. Null or empty text throws inside and gives false.
		/// </summary>
		public bool isEmbracedBy(char c1, char c2)
		{
			try
			{
				if (_orig[0] != c1)
				{
					return false;
				}
				if (_orig[_orig.Length - 1] != c2)
				{
					return false;
				}
				if (_orig.Length < 2)
				{
					return false;
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Reports how many times c matched during the last skip_theseChars or trim scan. It gives
		/// -1 when no scan has filled the counts or when c was not a key; for a key listed twice,
		/// the first slot is read.
		/// </summary>
		public int get_detectedCount(char c)
		{
			if (_keys == null || _dete == null)
			{
				return -1;
			}
			for (int i = 0; i < _keys.Length; i++)
			{
				if (_keys[i] == c)
				{
					wLog("[get_detectedCount]  char " + _keys[i] + ", counted times = ", _dete[i]);
					return _dete[i];
				}
			}
			return -1;
		}

		/// <summary>
		/// Like the three-argument form, but with replYes the result, even ifNOZLS, replaces the
		/// text.
		/// </summary>
		public string skipGet_oneWord(string skip_chars, bool bsEscYes, string ifNOZLS, bool replYes)
		{
			string word = skipGet_oneWord(skip_chars, bsEscYes, ifNOZLS);
			if (replYes)
			{
				String = word;
			}
			return word;
		}

		/// <summary>
		/// Null or empty sets the default stop chars back, so the set is never left empty.
		/// </summary>
		public string skipGet_oneWord_keyChars
		{
			get { return _skipGet_oneWord_keyChars; }
			set
			{
				if (value == null || value.Length < 1)
				{
					_skipGet_oneWord_keyChars = " \t;";
					return;
				}
				_skipGet_oneWord_keyChars = value;
			}
		}

		/// <summary>
		/// Reads the first word after skipping skip_chars. A word that opens with '"' or '\'' runs
		/// to its matching quote and is returned without the quotes; any other word runs up to the
		/// first stop char. `  "a b" c` with " " gives a b, and `ab;cd` gives ab.
		/// </summary>
		public string skipGet_oneWord(string skip_chars = null, bool bsEscYes = false, string ifNOZLS = null)
		{
			if (_orig == null)
			{
				return ifNOZLS;
			}
			string rest;
			if (skip_chars != null)
			{
				rest = _orig.TrimStart(skip_chars.ToCharArray());
			}
			else
			{
				rest = _orig;
			}
			if (isNOZLS(rest))
			{
				return ifNOZLS;
			}
			char first = rest[0];
			if (first == '"' || first == '\'')
			{
				// The quoted case splits on the quote char; the first piece is the quoted span,
				// and its quote chars are then trimmed from both ends.
				StringUtil parts = new KjString(rest).splitBy_embracingChar(first, bsEscYes);
				KjString quoted = parts.getTop_asKjString(true, false);
				quoted.Trim(null, first);
				if (quoted.NOZLS)
				{
					return ifNOZLS;
				}
				return quoted.String;
			}
			// skip_chars is passed again as the set of chars to skip before the word, and the stop
			// chars come from the property.
			string word = new KjString(rest).get_One(skip_chars, _skipGet_oneWord_keyChars);
			if (isNOZLS(word))
			{
				return ifNOZLS;
			}
			return word;
		}

		/// <summary>
		/// Returns the text between two copies of delim_str, where the first copy must start at p0
		/// once the skip chars are passed. "  'ab' x" from 0, with skip " " and delim "'", gives
		/// ab; delimiters next to each other give "". A missing opener or closer gives null.
		/// </summary>
		public string get_oneWord(int p0, string skip_char_collection, string delim_str)
		{
			if (skip_char_collection != null)
			{
				// indexOutofAny answers negative codes when it finds nothing, so only a forward
				// move is applied to p0.
				int skipped = indexOutofAny(skip_char_collection, p0);
				if (skipped > p0)
				{
					p0 = skipped;
				}
			}
			if (isNOZLS(delim_str))
			{
				return null;
			}
			if (!StartsWith(delim_str, p0))
			{
				return null;
			}
			int startPos = p0 + delim_str.Length;
			int endPos = indexOf(delim_str, startPos);
			if (endPos < startPos)
			{
				return null;
			}
			if (endPos == startPos)
			{
				return "";
			}
			return substring(startPos, endPos - startPos);
		}

		/// <summary>
		/// The result runs from the start of the text, not from startIndex, up to the first
		/// delimiter at or after startIndex: "a,b,c" with ',' from 2 gives "a,b". A delimiter at
		/// position 0, or none at all, gives def.
		/// </summary>
		public string get_One(string def, int startIndex, params char[] deliChars)
		{
			if (_orig == null || _orig.Length <= startIndex)
			{
				return def;
			}
			int pos = _orig.IndexOfAny(deliChars, startIndex);
			if (pos < 1)
			{
				return def;
			}
			return _orig.Substring(0, pos);
		}

		public string get_One(string voidChars, string deliChars)
		{
			return get_One(voidChars, deliChars, null, false);
		}

		/// <summary>
		/// Skips leading voidChars, then takes the text up to the first char of deliChars, or to
		/// the end: "  ab;c" with " " and ";" gives "ab". An empty result, or text made only of
		/// void chars, gives defIfNOZLS.
		/// </summary>
		public string get_One(string voidChars, string deliChars, string defIfNOZLS, bool replYes)
		{
			if (isNOZLS(_orig))
			{
				if (replYes)
				{
					String = defIfNOZLS;
				}
				return defIfNOZLS;
			}
			int startPos = 0;
			if (voidChars != null)
			{
				startPos = indexOutofAny(voidChars, 0);
				// A negative answer means every char from the start is a void char, or the text
				// cannot be scanned.
				if (startPos < 0)
				{
					if (replYes)
					{
						String = defIfNOZLS;
					}
					return defIfNOZLS;
				}
			}
			int endPos = _orig.IndexOfAny(deliChars.ToCharArray(), startPos);
			if (endPos < 0)
			{
				endPos = _orig.Length;
			}
			int len = endPos - startPos;
			if (len < 1)
			{
				if (replYes)
				{
					String = defIfNOZLS;
				}
				return defIfNOZLS;
			}
			string word = _orig.Substring(startPos, len);
			if (replYes)
			{
				String = word;
			}
			return word;
		}

		/// <summary>
		/// Searches backward from startIndex down to stopIndex, both included; a negative
		/// startIndex means the last char. For start 9 and stop 3 the count is 9 - 3 + 1 = 7 chars.
		/// A bad range or null input gives -1.
		/// </summary>
		public int lastIndexOfAny(int stopIndex, string char_collection, int startIndex)
		{
			try
			{
				if (startIndex < 0)
				{
					startIndex = _orig.Length - 1;
				}
				return _orig.LastIndexOfAny(char_collection.ToCharArray(), startIndex, startIndex - stopIndex + 1);
			}
			catch
			{
			}
			return -1;
		}

		/// <summary>
		/// Failure, such as null text, a null set or a bad start, gives -999, so it can be told
		/// apart from -1 for not found.
		/// </summary>
		public int indexOfAny(string char_collection, int startIndex)
		{
			try
			{
				return _orig.IndexOfAny(char_collection.ToCharArray(), startIndex);
			}
			catch
			{
			}
			return -999;
		}

		/// <summary>
		/// Returns the first index at or after index whose char is not in char_collection: "  ab"
		/// with " " from 0 gives 2. The codes are -1 for null text, -2 for a start past the end, -3
		/// when every char is in the set, and -999 for other failures.
		/// </summary>
		public int indexOutofAny(string char_collection, int index)
		{
			try
			{
				if (_orig == null)
				{
					return -1;
				}
				if (_orig.Length <= index)
				{
					return -2;
				}
				KjString collection = new KjString(char_collection);
				for (int i = index; i < _orig.Length; i++)
				{
					if (collection.cIndexOf(_orig[i]) < 0)
					{
						return i;
					}
				}
				return -3;
			}
			catch
			{
			}
			return -999;
		}

		/// <summary>
		/// Finds marker from startPos, then widens to the left to just after the last stopCharsFwd
		/// char, but not before startPos, and to the right up to the first stopCharsTail char. "x
		/// a.b y" with ".", stop set " " on both sides, gives "a.b": the head stop is at 1, the
		/// tail stop at 5, so the cut is (2, 3).
		/// </summary>
		public string extract(int startPos, string marker, string stopCharsFwd, string stopCharsTail)
		{
			int markerPos = indexOf(marker, startPos);
			if (markerPos < 0)
			{
				return null;
			}
			int beforeMarker = markerPos - 1;
			int headStop = startPos - 1;
			// When the marker sits at startPos there is nothing to scan to its left, and the head
			// stop stays just before startPos.
			if (beforeMarker >= startPos)
			{
				headStop = lastIndexOfAny(startPos, stopCharsFwd, beforeMarker);
				if (headStop < 0)
				{
					headStop = startPos - 1;
				}
			}
			// indexOfAny also answers -999 on failure; any negative answer makes the tail run to
			// the end.
			int tailStop = indexOfAny(stopCharsTail, markerPos + marker.Length);
			if (tailStop < 0)
			{
				tailStop = Length;
			}
			return substring(headStop + 1, tailStop - headStop - 1);
		}

		/// <summary>
		/// Returns the position of ch either at sPos or just after a run of skip chars: "  =x" with
		/// '=' and " " from 0 gives 2. Any other char in the way gives -1.
		/// </summary>
		public int StartsWithChar(char ch, int sPos, string skip_char_collection)
		{
			if (_orig == null || sPos >= _orig.Length)
			{
				return -1;
			}
			if (ch == _orig[sPos])
			{
				return sPos;
			}
			if (skip_char_collection == null)
			{
				return -1;
			}
			KjString skipChars = new KjString(skip_char_collection);
			while (skipChars.cIndexOf(_orig[sPos]) >= 0)
			{
				sPos++;
				if (sPos >= _orig.Length)
				{
					return -1;
				}
			}
			if (ch == _orig[sPos])
			{
				return sPos;
			}
			return -1;
		}

		/// <summary>
		/// True when the last char is one of chars; null or empty text gives false.
		/// </summary>
		public bool EndsWithChars(string chars)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			return isCharOfAny(_orig.Length - 1, chars);
		}

		public bool StartsWithChars(string chars)
		{
			return isCharOfAny(0, chars);
		}

		/// <summary>
		/// An index out of range, null text or null chars throws inside and gives false.
		/// </summary>
		public bool isCharOfAny(int index, string chars)
		{
			try
			{
				if (chars.IndexOf(_orig[index]) >= 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// A negative len gives null, zero gives "", and a range past the end gives null. With
		/// replYes those results are also stored. On success it returns the new text, which then
		/// equals the cut.
		/// </summary>
		public string substring(int idx, int len, bool replYes)
		{
			if (_orig == null)
			{
				return null;
			}
			if (len <= 0)
			{
				if (len < 0)
				{
					if (replYes)
					{
						String = null;
					}
					return null;
				}
				if (replYes)
				{
					String = "";
				}
				return "";
			}
			if (_orig.Length <= idx || _orig.Length < idx + len)
			{
				if (replYes)
				{
					String = null;
				}
				return null;
			}
			if (!replYes)
			{
				return _orig.Substring(idx, len);
			}
			String = _orig.Substring(idx, len);
			return _orig;
		}

		public string substring(int idx, int len)
		{
			return substring(idx, len, false);
		}

		/// <summary>
		/// Cuts from idx to the end; an idx at or past the end gives null, which is stored when
		/// replYes is set.
		/// </summary>
		public string substring(int idx, bool replYes)
		{
			if (_orig == null)
			{
				return null;
			}
			if (_orig.Length <= idx)
			{
				if (replYes)
				{
					String = null;
				}
				return null;
			}
			if (!replYes)
			{
				return _orig.Substring(idx);
			}
			String = _orig.Substring(idx);
			return _orig;
		}

		public string substring(int idx)
		{
			return substring(idx, false);
		}

		/// <summary>
		/// Returns the text from idx up to, but not including, the first char of endChars: "ab;c"
		/// from 0 with ";" gives "ab". An end char right at idx gives ifZLS; with no end char,
		/// getWholeIfNoEndChars chooses between the rest and null.
		/// </summary>
		public string substringUntil(int idx, string endChars, string ifZLS = null, bool getWholeIfNoEndChars = true)
		{
			if (_orig == null)
			{
				return null;
			}
			if (idx < 0 || _orig.Length <= idx)
			{
				return null;
			}
			int endPos = _orig.IndexOfAny(endChars.ToCharArray(), idx);
			if (endPos < 0)
			{
				if (getWholeIfNoEndChars)
				{
					string whole = _orig.Substring(idx);
					if (whole.Length < 1)
					{
						return ifZLS;
					}
					return whole;
				}
				return null;
			}
			if (idx >= endPos)
			{
				return ifZLS;
			}
			return _orig.Substring(idx, endPos - idx);
		}

		/// <summary>
		/// The same rule as the string form, taking the end chars as an array, with a debug line
		/// when a logger is set.
		/// </summary>
		public string substringUntil(int idx, char[] endChars, string ifZLS = null, bool getWholeIfNoEndChars = true)
		{
			if (_orig == null)
			{
				return null;
			}
			if (idx < 0 || _orig.Length <= idx)
			{
				return null;
			}
			int endPos = _orig.IndexOfAny(endChars, idx);
			if (_log != null)
			{
				wLog("[substringUntil] _orig=" + _orig + " lasPos=" + endPos + " idx=" + idx + " endChars.Length=" + endChars.Length);
			}
			if (endPos < 0)
			{
				if (getWholeIfNoEndChars)
				{
					string whole = _orig.Substring(idx);
					if (whole.Length < 1)
					{
						return ifZLS;
					}
					return whole;
				}
				return null;
			}
			if (idx >= endPos)
			{
				return ifZLS;
			}
			return _orig.Substring(idx, endPos - idx);
		}

		/// <summary>
		/// Returns what follows the first endChars char at or after idx: "a=b" from 0 with "="
		/// gives "b". Nothing after it gives ifZLS; when no end char is found, the rest from idx or
		/// null is returned per getWholeIfNoEndChars.
		/// </summary>
		public string substring_after(int idx, string endChars, string ifZLS, bool getWholeIfNoEndChars)
		{
			if (_orig == null)
			{
				return null;
			}
			if (idx < 0 || _orig.Length <= idx)
			{
				return null;
			}
			int endPos = _orig.IndexOfAny(endChars.ToCharArray(), idx);
			if (endPos < 0)
			{
				if (getWholeIfNoEndChars)
				{
					string whole = _orig.Substring(idx);
					if (whole.Length < 1)
					{
						return ifZLS;
					}
					return whole;
				}
				return null;
			}
			int len = _orig.Length - (endPos + 1);
			if (len < 1)
			{
				return ifZLS;
			}
			return _orig.Substring(endPos + 1, len);
		}

		public bool isNOZLS_divLatter
		{
			get { return string.IsNullOrEmpty(_divLatter); }
		}

		public bool isNOZLS_divFormer
		{
			get { return string.IsNullOrEmpty(_divFormer); }
		}

		/// <summary>
		/// True for null or empty text; not_NOZLS is its exact opposite.
		/// </summary>
		public bool NOZLS
		{
			get { return _orig == null || _orig.Length < 1; }
		}

		public bool not_NOZLS
		{
			get { return _orig != null && _orig.Length >= 1; }
		}

		/// <summary>
		/// Compares the tail of suffix, from sufPos on, with the end of str: "abc" against "xbc"
		/// from 1 compares "bc" and gives true. It uses a case-sensitive comparison under the
		/// current culture, and a suffix tail longer than str throws inside and gives false.
		/// </summary>
		public static bool EndsWith_ssC(string str, string suffix, int sufPos)
		{
			try
			{
				int len = suffix.Length - sufPos;
				if (string.Compare(str, str.Length - len, suffix, sufPos, len, false) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Compares prefix from prefPos against str at strPos, case-sensitively under the current
		/// culture; null input or a bad index gives false.
		/// </summary>
		public static bool StartsWith_ssC(string str, int strPos, string prefix, int prefPos)
		{
			try
			{
				if (string.Compare(str, strPos, prefix, prefPos, prefix.Length - prefPos, false) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public static bool StartsWith_ssC(string str, int startPos, string prefix)
		{
			try
			{
				if (string.Compare(str, startPos, prefix, 0, prefix.Length, false) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// The case-insensitive form of StartsWith_ssC, also under the current culture.
		/// </summary>
		public static bool StartsWith_igC(string str, int startPos, string prefix)
		{
			try
			{
				if (string.Compare(str, startPos, prefix, 0, prefix.Length, true) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Two nulls are equal; one null against text gives a nonzero comparison and so false.
		/// </summary>
		public static bool isEquals_igC(string strA, string strB)
		{
			try
			{
				if (strA == null && strB == null)
				{
					return true;
				}
				return string.Compare(strA, strB, true) == 0;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Despite the name it returns a bool for equality ignoring case, not an ordering.
		/// </summary>
		public static bool Compare_igC(string s1, string s2)
		{
			try
			{
				if (string.Compare(s1, s2, true) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public static bool Compare_ssC(string s1, string s2)
		{
			try
			{
				if (string.Compare(s1, s2, false) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Checks the length first so that the start index of the compare cannot go negative.
		/// </summary>
		public static bool EndsWith_igC(string str, string tail)
		{
			try
			{
				if (str.Length < tail.Length)
				{
					return false;
				}
				if (string.Compare(str, str.Length - tail.Length, tail, 0, tail.Length, true) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public static bool notNOZLS(string str)
		{
			return !string.IsNullOrEmpty(str);
		}

		public static bool isNOZLS(string str)
		{
			return string.IsNullOrEmpty(str);
		}

		/// <summary>
		/// Finds the first key, at or after startIdx, that either starts the text or follows a char
		/// in keyPrev_chars; empty keyPrev_chars accepts any match. "xa=1 a=2" with "a=" and prefix
		/// " " gives 5, since the match at 1 follows 'x'.
		/// </summary>
		public int indexOfKey(string key, int startIdx, string keyPrev_chars)
		{
			return _indexOfKey(key, StringComparison.Ordinal, startIdx, keyPrev_chars);
		}

		public int indexOfKey_igC(string key, int startIdx, string keyPrev_chars)
		{
			return _indexOfKey(key, StringComparison.OrdinalIgnoreCase, startIdx, keyPrev_chars);
		}

		private int _indexOfKey(string key, StringComparison cprType, int startIdx, string keyPrev_chars)
		{
			try
			{
				// The codes are -1 for an empty key, -2 for null text, -3 when no more matches
				// exist, and -4 for a failure or running off the end.
				if (isNOZLS(key))
				{
					return -1;
				}
				if (_orig == null)
				{
					return -2;
				}
				int searchPos = startIdx;
				while (searchPos < _orig.Length)
				{
					int found = _orig.IndexOf(key, searchPos, cprType);
					if (found < 0)
					{
						return -3;
					}
					if (found == 0 || isNOZLS(keyPrev_chars))
					{
						return found;
					}
					if (keyPrev_chars.IndexOf(_orig[found - 1]) >= 0)
					{
						return found;
					}
					// A rejected match is skipped as a whole, so the next search starts right
					// after it.
					searchPos = found + key.Length;
				}
			}
			catch
			{
			}
			return -4;
		}

		public int LastIndexOfKey_igC(string key, int startIdx, string keyPrev_chars)
		{
			return _lastIndexOfKey(key, StringComparison.OrdinalIgnoreCase, startIdx, keyPrev_chars);
		}

		public int LastIndexOfKey(string key, int startIdx, string keyPrev_chars)
		{
			return _lastIndexOfKey(key, StringComparison.Ordinal, startIdx, keyPrev_chars);
		}

		/// <summary>
		/// Searches backward, with a negative startIdx meaning the end; each match must lie wholly
		/// at or before the search position. "a=1 xa=2" with "a=" and prefix " " rejects the match
		/// at 5, which follows 'x', and returns 0.
		/// </summary>
		private int _lastIndexOfKey(string key, StringComparison cprType, int startIdx, string keyPrev_chars)
		{
			try
			{
				if (isNOZLS(key))
				{
					return -1;
				}
				if (isNOZLS(_orig))
				{
					return -2;
				}
				if (startIdx < 0)
				{
					startIdx = _orig.Length - 1;
				}
				int searchPos = startIdx;
				while (searchPos >= 0)
				{
					int found = _orig.LastIndexOf(key, searchPos, cprType);
					if (found < 0)
					{
						return -3;
					}
					if (found == 0 || isNOZLS(keyPrev_chars))
					{
						return found;
					}
					if (keyPrev_chars.IndexOf(_orig[found - 1]) >= 0)
					{
						return found;
					}
					// Moves one char before the rejected match so that the same hit is not found
					// again.
					searchPos = found - 1;
				}
			}
			catch
			{
			}
			return -4;
		}

		/// <summary>
		/// Finds the first key, ignoring case, at the start or after a blank, CR or LF, and splits
		/// there; the empty value is null.
		/// </summary>
		public bool DivideKey_igC(string key)
		{
			return __divide_byKey(key, 1, null, 0, SpCrLfString);
		}

		/// <summary>
		/// The same as DivideKey_igC(key), but for the last such match in the text.
		/// </summary>
		public bool LastDivideKey_igC(string key)
		{
			return __divide_byKey(key, 2, null, -1, SpCrLfString);
		}

		public bool DivideKey_igC(string key, string emptyValue, int startIdx, string keyPrev_chars)
		{
			return __divide_byKey(key, 1, emptyValue, startIdx, keyPrev_chars);
		}

		/// <summary>
		/// compMode 1 finds the first match ignoring case, 2 the last ignoring case, 3 the first
		/// ordinal match and 4 the last ordinal match; any other mode finds nothing. "name=val"
		/// with "=" gives "name" and "val", "=val" gives emptyValue and "val", and "name=" gives
		/// "name" and emptyValue. The text itself is not changed.
		/// </summary>
		private bool __divide_byKey(string key, int compMode, string emptyValue, int startIdx, string keyPrev_chars)
		{
			// Both halves are reset first, so a failed divide leaves no halves from an earlier
			// call.
			_divFormer = emptyValue;
			_divLatter = emptyValue;
			int pos = -1;
			if (compMode == 1)
			{
				pos = indexOfKey_igC(key, startIdx, keyPrev_chars);
			}
			else if (compMode == 2)
			{
				pos = LastIndexOfKey_igC(key, startIdx, keyPrev_chars);
			}
			else if (compMode == 3)
			{
				pos = indexOfKey(key, startIdx, keyPrev_chars);
			}
			else if (compMode == 4)
			{
				pos = LastIndexOfKey(key, startIdx, keyPrev_chars);
			}
			if (pos < 0)
			{
				return false;
			}
			if (pos == 0)
			{
				_divFormer = emptyValue;
				// Here an empty latter half stays "" and is not replaced by emptyValue.
				_divLatter = _orig.Substring(key.Length);
				return true;
			}
			_divFormer = _orig.Substring(0, pos);
			_divLatter = _orig.Substring(pos + key.Length);
			if (_divLatter.Length < 1)
			{
				_divLatter = emptyValue;
			}
			return true;
		}

		public bool DivideKey(string key, string emptyValue, int startIdx, string keyPrev_chars)
		{
			return __divide_byKey(key, 3, emptyValue, startIdx, keyPrev_chars);
		}

		/// <summary>
		/// The wrappers below pick the mode: Divide and Divide_igC take the first match with no
		/// prefix rule, and LastDivide and LastDivide_igC take the last.
		/// </summary>
		public bool Divide_igC(string key, string emptyValue = null)
		{
			return __divide_byKey(key, 1, emptyValue, 0, null);
		}

		public bool Divide(string key, string emptyValue = null)
		{
			return __divide_byKey(key, 3, emptyValue, 0, null);
		}

		public bool Divide(string key, string emptyValue, int startIdx)
		{
			return __divide_byKey(key, 3, emptyValue, startIdx, null);
		}

		public bool LastDivide(string key, string emptyValue = null)
		{
			return __divide_byKey(key, 4, emptyValue, -1, null);
		}

		public bool LastDivide_igC(string key, string emptyValue)
		{
			return __divide_byKey(key, 2, emptyValue, -1, null);
		}

		/// <summary>
		/// Splits at the last match, ignoring case, found by stepping forward past each match, and
		/// rewrites key with the text's own casing at that spot. "aXbxc" with "X" splits at 3 into
		/// "aXb" and "c", and key becomes "x".
		/// </summary>
		public bool DivideRev_igC(ref string key, string emptyValue)
		{
			if (string.IsNullOrEmpty(_orig) || string.IsNullOrEmpty(key))
			{
				return false;
			}
			_divFormer = emptyValue;
			_divLatter = emptyValue;
			int pos = InvariantCompare.IndexOf(_orig, key, CompareOptions.OrdinalIgnoreCase);
			if (pos < 0)
			{
				return false;
			}
			while (true)
			{
				// Each step starts after the whole previous match, so overlapping matches are not
				// seen: "aaaa" with "aa" splits at 2, not at 3.
				int next = InvariantCompare.IndexOf(_orig, key, pos + key.Length, CompareOptions.OrdinalIgnoreCase);
				if (next < 0)
				{
					break;
				}
				pos = next;
			}
			// The halves were set to emptyValue before the search, so a key that is not found
			// leaves both as emptyValue.
			if (pos == 0)
			{
				_divFormer = emptyValue;
				_divLatter = _orig.Substring(key.Length);
				key = _orig.Substring(0, key.Length);
				return true;
			}
			_divFormer = _orig.Substring(0, pos);
			_divLatter = _orig.Substring(pos + key.Length);
			if (_divLatter.Length < 1)
			{
				_divLatter = emptyValue;
			}
			key = _orig.Substring(pos, key.Length);
			return true;
		}

		/// <summary>
		/// The ordinal form of DivideRev_igC; key is not rewritten.
		/// </summary>
		public bool DivideRev(string key, string emptyValue = null)
		{
			if (string.IsNullOrEmpty(_orig) || string.IsNullOrEmpty(key))
			{
				return false;
			}
			_divFormer = emptyValue;
			_divLatter = emptyValue;
			int pos = InvariantCompare.IndexOf(_orig, key, CompareOptions.Ordinal);
			if (pos < 0)
			{
				return false;
			}
			while (true)
			{
				int next = InvariantCompare.IndexOf(_orig, key, pos + key.Length, CompareOptions.Ordinal);
				if (next < 0)
				{
					break;
				}
				pos = next;
			}
			if (pos == 0)
			{
				_divFormer = emptyValue;
				_divLatter = _orig.Substring(key.Length);
				return true;
			}
			_divFormer = _orig.Substring(0, pos);
			_divLatter = _orig.Substring(pos + key.Length);
			if (_divLatter.Length < 1)
			{
				_divLatter = emptyValue;
			}
			return true;
		}

		/// <summary>
		/// Splits at the first key whose former part holds at least num copies of keyChar; a num of
		/// 0 takes the first key. "x]y@]z" with "]", '@' and 1 skips the ']' at 1 and splits at 4
		/// into "x]y@" and "z".
		/// </summary>
		public bool divideBy_ifContaining(string key, string emptyValue, char keyChar, int num)
		{
			int startIdx = 0;
			while (true)
			{
				if (!Divide(key, emptyValue, startIdx))
				{
					return false;
				}
				if (num == 0)
				{
					return true;
				}
				if (new KjString(_divFormer).countChars(keyChar) >= num)
				{
					return true;
				}
				// Both searches are ordinal from startIdx with no prefix rule, so they find the
				// same match, and the next round starts past it.
				startIdx = indexOf(key, startIdx) + key.Length;
			}
		}

		/// <summary>
		/// The former half gets the leading part whose length EncDec.getLength_convertableToASCII
		/// reports, and the latter half gets the rest. When that length covers the whole text, the
		/// latter half stays def.
		/// </summary>
		public bool divideBy_ASCIIchars(string def = null)
		{
			_divFormer = def;
			_divLatter = def;
			if (_orig == null)
			{
				return false;
			}
			int asciiLen = EncDec.getLength_convertableToASCII(_orig);
			if (asciiLen < 1)
			{
				return false;
			}
			if (asciiLen == _orig.Length)
			{
				_divFormer = _orig;
			}
			else
			{
				_divFormer = _orig.Substring(0, asciiLen);
				_divLatter = _orig.Substring(asciiLen);
			}
			return true;
		}

		/// <summary>
		/// packChar toggles a quoted state in which splitChar is kept as data, and packChar itself
		/// is dropped. a,"b,c" with ',' and '"' gives "a" and "b,c". A trailing splitChar adds no
		/// final empty item, and empty text gives no items.
		/// </summary>
		public StringUtil convToCSV(char splitChar, char packChar)
		{
			StringUtil result = new StringUtil(null, 0);
			StringBuilder sb = new StringBuilder(1024);
			bool packed = false;
			for (int i = 0; i < _orig.Length; i++)
			{
				char ch = _orig[i];
				if (!packed && ch == splitChar)
				{
					result.put(sb.ToString());
					sb = new StringBuilder(1024);
				}
				else if (ch == packChar)
				{
					// A doubled packChar toggles twice and adds nothing, so a""b gives ab.
					packed = !packed;
				}
				else
				{
					sb.Append(ch);
				}
			}
			if (_orig.Length > 0 && _orig[_orig.Length - 1] != splitChar)
			{
				result.add(sb.ToString());
			}
			return result;
		}

		/// <summary>
		/// Reports the line-ending style at the first '\n': "\r\n" when a '\r' comes just before
		/// it, else "\n". Text with only '\r' gives "\r", and text with no line break gives null.
		/// </summary>
		public string get_CRLFcode()
		{
			for (int i = 0; i < _orig.Length; i++)
			{
				if (_orig[i] == '\n')
				{
					if (i == 0)
					{
						return "\n";
					}
					if (_orig[i - 1] == '\r')
					{
						return "\r\n";
					}
					return "\n";
				}
			}
			if (_orig.IndexOf('\r') >= 0)
			{
				return "\r";
			}
			return null;
		}

		/// <summary>
		/// Creates the destination when null. Text with no line break goes in as one item and the
		/// method returns null; otherwise the text is split on the ending that was found, and that
		/// ending is returned.
		/// </summary>
		public string splitBy_CRLFcode(ref StringUtil new_desti)
		{
			string crlf = get_CRLFcode();
			if (new_desti == null)
			{
				new_desti = new StringUtil(null, 0);
			}
			if (crlf == null)
			{
				new_desti.add(_orig);
				return null;
			}
			new_desti.split_byString(_orig, crlf, true, "");
			return crlf;
		}

		/// <summary>
		/// Counts ch in the text, giving 0 for null or empty.
		/// </summary>
		public int get_includingCount(char ch)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return 0;
			}
			int count = 0;
			for (int i = 0; i < _orig.Length; i++)
			{
				if (_orig[i] == ch)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// False when the former half is null or empty, otherwise whether it contains ch.
		/// </summary>
		public bool isIncluding_divFormer(char ch)
		{
			if (_divFormer == null || _divFormer.Length < 1)
			{
				return false;
			}
			return _divFormer.IndexOf(ch) >= 0;
		}

		public bool isIncluding_divLatter(char ch)
		{
			if (_divLatter == null || _divLatter.Length < 1)
			{
				return false;
			}
			return _divLatter.IndexOf(ch) >= 0;
		}

		public bool isIncludingAny(params char[] anyOf)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			return _orig.IndexOfAny(anyOf) >= 0;
		}

		/// <summary>
		/// With an empty char array this gives true for any non-empty text.
		/// </summary>
		public bool isIncludingAll(params char[] ch)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			for (int i = 0; i < ch.Length; i++)
			{
				if (_orig.IndexOf(ch[i]) < 0)
				{
					return false;
				}
			}
			return true;
		}

		public bool isIncluding(char ch)
		{
			return isIncludingAll(ch);
		}

		/// <summary>
		/// Uses the ordinal indexOf, so an empty str gives false.
		/// </summary>
		public bool isIncluding(string str)
		{
			if (str == null)
			{
				return false;
			}
			return indexOf(str) >= 0;
		}

		/// <summary>
		/// An ordinal search from startIdx. With replByAfterParts the text becomes what follows the
		/// match: "k=v" with "=" returns 1 and leaves "v".
		/// </summary>
		public int indexOf(int startIdx, string key, bool replByAfterParts)
		{
			if (isNOZLS(_orig) || isNOZLS(key))
			{
				return -1;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -1;
			}
			int pos = InvariantCompare.IndexOf(_orig, key, startIdx, CompareOptions.Ordinal);
			if (pos < 0)
			{
				return -1;
			}
			if (!replByAfterParts)
			{
				return pos;
			}
			string after;
			try
			{
				after = _orig.Substring(pos + key.Length);
			}
			catch
			{
				return -1;
			}
			String = after;
			return pos;
		}

		/// <summary>
		/// Null text, a bad start, an empty key and no match all give -1; null text throws inside
		/// and is caught.
		/// </summary>
		public int indexOf(string key, int startIdx)
		{
			try
			{
				if (startIdx < 0 || startIdx >= _orig.Length)
				{
					return -1;
				}
				if (key.Length < 1)
				{
					return -1;
				}
				return InvariantCompare.IndexOf(_orig, key, startIdx, CompareOptions.Ordinal);
			}
			catch
			{
			}
			return -1;
		}

		public int indexOf(string key)
		{
			return indexOf(key, 0);
		}

		/// <summary>
		/// Returns the first key char at nesting depth zero between startIdx and endIdx, where a
		/// negative endIdx means the end. "f(a,b),c" with ',' and '(' ')' gives 6, since the ',' at
		/// 3 lies inside the brackets. The codes are -1 for empty text, -2 for a bad start, -3 for
		/// an end past the text, -4 for start after end and -5 for not found.
		/// </summary>
		public int cIndexOf(char key, int startIdx, int endIdx, char nestIn, char nestOut)
		{
			if (isNOZLS(_orig))
			{
				return -1;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -2;
			}
			if (endIdx < 0)
			{
				endIdx = _orig.Length - 1;
			}
			else if (endIdx >= _orig.Length)
			{
				return -3;
			}
			if (startIdx > endIdx)
			{
				return -4;
			}
			int depth = 0;
			for (int i = startIdx; i <= endIdx; i++)
			{
				char ch = _orig[i];
				if (depth == 0)
				{
					// The key is tested before nestIn at depth zero, so if key equals nestIn the
					// opener itself is returned.
					if (ch == key)
					{
						return i;
					}
					if (ch == nestIn)
					{
						depth++;
					}
				}
				else if (ch == nestIn)
				{
					depth++;
				}
				else if (ch == nestOut)
				{
					depth--;
				}
			}
			return -5;
		}

		/// <summary>
		/// A plain ordinal char search with range checks; empty text or a bad start gives -1.
		/// </summary>
		public int cIndexOf(char key, int startIdx)
		{
			if (isNOZLS(_orig))
			{
				return -1;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -1;
			}
			return InvariantCompare.IndexOf(_orig, key, startIdx, CompareOptions.Ordinal);
		}

		public int cIndexOf(char key)
		{
			return cIndexOf(key, 0);
		}

		public int indexOf_igC(int startIdx, string key)
		{
			return indexOf_igC(startIdx, key, false);
		}

		/// <summary>
		/// A case-insensitive ordinal search. With replByAfterParts the text becomes what follows
		/// the match, as in the ordinal form.
		/// </summary>
		public int indexOf_igC(int startIdx, string key, bool replByAfterParts)
		{
			if (_orig == null || isNOZLS(key))
			{
				return -1;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -1;
			}
			int pos = _orig.IndexOf(key, startIdx, StringComparison.OrdinalIgnoreCase);
			if (pos < 0)
			{
				return -1;
			}
			if (!replByAfterParts)
			{
				return pos;
			}
			string after;
			try
			{
				after = _orig.Substring(pos + key.Length);
			}
			catch
			{
				return -1;
			}
			String = after;
			return pos;
		}

		/// <summary>
		/// Returns the smallest position at which any of the keys occurs from startIdx, or -1 when
		/// none occurs.
		/// </summary>
		public int indexOf_strs(int startIdx, StringUtil keys)
		{
			if (isNOZLS(_orig))
			{
				return -1;
			}
			int count;
			if (keys == null || (count = keys.Length) < 1)
			{
				return -1;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -1;
			}
			int first = -1;
			for (int i = 0; i < count; i++)
			{
				int pos = InvariantCompare.IndexOf(_orig, keys[i], startIdx, CompareOptions.Ordinal);
				if (pos >= 0 && (first < 0 || pos < first))
				{
					first = pos;
				}
			}
			return first;
		}

		public int lastIndexOf(int startIdx, int stopIdx, string key, bool replByAfterParts = false)
		{
			return lastIndexOf(false, startIdx, stopIdx, key, replByAfterParts);
		}

		public int lastIndexOf_igC(int startIdx, int stopIdx, string key, bool replByAfterParts = false)
		{
			return lastIndexOf(true, startIdx, stopIdx, key, replByAfterParts);
		}

		/// <summary>
		/// Searches backward from startIdx, where a negative value counts from the end, down to
		/// stopIdx included. With length 10, startIdx -1 and stopIdx 2, the search covers 9 - 2 + 1
		/// = 8 chars. The codes are -2 for empty text, -3 for an empty key, -4 for a bad stop, -7
		/// for a bad start, -1 for not found and -6 when the cut after the match fails.
		/// </summary>
		private int lastIndexOf(bool igC, int startIdx, int stopIdx, string key, bool replByAfterParts)
		{
			if (isNOZLS(_orig))
			{
				return -2;
			}
			if (isNOZLS(key))
			{
				return -3;
			}
			if (stopIdx < 0 || stopIdx >= _orig.Length)
			{
				return -4;
			}
			if (startIdx < 0)
			{
				startIdx = _orig.Length + startIdx;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return -7;
			}
			int count = startIdx - stopIdx + 1;
			int pos;
			if (igC)
			{
				pos = InvariantCompare.LastIndexOf(_orig, key, startIdx, count, CompareOptions.OrdinalIgnoreCase);
			}
			else
			{
				pos = InvariantCompare.LastIndexOf(_orig, key, startIdx, count, CompareOptions.Ordinal);
			}
			if (pos < 0)
			{
				return -1;
			}
			if (!replByAfterParts)
			{
				return pos;
			}
			string after;
			try
			{
				after = _orig.Substring(pos + key.Length);
			}
			catch
			{
				return -6;
			}
			String = after;
			return pos;
		}

		/// <summary>
		/// Keeps the text from the first ch at or after startIdx, that char included.
		/// </summary>
		public bool skipTo(int startIdx, char ch)
		{
			if (isNOZLS(_orig))
			{
				return false;
			}
			if (startIdx < 0 || startIdx >= _orig.Length)
			{
				return false;
			}
			int pos = InvariantCompare.IndexOf(_orig, ch, startIdx, CompareOptions.Ordinal);
			if (pos < 0)
			{
				return false;
			}
			String = _orig.Substring(pos);
			return true;
		}

		/// <summary>
		/// A null or empty separator gives the whole text as one item, or no item when the text is
		/// empty.
		/// </summary>
		public StringUtil split_byStr(string str)
		{
			StringUtil result = new StringUtil(null, 0);
			if (string.IsNullOrEmpty(str))
			{
				if (!string.IsNullOrEmpty(_orig))
				{
					result.add(_orig);
				}
			}
			else
			{
				result.split_byString(_orig, str);
			}
			return result;
		}

		/// <summary>
		/// Splits on any char of charArray into at most num parts, as String.Split does, so the
		/// last part keeps the rest. Empty parts are dropped unless regVoidYes is set, and
		/// returnNullIfVoid turns an empty result into null.
		/// </summary>
		public StringUtil split(string charArray, int num = 4096, bool returnNullIfVoid = true, bool regVoidYes = false)
		{
			StringUtil result = new StringUtil(null, 0);
			if (NOZLS)
			{
				if (returnNullIfVoid)
				{
					return null;
				}
				return result;
			}
			string[] parts;
			try
			{
				parts = _orig.Split(charArray.ToCharArray(), num);
			}
			catch
			{
				parts = null;
			}
			if (parts == null || parts.Length < 1)
			{
				if (returnNullIfVoid)
				{
					return null;
				}
				return result;
			}
			bool stored = false;
			for (int i = 0; i < parts.Length; i++)
			{
				if ((parts[i] != null && parts[i].Length > 0) || regVoidYes)
				{
					stored = true;
					result.put(parts[i]);
				}
			}
			if (returnNullIfVoid && !stored)
			{
				return null;
			}
			return result;
		}

		public string StartsWith_m(string str, StringComparison comparisonType, params char[] delim_char)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			if (str == null || str.Length < 1)
			{
				return null;
			}
			string[] candidates = null;
			try
			{
				candidates = str.Split(delim_char, 512);
			}
			catch
			{
			}
			if (candidates == null)
			{
				return null;
			}
			for (int i = 0; i < candidates.Length; i++)
			{
				if (candidates[i].Length > 0 && _orig.StartsWith(candidates[i], comparisonType))
				{
					return candidates[i];
				}
			}
			return null;
		}

		public bool StartsWith(string str)
		{
			return StartsWith(str, 0);
		}

		/// <summary>
		/// A negative offs counts from the end, so StartsWith(".txt", -4) tests the ending of the
		/// text.
		/// </summary>
		public bool StartsWith(string str, int offs)
		{
			try
			{
				if (_orig == null || str == null)
				{
					return false;
				}
				if (offs < 0)
				{
					offs = _orig.Length + offs;
				}
				if (offs + str.Length > _orig.Length)
				{
					return false;
				}
				if (InvariantCompare.Compare(_orig, offs, str.Length, str, 0, str.Length, CompareOptions.Ordinal) == 0)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Lowercases the text under the invariant culture but compares strLw as given, so strLw
		/// must already be lowercase to match.
		/// </summary>
		public bool StartsWith_Lw(int sPos, string strLw)
		{
			try
			{
				if (_orig.Length < 1 || strLw.Length < 1)
				{
					return false;
				}
				string lower = _orig.ToLower(CultureInfo.InvariantCulture);
				return string.Compare(lower, sPos, strLw, 0, strLw.Length, StringComparison.Ordinal) == 0;
			}
			catch
			{
			}
			return false;
		}

		public bool StartsWith_Lw(string strLw)
		{
			try
			{
				if (_orig.Length < 1 || strLw.Length < 1)
				{
					return false;
				}
				string lower = _orig.ToLower(CultureInfo.InvariantCulture);
				return lower.StartsWith(strLw, StringComparison.Ordinal);
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Empty text or an empty str gives false, and so does null, which throws inside and is
		/// caught.
		/// </summary>
		public bool StartsWith_igC(string str)
		{
			try
			{
				if (_orig.Length < 1 || str.Length < 1)
				{
					return false;
				}
				return _orig.StartsWith(str, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
			}
			return false;
		}

		public bool StartsWith_igC(int sPos, string str)
		{
			try
			{
				if (_orig.Length < 1 || str.Length < 1)
				{
					return false;
				}
				return string.Compare(_orig, sPos, str, 0, str.Length, StringComparison.OrdinalIgnoreCase) == 0;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// On a match, str is replaced with the text's own spelling: "Content-Type: x" against
		/// "content-type" sets str to "Content-Type".
		/// </summary>
		public bool StartsWith_igC(ref string str)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			if (str == null || str.Length < 1)
			{
				return false;
			}
			if (!_orig.StartsWith(str, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			str = _orig.Substring(0, str.Length);
			return true;
		}

		/// <summary>
		/// Ordinal checks; null or empty text or str gives false.
		/// </summary>
		public bool EndsWith_ssC(string str)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			if (str == null || str.Length < 1)
			{
				return false;
			}
			return _orig.EndsWith(str, StringComparison.Ordinal);
		}

		public bool EndsWith_igC(string str)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			if (str == null || str.Length < 1)
			{
				return false;
			}
			return _orig.EndsWith(str, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Like StartsWith_Lw, strLw must be lowercase, because only the text is lowercased.
		/// </summary>
		public bool EndsWith_Lw(string strLw)
		{
			try
			{
				if (_orig.Length < 1 || strLw.Length < 1)
				{
					return false;
				}
				string lower = _orig.ToLower(CultureInfo.InvariantCulture);
				return lower.EndsWith(strLw, StringComparison.Ordinal);
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// An overload taking a string, using an ordinal comparison; a null str equals only null
		/// text. object.Equals(object) is not overridden here.
		/// </summary>
		public bool Equals(string str)
		{
			if (str == null)
			{
				return _orig == null;
			}
			try
			{
				return InvariantCompare.Compare(_orig, str, CompareOptions.Ordinal) == 0;
			}
			catch
			{
			}
			return false;
		}

		public bool Equals_igC(string str)
		{
			try
			{
				if (str == null)
				{
					return _orig == null;
				}
				return InvariantCompare.Compare(_orig, str, CompareOptions.OrdinalIgnoreCase) == 0;
			}
			catch
			{
			}
			return false;
		}

		public void escapeQuote()
		{
			String = escapeQuote(String);
		}

		/// <summary>
		/// Puts a backslash before each '\' and '"': a"b\c becomes a\"b\\c. Text holding neither is
		/// returned as the same instance.
		/// </summary>
		public static string escapeQuote(string src)
		{
			if (src == null)
			{
				return null;
			}
			int pos = 0;
			StringBuilder sb = new StringBuilder(256);
			while (pos < src.Length)
			{
				int bsPos = InvariantCompare.IndexOf(src, '\\', pos, CompareOptions.Ordinal);
				int dqPos = InvariantCompare.IndexOf(src, '"', pos, CompareOptions.Ordinal);
				if (bsPos < 0 && dqPos < 0)
				{
					if (pos == 0)
					{
						return src;
					}
					sb.Append(src.Substring(pos));
					break;
				}
				int hit;
				if (bsPos < 0)
				{
					hit = dqPos;
				}
				else if (dqPos < 0)
				{
					hit = bsPos;
				}
				else
				{
					// The nearer of the two next hits is handled first, so the output keeps the
					// input order.
					hit = Math.Min(bsPos, dqPos);
				}
				sb.Append(src.Substring(pos, hit - pos));
				sb.Append('\\');
				sb.Append(src[hit]);
				pos = hit + 1;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Resolves backslash escapes: \n, \r and \t become control chars, and any other \x becomes
		/// x. A lone trailing backslash is dropped. Text with no backslash is left alone and gives
		/// false.
		/// </summary>
		public bool escapeOff()
		{
			if (_orig == null)
			{
				return false;
			}
			StringBuilder sb = new StringBuilder(256);
			int pos = 0;
			while (pos < _orig.Length)
			{
				int bsPos = InvariantCompare.IndexOf(_orig, '\\', pos, CompareOptions.Ordinal);
				if (bsPos < 0)
				{
					if (pos == 0)
					{
						return false;
					}
					sb.Append(_orig.Substring(pos));
					break;
				}
				if (bsPos > pos)
				{
					sb.Append(_orig.Substring(pos, bsPos - pos));
				}
				if (bsPos + 1 < _orig.Length)
				{
					char next = _orig[bsPos + 1];
					if (next == 'n')
					{
						sb.Append('\n');
					}
					else if (next == 'r')
					{
						sb.Append('\r');
					}
					else if (next == 't')
					{
						sb.Append('\t');
					}
					else
					{
						sb.Append(next);
					}
				}
				// Steps past the backslash and the char it escapes, so a doubled backslash gives
				// one backslash.
				pos = bsPos + 2;
			}
			_orig = sb.ToString();
			return true;
		}

		/// <summary>
		/// Turns \xHH into the char with that hex code: "A\x42C" gives "ABC". A backslash just
		/// after another backslash is left alone, so "\\x41" stays as it is. Code 0 or invalid hex
		/// is kept as literal text, and null input gives null.
		/// </summary>
		public static string escapeOff_x(string str)
		{
			try
			{
				if (str.IndexOf('\\') < 0)
				{
					return str;
				}
				StringBuilder sb = new StringBuilder(256);
				for (int i = 0; i < str.Length; i++)
				{
					bool converted = false;
					// i + 3 < Length makes sure both hex digits exist after "\x".
					if (str[i] == '\\' && (i == 0 || str[i - 1] != '\\') && i + 3 < str.Length && (str[i + 1] == 'x' || str[i + 1] == 'X'))
					{
						int code = -1;
						try
						{
							code = Convert.ToInt32(str.Substring(i + 2, 2), 16);
						}
						catch
						{
						}
						if (code >= 1)
						{
							char ch = '\0';
							try
							{
								ch = Convert.ToChar(code);
							}
							catch
							{
							}
							if (ch != '\0')
							{
								sb.Append(ch);
								converted = true;
								i += 3;
							}
						}
					}
					if (!converted)
					{
						sb.Append(str[i]);
					}
				}
				return sb.ToString();
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Turns %HH into the char with that hex code: "a%20b" gives "a b". Each escape yields one
		/// char from its code and not a byte, so multibyte sequences are not joined. Code 0 or
		/// invalid hex stays literal.
		/// </summary>
		public static string escapeOff_perc(string str)
		{
			try
			{
				if (str.IndexOf('%') < 0)
				{
					return str;
				}
				StringBuilder sb = new StringBuilder(256);
				for (int i = 0; i < str.Length; i++)
				{
					bool converted = false;
					if (str[i] == '%' && i + 2 < str.Length)
					{
						int code = -1;
						try
						{
							code = Convert.ToInt32(str.Substring(i + 1, 2), 16);
						}
						catch
						{
						}
						if (code >= 1)
						{
							char ch = '\0';
							try
							{
								ch = Convert.ToChar(code);
							}
							catch
							{
							}
							if (ch != '\0')
							{
								sb.Append(ch);
								converted = true;
								i += 2;
							}
						}
					}
					if (!converted)
					{
						sb.Append(str[i]);
					}
				}
				return sb.ToString();
			}
			catch
			{
			}
			return null;
		}

		public static string get_YYYYMMDD(string separators)
		{
			return get_YYYYMMDD(separators, 0);
		}

		/// <summary>
		/// Builds the local date as year, two-digit month and two-digit day, optionally shifted by
		/// addDays. The first two chars of separators go before the month and before the day; fewer
		/// than two chars means no separators.
		/// </summary>
		public static string get_YYYYMMDD(string separators, int addDays)
		{
			if (separators == null || separators.Length < 2)
			{
				separators = null;
			}
			DateTime now = DateTime.Now;
			if (addDays != 0)
			{
				now = now.AddDays(addDays);
			}
			StringBuilder sb = new StringBuilder(80);
			sb.Append(now.Year.ToString());
			if (separators != null)
			{
				sb.Append(separators[0]);
			}
			sb.Append(now.Month.ToString().PadLeft(2, '0'));
			if (separators != null)
			{
				sb.Append(separators[1]);
			}
			sb.Append(now.Day.ToString().PadLeft(2, '0'));
			return sb.ToString();
		}

		/// <summary>
		/// The offsets are applied in the order years, months, days, and only the year is returned.
		/// </summary>
		public static string getDate_YYYY(int addYears, int addMons, int addDays)
		{
			DateTime now = DateTime.Now;
			if (addYears != 0)
			{
				now = now.AddYears(addYears);
			}
			if (addMons != 0)
			{
				now = now.AddMonths(addMons);
			}
			if (addDays != 0)
			{
				now = now.AddDays(addDays);
			}
			return now.Year.ToString();
		}

		public static string getDate_MM(int addMons, int addDays)
		{
			DateTime now = DateTime.Now;
			if (addMons != 0)
			{
				now = now.AddMonths(addMons);
			}
			if (addDays != 0)
			{
				now = now.AddDays(addDays);
			}
			return now.Month.ToString().PadLeft(2, '0');
		}

		public static string getDate_DD(int addDays)
		{
			DateTime now = DateTime.Now;
			if (addDays != 0)
			{
				now = now.AddDays(addDays);
			}
			return now.Day.ToString().PadLeft(2, '0');
		}

		public static StringUtil split_by_embracingString(string src, string emS, string emE)
		{
			return split_by_embracingString(src, emS, emE, '@', 0);
		}

		/// <summary>
		/// Splits src into plain pieces and emS...emE pieces that keep their markers: "a{b}c" with
		/// "{" and "}" gives "a", "{b}", "c". With num above 0, a closer only counts once the inner
		/// text holds num copies of key. An unclosed opener yields the rest as one piece.
		/// </summary>
		public static StringUtil split_by_embracingString(string src, string emS, string emE, char key, int num)
		{
			if (src == null || emS == null)
			{
				StringUtil single = new StringUtil(null, 0);
				single.put(src);
				return single;
			}
			// A null closer means the opener also closes, as with quotes.
			if (emE == null)
			{
				emE = emS;
			}
			bool inside = false;
			StringUtil result = new StringUtil(null, 0);
			string rest = src;
			while (rest != null)
			{
				KjString work = new KjString(rest);
				if (!inside)
				{
					if (work.Divide(emS, null))
					{
						// The divide uses null as its empty value, so an opener at position 0 adds
						// no empty piece.
						if (work.DivFormer != null)
						{
							result.put(work.DivFormer);
						}
						rest = work.DivLatter;
						// An opener at the very end adds the opener alone as the last piece.
						if (rest == null)
						{
							result.put(emS);
							break;
						}
						inside = true;
					}
					else
					{
						result.put(work.String);
						rest = null;
					}
				}
				else
				{
					if (work.divideBy_ifContaining(emE, null, key, num))
					{
						result.put(emS + work.DivFormer + emE);
						rest = work.DivLatter;
					}
					else
					{
						result.put(emS + work.ToString());
						rest = null;
					}
					inside = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Finds the markers ignoring case by searching a lowercased copy, but cuts the pieces from
		/// src so the original casing is kept. Empty src or an empty opener gives src as the single
		/// item.
		/// </summary>
		public static StringUtil split_by_embracingString_igC(string src, string emS, string emE)
		{
			if (isNOZLS(src) || isNOZLS(emS))
			{
				StringUtil single = new StringUtil(null, 0);
				single.put(src);
				return single;
			}
			if (isNOZLS(emE))
			{
				emE = emS;
			}
			emS = emS.ToLower();
			emE = emE.ToLower();
			string lowerSrc = src.ToLower();
			StringUtil result = new StringUtil(null, 0);
			int pos = 0;
			while (true)
			{
				int openPos = InvariantCompare.IndexOf(lowerSrc, emS, pos, CompareOptions.Ordinal);
				if (openPos < 0)
				{
					result.put(src.Substring(pos));
					break;
				}
				if (openPos != pos)
				{
					result.put(src.Substring(pos, openPos - pos));
					pos = openPos;
				}
				int closePos = InvariantCompare.IndexOf(lowerSrc, emE, pos + emS.Length, CompareOptions.Ordinal);
				if (closePos < 0)
				{
					result.put(src.Substring(pos, src.Length - pos));
					break;
				}
				result.put(src.Substring(pos, closePos - pos + emE.Length));
				pos = closePos + emE.Length;
			}
			return result;
		}

		/// <summary>
		/// Counts ch, giving 0 for null text.
		/// </summary>
		public int countChars(char ch)
		{
			try
			{
				int count = 0;
				for (int i = 0; i < _orig.Length; i++)
				{
					if (_orig[i] == ch)
					{
						count++;
					}
				}
				return count;
			}
			catch
			{
			}
			return 0;
		}

		/// <summary>
		/// Decodes the text from base64 and converts the bytes through ByteConv.other2Uni with
		/// encType. Empty text, invalid base64 or an empty conversion gives def, which is stored
		/// when replYes is set.
		/// </summary>
		public string fromBase64String(string encType, string def, bool replYes)
		{
			byte[] data;
			if (isNOZLS(_orig))
			{
				if (replYes)
				{
					String = def;
				}
				return def;
			}
			try
			{
				data = Convert.FromBase64String(_orig);
			}
			catch
			{
				if (replYes)
				{
					String = def;
				}
				return def;
			}
			string text = ByteConv.other2Uni(encType, data);
			if (isNOZLS(text))
			{
				if (replYes)
				{
					String = def;
				}
				return def;
			}
			if (replYes)
			{
				String = text;
			}
			return text;
		}

		/// <summary>
		/// Returns the raw decoded bytes, or null for empty text or invalid base64.
		/// </summary>
		public byte[] fromBase64String()
		{
			if (isNOZLS(_orig))
			{
				return null;
			}
			try
			{
				return Convert.FromBase64String(_orig);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Decodes the first MIME encoded-word of the form =?charset?B?data?= or with Q, and
		/// replaces it with the decoded text while keeping the text around it. "x =?UTF-8?B?YWI=?=
		/// y" becomes "x ab y". It returns false with the text unchanged when any step fails.
		/// </summary>
		public bool decodeBase64()
		{
			string fn = "[decodeBase64]";
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			int startPos = indexOf("=?");
			int endPos = indexOf("?=");
			// Both markers must be present, with the opener before the closer.
			if (startPos < 0 || endPos < 0 || endPos < startPos)
			{
				return false;
			}
			string mode = null;
			string[] modes = new string[] { "B", "b", "Q", "q" };
			// The mode letter must appear as "?B?", "?b?", "?Q?" or "?q?" between the markers; the
			// first letter in that order wins.
			for (int i = 0; i < modes.Length; i++)
			{
				int pos = indexOf("?" + modes[i] + "?");
				if (pos > startPos && pos < endPos)
				{
					mode = modes[i];
					break;
				}
			}
			if (mode == null)
			{
				return false;
			}
			// After splitting on '?', the first part equal to the letter is the mode; the part
			// before it is the charset and the part after it is the payload.
			string[] parts = _orig.Split('?');
			int modeIdx = -1;
			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i].Equals(mode))
				{
					modeIdx = i;
					break;
				}
			}
			if (modeIdx < 0)
			{
				return false;
			}
			if (string.IsNullOrEmpty(parts[modeIdx - 1]))
			{
				return false;
			}
			string charset = parts[modeIdx - 1];
			int codePage;
			// TextEnc resolves the charset name to a code page; an unknown name gives a negative
			// value, and code page 65001 is used instead.
			TextEnc.getEncodeInt(ref charset, out codePage, false);
			if (codePage < 0)
			{
				codePage = 65001;
			}
			byte[] data = null;
			if (mode == "B" || mode == "b")
			{
				wLog(fn + " \"B\" is detected. decode this: \"" + parts[modeIdx + 1] + "\"");
				try
				{
					data = Convert.FromBase64String(parts[modeIdx + 1]);
				}
				catch (Exception ex)
				{
					eLog(fn, ex);
				}
				// If the payload does not decode, trailing '=', space and tab chars are dropped
				// one at a time, with a retry after each drop, until decoding works or a different
				// char is reached.
				if (data == null)
				{
					KjString work = new KjString(parts[modeIdx + 1]);
					while (data == null)
					{
						char last = work[-1];
						if (last != '=' && last != ' ' && last != '\t')
						{
							break;
						}
						work.trimTail(1, null, true);
						if (work.NOZLS)
						{
							break;
						}
						wLog(fn + " Try: \"" + work.String + "\"");
						try
						{
							data = Convert.FromBase64String(work.String);
						}
						catch (Exception ex)
						{
							eLog(fn, ex);
						}
					}
				}
			}
			if (mode == "Q" || mode == "q")
			{
				wLog(fn + " \"Q\" is detected. decode this: \"" + parts[modeIdx + 1] + "\" ");
				// Q-mode payloads are decoded by EncDec.convFromQencodeString.
				data = EncDec.convFromQencodeString(parts[modeIdx + 1]);
			}
			if (data == null || data.Length < 1)
			{
				eLog(fn + " bData empty", null);
				return false;
			}
			string decoded = null;
			try
			{
				decoded = Encoding.GetEncoding(codePage).GetString(data);
			}
			catch
			{
			}
			// When code page 50220 yields nothing, code page 932 is tried on the same bytes.
			if (decoded == null && codePage == 50220)
			{
				try
				{
					decoded = Encoding.GetEncoding(932).GetString(data);
				}
				catch
				{
				}
			}
			if (decoded == null)
			{
				return false;
			}
			string after = "";
			if (parts[modeIdx + 2] != null)
			{
				// The parts after the payload are joined back with their '?', and Substring(1)
				// drops the '=' that closes the "?=" marker, so all the text after the
				// encoded-word is kept.
				after = string.Join("?", parts, modeIdx + 2, parts.Length - modeIdx - 2).Substring(1);
			}
			string before = "";
			// When the text starts with "=?" the part before is just "=", so it is shorter than 2
			// and the prefix stays empty.
			if (modeIdx >= 2 && parts[modeIdx - 2] != null && parts[modeIdx - 2].Length >= 2)
			{
				// Drops the trailing '=' of the "=?" opener from the text before the encoded-word,
				// whose parts are joined back with their '?'.
				before = string.Join("?", parts, 0, modeIdx - 1);
				before = before.Substring(0, before.Length - 1);
			}
			String = before + decoded + after;
			return true;
		}

		/// <summary>
		/// Returns the text between the first emS at or after startIndex and the next emE: "a[b]c"
		/// gives "b" and a nextPos of 4. nextPos is -1 when the closer is the last char. An empty
		/// pair gives ifZLS, and withEmYes keeps the markers.
		/// </summary>
		public string get_nonNestedEmbracingString(int startIndex, char emS, char emE, bool withEmYes, string ifZLS, out int nextPos)
		{
			nextPos = -1;
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			if (startIndex < 0 || startIndex >= _orig.Length)
			{
				return null;
			}
			int openPos = cIndexOf(emS, startIndex);
			if (openPos < 0 || openPos + 1 >= _orig.Length)
			{
				return null;
			}
			int closePos = cIndexOf(emE, openPos + 1);
			if (closePos < 0)
			{
				return null;
			}
			// nextPos lets a caller walk through spans one after another.
			if (closePos + 1 < _orig.Length)
			{
				nextPos = closePos + 1;
			}
			if (openPos + 1 == closePos)
			{
				return ifZLS;
			}
			if (withEmYes)
			{
				return _orig.Substring(openPos, closePos - openPos + 1);
			}
			return _orig.Substring(openPos + 1, closePos - openPos - 1);
		}

		/// <summary>
		/// Like the non-nested form, but the closer is the one that brings the depth back to zero:
		/// "x(a(b)c)d" with '(' and ')' gives "a(b)c" and a nextPos of 8. An opener equal to the
		/// closer is refused with null.
		/// </summary>
		public string get_nestedEmbracingString1st(int startIndex, char emS, char emE, bool withEmYes, string ifZLS, out int nextPos)
		{
			nextPos = -1;
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			if (startIndex < 0 || startIndex >= _orig.Length)
			{
				return null;
			}
			int openPos = cIndexOf(emS, startIndex);
			if (openPos < 0 || openPos + 1 >= _orig.Length)
			{
				return null;
			}
			if (emS == emE)
			{
				return null;
			}
			int closePos = cIndexOf(emE, openPos + 1);
			if (closePos < 0)
			{
				return null;
			}
			// An empty pair returns ifZLS and sets nextPos just past it, skipping the depth scan.
			if (openPos + 1 == closePos)
			{
				if (openPos + 2 < _orig.Length)
				{
					nextPos = openPos + 2;
				}
				return ifZLS;
			}
			// The depth scan starts at the opener, which makes the depth 1. If the text ends
			// before the depth reaches zero, closePos keeps the first closer found.
			int depth = 0;
			for (int i = openPos; i < _orig.Length; i++)
			{
				if (_orig[i] == emS)
				{
					depth++;
				}
				if (_orig[i] == emE)
				{
					depth--;
				}
				if (depth == 0)
				{
					closePos = i;
					break;
				}
			}
			if (closePos + 1 < _orig.Length)
			{
				nextPos = closePos + 1;
			}
			if (withEmYes)
			{
				return _orig.Substring(openPos, closePos - openPos + 1);
			}
			return _orig.Substring(openPos + 1, closePos - openPos - 1);
		}

		/// <summary>
		/// Collects every top-level bracketed span by following nextPos until it is -1; the plain
		/// text between spans is not kept.
		/// </summary>
		public StringUtil get_nestedEmbracingStrings(char emS, char emE, bool withEmYes, string ifZLS)
		{
			StringUtil result = new StringUtil(null, 0);
			int pos = 0;
			while (true)
			{
				int nextPos;
				string part = get_nestedEmbracingString1st(pos, emS, emE, withEmYes, ifZLS, out nextPos);
				if (part != null)
				{
					result.put(part);
				}
				if (nextPos < 0)
				{
					break;
				}
				pos = nextPos;
			}
			return result;
		}

		/// <summary>
		/// Splits the text into bracketed spans, with their brackets, and trimmed plain runs,
		/// skipping blanks including the ideographic space. "a (b(c)) d" gives "a", "(b(c))", "d".
		/// </summary>
		public StringUtil split_nestedEmbracingStrings(char emS, char emE)
		{
			StringUtil result = new StringUtil(null, 0);
			if (_orig == null || _orig.Length < 1)
			{
				return result;
			}
			int pos = 0;
			int restPos = -1;
			while (pos >= 0 && pos < _orig.Length)
			{
				char ch = _orig[pos];
				if (ch == ' ' || ch == '\t' || ch == '\u3000')
				{
					pos++;
				}
				else if (ch == emS)
				{
					int nextPos;
					string part = get_nestedEmbracingString1st(pos, emS, emE, true, "", out nextPos);
					if (part != null)
					{
						result.put(part);
					}
					// A span that reaches the end sets nextPos to -1, which ends the loop.
					pos = nextPos;
				}
				else
				{
					int openPos = cIndexOf(emS, pos);
					if (openPos < 0)
					{
						restPos = pos;
						break;
					}
					// The plain run before the next opener is stored with its trailing blanks cut.
					result.put(_orig.Substring(pos, openPos - pos).TrimEnd(' ', '\t', '\u3000'));
					pos = openPos;
				}
			}
			if (restPos >= 0)
			{
				result.put(_orig.Substring(restPos).Trim(' ', '\t', '\u3000'));
			}
			return result;
		}

		/// <summary>
		/// Returns the text between the first emS and the next emE after it. IndexOf here is the
		/// culture-sensitive string search, and null input or a missing marker gives null.
		/// </summary>
		public string get_firstEmbracingString(string emS, string emE)
		{
			try
			{
				int openPos = _orig.IndexOf(emS, 0);
				if (openPos < 0)
				{
					return null;
				}
				int closePos = _orig.IndexOf(emE, openPos + emS.Length);
				if (closePos < 0)
				{
					return null;
				}
				return _orig.Substring(openPos + emS.Length, closePos - openPos - emS.Length);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Splits with split_by_embracingString and returns the inner text of the first piece that
		/// starts with emS and ends with emE.
		/// </summary>
		public static string get_firstEmbracingString(string src_str, string emS, string emE)
		{
			StringUtil parts = split_by_embracingString(src_str, emS, emE);
			if (parts == null)
			{
				return null;
			}
			int count = parts.Length;
			if (count < 1)
			{
				return null;
			}
			for (int i = 0; i < count; i++)
			{
				if (parts.isStartsWith(i, emS) && parts.isEndsWith(i, emE))
				{
					KjString part = parts.getAsKjString(i, true);
					if (part != null)
					{
						// The opener is removed by dividing at it and keeping the latter half; the
						// closer is then removed by dividing at it and keeping the former half.
						part.Divide(emS, null);
						part.get_divLatter(true);
						part.Divide(emE, null);
						return part.get_divFormer(false);
					}
				}
			}
			return null;
		}

		public string[] chunk(string s0, string s1, string replBy)
		{
			return chunk(s0, s1, replBy, false);
		}

		public string[] chunk_Last(string s0, string s1, string replBy)
		{
			return chunk(s0, s1, replBy, true);
		}

		/// <summary>
		/// Cuts out the span from s0 to the last s1 and returns the outer text joined up and the
		/// inner text. "a&lt;b&gt;c&gt;d" with "&lt;" and "&gt;" gives ["ad", "b&gt;c"]. replBy
		/// "out" or "in" also stores one of them; the reverse flag takes the last s0 instead of the
		/// first.
		/// </summary>
		private string[] chunk(string s0, string s1, string replBy, bool reverse)
		{
			if (_orig == null || s0 == null || s1 == null)
			{
				return null;
			}
			int endPos = _orig.LastIndexOf(s1);
			if (endPos < 0)
			{
				return null;
			}
			int startPos;
			if (reverse)
			{
				startPos = _orig.LastIndexOf(s0);
			}
			else
			{
				startPos = indexOf(s0);
			}
			// Null is returned when s0 is missing or comes after the last s1.
			if (startPos < 0 || endPos < startPos)
			{
				return null;
			}
			try
			{
				string head = _orig.Substring(0, startPos);
				string inner = _orig.Substring(startPos + s0.Length, endPos - startPos - s0.Length);
				string tail = _orig.Substring(endPos + s1.Length);
				string[] result = new string[] { head + tail, inner };
				if (replBy != null)
				{
					if (replBy.Equals("out"))
					{
						String = result[0];
					}
					if (replBy.Equals("in"))
					{
						String = result[1];
					}
				}
				return result;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// If the text, after skipping skipChars, opens with a char from check_chars, the content
		/// between that opener and its closer is returned; the default set covers quotes and the (
		/// { [ &lt; brackets. Text of one char or less gives em_value.
		/// </summary>
		public string get_packagedString(string skipChars, string check_chars, string em_value)
		{
			if (check_chars == null)
			{
				check_chars = "\"'({[<";
			}
			KjString checkSet = new KjString(check_chars);
			string text;
			if (skipChars != null)
			{
				text = _orig.TrimStart(skipChars.ToCharArray());
			}
			else
			{
				text = _orig;
			}
			if (text == null || text.Length <= 1)
			{
				return em_value;
			}
			char first = text[0];
			// The pair search below works on the whole text and not on the skipped copy.
			if (first == '"' && checkSet.isIncluding('"'))
			{
				return get_packagedString(first, first, em_value);
			}
			if (first == '\'' && checkSet.isIncluding('\''))
			{
				return get_packagedString(first, first, em_value);
			}
			if (first == '(' && checkSet.isIncluding('('))
			{
				return get_packagedString('(', ')', em_value);
			}
			if (first == '{' && checkSet.isIncluding('{'))
			{
				return get_packagedString('{', '}', em_value);
			}
			if (first == '[' && checkSet.isIncluding('['))
			{
				return get_packagedString('[', ']', em_value);
			}
			if (first == '<' && checkSet.isIncluding('<'))
			{
				return get_packagedString('<', '>', em_value);
			}
			return em_value;
		}

		/// <summary>
		/// Takes the first c0 and the last c1, so "(a(b)c)" gives "a(b)c". A missing marker or an
		/// empty span gives empty_value.
		/// </summary>
		public string get_packagedString(char c0, char c1, string empty_value)
		{
			int openPos = _orig.IndexOf(c0);
			if (openPos < 0)
			{
				return empty_value;
			}
			int closePos = _orig.LastIndexOf(c1);
			if (closePos < 0)
			{
				return empty_value;
			}
			if (openPos == closePos || openPos + 1 == closePos)
			{
				return empty_value;
			}
			string inner = _orig.Substring(openPos + 1, closePos - 1 - openPos);
			if (inner.Length < 1)
			{
				return empty_value;
			}
			return inner;
		}

		/// <summary>
		/// Parses the former half strictly; a "0x" prefix is read as hex. Anything that does not
		/// parse gives def.
		/// </summary>
		public int get_divFormer_asInt(int def)
		{
			if (_divFormer == null || _divFormer.Length < 1)
			{
				return def;
			}
			int value = def;
			if (convertToInt32_strict(_divFormer, ref value))
			{
				return value;
			}
			return def;
		}

		public int get_divLatter_asInt(int def)
		{
			if (_divLatter == null || _divLatter.Length < 1)
			{
				return def;
			}
			int value = def;
			if (convertToInt32_strict(_divLatter, ref value))
			{
				return value;
			}
			return def;
		}

		/// <summary>
		/// A lenient parse: leading blanks are skipped and the leading digit run is read, so "
		/// 42px" gives 42. def is changed only on success.
		/// </summary>
		public bool convertToInt32_hyper(ref int def)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return false;
			}
			return convToInteger32(_orig, ref def);
		}

		public bool convertToInt32_hyper(ref int def, int startIndex)
		{
			if (_orig == null || _orig.Length <= startIndex)
			{
				return false;
			}
			// This form only fills the 32-bit value, so the 64-bit slot is a throwaway.
			long unused = 0L;
			return convToInteger(_orig, startIndex, false, ref def, ref unused);
		}

		/// <summary>
		/// Parses from startIndex with convToLong; a negative or out-of-range startIndex gives def.
		/// </summary>
		public long getAsLong(long def, int startIndex)
		{
			if (_orig == null || _orig.Length <= startIndex)
			{
				return def;
			}
			if (startIndex < 0)
			{
				return def;
			}
			return convToLong(_orig.Substring(startIndex), def);
		}

		/// <summary>
		/// A null str is ignored, and null text simply becomes str.
		/// </summary>
		public void append(string str)
		{
			if (str == null)
			{
				return;
			}
			if (_orig == null)
			{
				String = str;
				return;
			}
			String = _orig + str;
		}

		public void prepend(string str)
		{
			if (str == null)
			{
				return;
			}
			if (_orig == null)
			{
				String = str;
				return;
			}
			String = str + _orig;
		}

		public bool convertToInt32_strict(ref int val)
		{
			return convertToInt32_strict(_orig, ref val);
		}

		/// <summary>
		/// The whole string must parse: "0x1F" gives 31, and other text goes through
		/// Convert.ToInt32, which accepts a sign. val is left alone on failure.
		/// </summary>
		public static bool convertToInt32_strict(string str, ref int val)
		{
			try
			{
				if (str.StartsWith("0x", StringComparison.Ordinal))
				{
					val = Convert.ToInt32(str.Substring(2), 16);
					return true;
				}
				val = Convert.ToInt32(str);
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// The 64-bit form of the strict parse; its "0x" test uses the default StartsWith
		/// comparison.
		/// </summary>
		public static bool convertToInt64(string str, ref long val)
		{
			try
			{
				if (str.StartsWith("0x"))
				{
					val = Convert.ToInt64(str.Substring(2), 16);
					return true;
				}
				val = Convert.ToInt64(str);
				return true;
			}
			catch
			{
			}
			return false;
		}

		public static bool convToInteger32(string str, ref int def)
		{
			long unused = 0L;
			return convToInteger(str, 0, false, ref def, ref unused);
		}

		/// <summary>
		/// The out forms; val is 0 when the text is no number.
		/// </summary>
		public static bool convToInteger32(object str, out int val)
		{
			val = 0;
			return convToInteger32(str as string, ref val);
		}

		public static bool convertToInt64(object str, out long val)
		{
			val = 0;
			return convertToInt64(str as string, ref val);
		}

		public static bool convToInteger64(string str, ref long def)
		{
			int unused = 0;
			return convToInteger(str, 0, true, ref unused, ref def);
		}

		/// <summary>
		/// Skips blanks (space, tab, ideographic space, no-break space). It then takes "0x"
		/// followed by hex digits, or else the longest run of '-' and decimal digits, and converts
		/// that run. "  -12abc" gives -12 and "0xffz" gives 255. Blank-only text, or a run Convert
		/// rejects such as "1-2", gives false.
		/// </summary>
		public static bool convToInteger(string str, int startIndex, bool isLong, ref int i32_def, ref long i64_def)
		{
			try
			{
				while (true)
				{
					char ch = str[startIndex];
					if (ch != ' ' && ch != '\t' && ch != '\u3000' && ch != '\u00A0')
					{
						break;
					}
					startIndex++;
					if (str.Length <= startIndex)
					{
						return false;
					}
				}
				int numBase = 10;
				char[] digits = _numsDec;
				// After "0x" the run is read in base 16 from the char after the prefix.
				if (string.Compare(str, startIndex, "0x", 0, 2) == 0)
				{
					digits = _numsHex;
					numBase = 16;
					startIndex += 2;
				}
				int count = 0;
				for (int i = startIndex; i < str.Length; i++)
				{
					if (Array.IndexOf(digits, str[i]) < 0)
					{
						break;
					}
					count++;
				}
				if (count < 1)
				{
					return false;
				}
				if (isLong)
				{
					i64_def = Convert.ToInt64(str.Substring(startIndex, count), numBase);
				}
				else
				{
					i32_def = Convert.ToInt32(str.Substring(startIndex, count), numBase);
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Like convToInteger, but one leading '-' is taken first, and def is returned on any
		/// failure: "-0x10" gives -16 and " 12a" gives 12.
		/// </summary>
		public static long convToLong(string str, long def)
		{
			return convToLong(str, 0, def);
		}

		public static long convToLong(string str, int startIndex, long def)
		{
			if (str == null || str.Length <= startIndex)
			{
				return def;
			}
			while (true)
			{
				char ch = str[startIndex];
				if (ch != ' ' && ch != '\t' && ch != '\u3000')
				{
					break;
				}
				startIndex++;
				if (str.Length <= startIndex)
				{
					return def;
				}
			}
			bool negative = false;
			if (str[startIndex] == '-')
			{
				startIndex++;
				negative = true;
			}
			char[] decDigits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
			char[] hexDigits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'a', 'b', 'c', 'd', 'e', 'f' };
			char[] digits = decDigits;
			int numBase = 10;
			// "0x" only counts as a prefix when at least one char follows it.
			if (str.Length - startIndex >= 3 && str[startIndex] == '0' && str[startIndex + 1] == 'x')
			{
				startIndex += 2;
				digits = hexDigits;
				numBase = 16;
			}
			int count = 0;
			for (int i = startIndex; i < str.Length; i++)
			{
				if (Array.IndexOf(digits, str[i]) < 0)
				{
					break;
				}
				count++;
			}
			if (count < 1)
			{
				return def;
			}
			try
			{
				long value = Convert.ToInt64(str.Substring(startIndex, count), numBase);
				if (negative)
				{
					return -value;
				}
				return value;
			}
			catch
			{
			}
			return def;
		}

		/// <summary>
		/// Lowercases the text and trims blanks, CR, LF and U+200E, then matches a fixed word list:
		/// " Yes\r\n" gives true. Unknown words, and null, give def.
		/// </summary>
		public static bool convToBool(string src, bool def = false)
		{
			try
			{
				string value = src.ToLower(CultureInfo.InvariantCulture).Trim(SpCrLfLrmChars);
				switch (value)
				{
					case "true":
					case "ok":
					case "yes":
					case "on":
					case "1":
					case "affirm":
					case "allow":
						return true;
					case "false":
					case "ng":
					case "no":
					case "off":
					case "0":
					case "deny":
						return false;
				}
				return def;
			}
			catch
			{
				return def;
			}
		}

		/// <summary>
		/// A null newStr means every oldStr is deleted; an empty oldStr leaves str unchanged.
		/// </summary>
		public static void swap_str(ref string str, string oldStr, string newStr)
		{
			if (str == null || isNOZLS(oldStr))
			{
				return;
			}
			if (newStr == null)
			{
				newStr = "";
			}
			str = str.Replace(oldStr, newStr);
		}

		public bool swap_str(string oldStr, char newChar, bool repeatYes = true)
		{
			return Replace(oldStr, newChar.ToString(), repeatYes);
		}

		/// <summary>
		/// Replaces the char at each index of oldChars with the char at the same index of newChars,
		/// in order, so later pairs see earlier results: "ab" with "ab" and "bc" gives "cc". If
		/// newChars is shorter, the replacements made so far stay and the rest are skipped.
		/// </summary>
		public void ReplaceEach(string oldChars, string newChars)
		{
			try
			{
				if (NOZLS)
				{
					return;
				}
				for (int i = 0; i < oldChars.Length; i++)
				{
					if (_orig.IndexOf(oldChars[i]) >= 0)
					{
						_orig = _orig.Replace(oldChars[i], newChars[i]);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// With repeatYes every ordinal occurrence is replaced, and null newStr deletes them.
		/// Otherwise only the first occurrence is replaced, by way of Divide with "" as the empty
		/// value so the ends join cleanly. It gives false when nothing was found.
		/// </summary>
		public bool Replace(string oldStr, string newStr, bool repeatYes = true)
		{
			if (NOZLS)
			{
				return false;
			}
			if (repeatYes)
			{
				if (isNOZLS(oldStr))
				{
					return false;
				}
				if (newStr == null)
				{
					newStr = "";
				}
				if (indexOf(oldStr) < 0)
				{
					return false;
				}
				String = _orig.Replace(oldStr, newStr);
				return true;
			}
			if (Divide(oldStr, ""))
			{
				String = DivFormer + newStr + DivLatter;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces every match, ignoring case, and returns the count: "aAb" with "a" and "x" gives
		/// "xxb" and 2. Null newStr deletes the matches; an empty oldStr or null text gives -1.
		/// </summary>
		public int ReplaceAll_igC(string oldStr, string newStr)
		{
			int count = 0;
			try
			{
				if (isNOZLS(oldStr))
				{
					return -1;
				}
				StringBuilder sb = new StringBuilder();
				int pos = 0;
				do
				{
					int found = _orig.IndexOf(oldStr, pos, StringComparison.OrdinalIgnoreCase);
					if (found < 0)
					{
						sb.Append(_orig.Substring(pos));
						break;
					}
					sb.Append(_orig.Substring(pos, found - pos));
					if (newStr != null)
					{
						sb.Append(newStr);
					}
					count++;
					// The search goes on after the inserted text's source span, so newStr is never
					// searched again.
					pos = found + oldStr.Length;
				}
				while (pos < _orig.Length);
				String = sb.ToString();
				return count;
			}
			catch
			{
			}
			return -1;
		}

		/// <summary>
		/// Replaces the first oldChar, or all of them, with newStr and returns the count. "a,b,"
		/// with ',' and ";" gives "a;b;" and 2.
		/// </summary>
		public int swap_str(char oldChar, string newStr, bool repeatMode = true)
		{
			if (!repeatMode)
			{
				string head = "";
				string tail = "";
				int pos = cIndexOf(oldChar);
				if (pos < 0)
				{
					return 0;
				}
				if (pos > 0)
				{
					head = _orig.Substring(0, pos);
				}
				if (pos + 1 < _orig.Length)
				{
					tail = _orig.Substring(pos + 1);
				}
				String = head + newStr + tail;
				return 1;
			}
			int count = 0;
			int prev = 0;
			int found = cIndexOf(oldChar);
			if (found < 0)
			{
				return 0;
			}
			StringBuilder sb = new StringBuilder(_orig.Length << 1);
			while (found >= 0)
			{
				sb.Append(_orig.Substring(prev, found - prev));
				sb.Append(newStr);
				count++;
				prev = found + 1;
				// When the replaced char was the last one the loop ends here; found is still set,
				// so no tail is appended below.
				if (prev >= _orig.Length)
				{
					break;
				}
				found = cIndexOf(oldChar, prev);
			}
			if (found < 0)
			{
				sb.Append(_orig.Substring(prev));
			}
			String = sb.ToString();
			return count;
		}

		/// <summary>
		/// Each char found in charArray is replaced by newStr, and null newStr deletes those chars.
		/// Empty input returns as is.
		/// </summary>
		public string swap_chars(string charArray, string newStr, bool replYes)
		{
			string src = _orig;
			if (isNOZLS(charArray))
			{
				return _orig;
			}
			if (isNOZLS(src))
			{
				return src;
			}
			StringBuilder sb = new StringBuilder(512);
			for (int i = 0; i < src.Length; i++)
			{
				if (charArray.IndexOf(src[i]) >= 0)
				{
					if (newStr != null)
					{
						sb.Append(newStr);
					}
				}
				else
				{
					sb.Append(src[i]);
				}
			}
			string result = sb.ToString();
			if (replYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// A missing or empty variable, or a failed read, gives def.
		/// </summary>
		public static string get_ENV(string key, string def)
		{
			string value;
			try
			{
				value = Environment.GetEnvironmentVariable(key);
			}
			catch
			{
				value = null;
			}
			if (value == null || value.Length < 1)
			{
				value = def;
			}
			return value;
		}

		/// <summary>
		/// Uppercases under the invariant culture; null text is left alone.
		/// </summary>
		public void ToUpper()
		{
			try
			{
				_orig = _orig.ToUpper(CultureInfo.InvariantCulture);
			}
			catch
			{
			}
		}

		public void ToLower()
		{
			try
			{
				_orig = _orig.ToLower(CultureInfo.InvariantCulture);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Index 0 is the program path, as Environment.GetCommandLineArgs returns it. The argument
		/// is parsed leniently, so "8080x" gives 8080, and def is kept when there are no digits.
		/// </summary>
		public static int getInt_commLineArg(int idx, int def_v)
		{
			string arg = get_commLineArg(idx, null);
			if (arg == null)
			{
				return def_v;
			}
			convToInteger32(arg, ref def_v);
			return def_v;
		}

		public static string get_commLineArg(int idx, string def)
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args != null && args.Length > idx)
			{
				string arg = args[idx];
				if (arg == null || arg.Length < 1)
				{
					return def;
				}
				return arg;
			}
			return def;
		}

		/// <summary>
		/// An ordinal comparison; a missing argument gives false.
		/// </summary>
		public static bool isEquals_commLineArg(int idx, string key)
		{
			if (key == null)
			{
				return false;
			}
			string arg = get_commLineArg(idx, null);
			if (arg == null)
			{
				return false;
			}
			return arg.Equals(key);
		}

		/// <summary>
		/// Null becomes "", which is then padded with spaces to length; longer text is returned as
		/// it is.
		/// </summary>
		public static string padding(string str, int length)
		{
			if (str == null)
			{
				str = "";
			}
			return str.PadRight(length, ' ');
		}

		/// <summary>
		/// Splits into plain runs and spS...spE spans, without escapes or nesting: "a'b'c" with
		/// '\'' as both gives "a", "'b'", "c". An opener with no closer yields a piece up to the
		/// next opener, or the rest.
		/// </summary>
		public StringUtil splitBy_embracingChar_noEsc(char spCharS, char spCharE)
		{
			StringUtil result = new StringUtil(null, 0);
			if (_orig == null || _orig.Length < 1)
			{
				return result;
			}
			int pos = 0;
			while (pos < _orig.Length)
			{
				int openPos = cIndexOf(spCharS, pos);
				// cIndexOf answers negative codes for not found or for a start past the end, and
				// both are caught by this test.
				if (openPos < pos)
				{
					result.put(_orig.Substring(pos));
					break;
				}
				if (openPos != pos)
				{
					result.put(_orig.Substring(pos, openPos - pos));
					pos = openPos;
				}
				int closePos = cIndexOf(spCharE, pos + 1);
				if (closePos < 0)
				{
					int nextOpen = cIndexOf(spCharS, pos + 1);
					if (nextOpen < 0)
					{
						result.put(_orig.Substring(pos));
						break;
					}
					result.put(_orig.Substring(pos, nextOpen - pos));
					pos = nextOpen;
				}
				else
				{
					result.put(_orig.Substring(openPos, closePos - openPos + 1));
					pos = closePos + 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Without escapes this goes to the no-escape splitter; with them, to the escaping state
		/// machine. For empty text the two return an empty list and null respectively.
		/// </summary>
		public StringUtil splitBy_embracingChar(char spChar, bool bsEscYes)
		{
			if (!bsEscYes)
			{
				return splitBy_embracingChar_noEsc(spChar, spChar);
			}
			return splitBy_embracingChar(spChar, spChar, true);
		}

		/// <summary>
		/// Splits into plain pieces and spans, with no nesting. With bsEscYes, a backslash before
		/// spS or spE makes that char plain data, a backslash before any other char is kept with
		/// it, and a lone trailing backslash is dropped. Empty text gives null.
		/// </summary>
		public StringUtil splitBy_embracingChar(char spCharS, char spCharE, bool bsEscYes)
		{
			StringUtil result = new StringUtil(null, 0);
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			char[] chars = _orig.ToCharArray();
			StringBuilder sb = new StringBuilder(512);
			bool inside = false;
			string part;
			for (int i = 0; i < chars.Length; i++)
			{
				if (bsEscYes && chars[i] == '\\')
				{
					if (i + 1 < chars.Length)
					{
						i++;
						if (chars[i] == spCharS || chars[i] == spCharE)
						{
							sb.Append(chars[i]);
						}
						else
						{
							sb.Append('\\');
							sb.Append(chars[i]);
						}
					}
				}
				else if (chars[i] == spCharS && !inside)
				{
					part = sb.ToString();
					if (part.Length > 0)
					{
						result.put(part);
					}
					sb = new StringBuilder(512);
					sb.Append(chars[i]);
					inside = true;
				}
				else if (chars[i] == spCharE && inside)
				{
					sb.Append(chars[i]);
					result.put(sb.ToString());
					sb = new StringBuilder(512);
					inside = false;
				}
				else
				{
					sb.Append(chars[i]);
				}
			}
			part = sb.ToString();
			if (part.Length > 0)
			{
				result.put(part);
			}
			return result;
		}

		/// <summary>
		/// Like the splitter above, but depth-aware, so "a(b(c))d" gives "a", "(b(c))", "d". With
		/// bsEscYes every backslash is dropped and the next char kept.
		/// </summary>
		public StringUtil splitBy_embracingChar2(char spCharS, char spCharE, bool bsEscYes)
		{
			StringUtil result = new StringUtil(null, 0);
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			char[] chars = _orig.ToCharArray();
			StringBuilder sb = new StringBuilder(512);
			int depth = 0;
			string part;
			for (int i = 0; i < chars.Length; i++)
			{
				if (bsEscYes && chars[i] == '\\')
				{
					if (i + 1 < chars.Length)
					{
						i++;
						sb.Append(chars[i]);
					}
				}
				else if (chars[i] == spCharS)
				{
					depth++;
					if (depth == 1)
					{
						part = sb.ToString();
						if (!isNOZLS(part))
						{
							result.put(part);
						}
						sb = new StringBuilder(512);
					}
					sb.Append(chars[i]);
				}
				else if (chars[i] == spCharE)
				{
					depth--;
					sb.Append(chars[i]);
					if (depth == 0)
					{
						result.put(sb.ToString());
						sb = new StringBuilder(512);
					}
				}
				else
				{
					sb.Append(chars[i]);
				}
			}
			part = sb.ToString();
			if (!isNOZLS(part))
			{
				result.put(part);
			}
			return result;
		}

		/// <summary>
		/// Replaces each spS...spE span with "%%%" + keyID + "::" + n + "%%%" and records the
		/// original and the placeholder in keys, so embracingReplacer_reverse can restore them.
		/// keyID Q turns `x "a" y` into `x %%%Q::0%%% y`. Numbering starts at the current keys
		/// length, so repeated calls do not reuse numbers.
		/// </summary>
		public void embracingReplacer(char spCharS, char spCharE, bool bsEscYes, ref SSSutil keys, string keyID)
		{
			if (keys == null)
			{
				keys = new SSSutil();
			}
			StringUtil parts = splitBy_embracingChar(spCharS, spCharE, bsEscYes);
			if (parts == null)
			{
				return;
			}
			int count = parts.Length;
			for (int i = 0; i < count; i++)
			{
				if (parts.isStartsWith(i, spCharS) && parts.isEndsWith(i, spCharE))
				{
					// A negative length from keys is treated as 0.
					int keyNo = keys.Length;
					if (keyNo < 0)
					{
						keyNo = 0;
					}
					string original = parts.getString(i);
					string placeholder = "%%%" + keyID + "::" + keyNo.ToString() + "%%%";
					keys.putNS_nM(keyNo, original, placeholder, null);
					parts.replaceOne(i, placeholder);
				}
			}
			String = parts.get_connectedValue(null);
		}

		public void embracingReplacer_reverse(SSSutil keys)
		{
			embracingReplacer_reverse(keys, ReverseOption.None);
		}

		/// <summary>
		/// Repeats passes over all pairs until a pass replaces nothing, so placeholders found
		/// inside restored text are restored too. UnescapeCrLfHt turns \t, \r and \n in each
		/// original into control chars; EscapeDquot backslash-escapes quotes inside a quoted
		/// original.
		/// </summary>
		public void embracingReplacer_reverse(SSSutil keys, ReverseOption reEscaping)
		{
			try
			{
				int count = keys.Length;
				int replaced;
				do
				{
					replaced = 0;
					for (int i = 0; i < count; i++)
					{
						string[] pair = keys.get_nM(i);
						if (pair == null)
						{
							continue;
						}
						if ((reEscaping & ReverseOption.UnescapeCrLfHt) == ReverseOption.UnescapeCrLfHt)
						{
							// A doubled backslash is parked under a temporary marker, so "\\n" is
							// not read as a backslash followed by the "\n" escape.
							pair[0] = pair[0].Replace("\\\\", "[DBS:♉:DBS]");
							pair[0] = pair[0].Replace("\\t", "\t");
							pair[0] = pair[0].Replace("\\r", "\r");
							pair[0] = pair[0].Replace("\\n", "\n");
							pair[0] = pair[0].Replace("[DBS:♉:DBS]", "\\\\");
						}
						if ((reEscaping & ReverseOption.EscapeDquot) == ReverseOption.EscapeDquot && pair[0].Length > 2 && pair[0][0] == '"' && pair[0][pair[0].Length - 1] == '"')
						{
							string inner = pair[0].Substring(1, pair[0].Length - 2);
							inner = inner.Replace("\"", "\\\"");
							pair[0] = "\"" + inner + "\"";
						}
						if (Replace(pair[1], pair[0], true))
						{
							replaced++;
						}
					}
				}
				while (replaced != 0);
			}
			catch
			{
			}
		}

		/// <summary>
		/// For each stored original, strips an enclosing escS...escE pair, backslash-escapes any
		/// inner escS or escE and wraps it again: `"a"b"` becomes `"a\"b"`. Values with nothing
		/// inside to escape are left as they are.
		/// </summary>
		public static void embracingReplacer_reverseEscaping(ref SSSutil keys, char escS, char escE)
		{
			int count = keys.Length;
			for (int i = 0; i < count; i++)
			{
				string value = keys.Su0[i];
				if (value == null || value.Length < 2)
				{
					continue;
				}
				bool escaped = false;
				bool embraced = false;
				if (value[0] == escS && value[value.Length - 1] == escE)
				{
					value = value.Substring(1, value.Length - 2);
					if (value.Length < 1)
					{
						continue;
					}
					embraced = true;
				}
				if (value.IndexOf(escS) >= 0)
				{
					value = value.Replace(new string(escS, 1), "\\" + escS);
					escaped = true;
				}
				if (escS != escE && value.IndexOf(escE) >= 0)
				{
					value = value.Replace(new string(escE, 1), "\\" + escE);
					escaped = true;
				}
				if (escaped)
				{
					if (embraced)
					{
						value = escS + value + escE;
					}
					keys.Su0[i] = value;
				}
			}
		}

		/// <summary>
		/// Replaces the first keyS...keyE span at or after startIdx. With withKeys the markers stay
		/// and only the inner text is replaced; otherwise the whole span is. "a[b]c" with "X" gives
		/// "a[X]c" and returns "b", or "aXc" returning "[b]". It returns null when nothing is
		/// replaced.
		/// </summary>
		public string replace_between(string keyS, string keyE, string replaceStr, bool withKeys, int startIdx)
		{
			if (isNOZLS(_orig))
			{
				return null;
			}
			if (isNOZLS(keyS) || isNOZLS(keyE))
			{
				return null;
			}
			int startPos = indexOf(keyS, startIdx);
			if (startPos < 0)
			{
				return null;
			}
			startIdx = startPos + keyS.Length;
			// A keyS at the very end leaves no room for keyE, so nothing is replaced.
			if (startIdx >= _orig.Length)
			{
				return null;
			}
			int endPos = indexOf(keyE, startIdx);
			if (endPos < 0)
			{
				return null;
			}
			int tailPos = endPos + keyE.Length;
			if (tailPos >= _orig.Length)
			{
				tailPos = -1;
			}
			StringBuilder sb = new StringBuilder(256);
			if (startPos > 0)
			{
				sb.Append(_orig.Substring(0, startPos));
			}
			if (withKeys)
			{
				sb.Append(keyS);
				sb.Append(replaceStr);
				sb.Append(keyE);
			}
			else
			{
				sb.Append(replaceStr);
			}
			if (tailPos >= 0)
			{
				sb.Append(_orig.Substring(tailPos));
			}
			string replaced;
			int len;
			if (withKeys)
			{
				len = endPos - startPos - keyS.Length;
				replaced = len < 1 ? "" : _orig.Substring(startPos + keyS.Length, len);
			}
			else
			{
				len = endPos - startPos + keyE.Length;
				replaced = len < 1 ? "" : _orig.Substring(startPos, len);
			}
			String = sb.ToString();
			return replaced;
		}

		/// <summary>
		/// Replaces spans one at a time with replaceStr plus a counter, and records each
		/// placeholder with the text it took out. "[a][b]" with "#" gives "#0#1". It stops when no
		/// span is left or after 65535 rounds.
		/// </summary>
		public SSSutil replace_betweenALL(string keyS, string keyE, string replaceStr)
		{
			SSSutil result = new SSSutil();
			for (int i = 0; i < 65535; i++)
			{
				string placeholder = replaceStr + i.ToString();
				string replaced = replace_between(keyS, keyE, placeholder, false, 0);
				if (replaced == null)
				{
					break;
				}
				result.put_nM(placeholder, replaced, null);
			}
			return result;
		}

		/// <summary>
		/// Inserts ins_str after the first key char only.
		/// </summary>
		public void insStringOnce_after(char key, string ins_str)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return;
			}
			StringBuilder sb = new StringBuilder(512);
			bool inserted = false;
			for (int i = 0; i < _orig.Length; i++)
			{
				sb.Append(_orig[i]);
				if (_orig[i] == key && !inserted)
				{
					sb.Append(ins_str);
					inserted = true;
				}
			}
			String = sb.ToString();
		}

		/// <summary>
		/// Inserts after key, skipping chars inside excepS...excepE: "a,'b,c',d" with ',' and " "
		/// and '\'' for both gives "a, 'b,c', d". When the two markers are the same char, the first
		/// occurrence opens the exception and the next one closes it.
		/// </summary>
		public string insString_after(char key, string ins_str, bool repeatYes, bool replYes, char excepS, char excepE)
		{
			if (_orig == null)
			{
				return null;
			}
			if (_orig.Length < 1)
			{
				return _orig;
			}
			StringBuilder sb = new StringBuilder(512);
			bool inserted = false;
			bool excepted = false;
			for (int i = 0; i < _orig.Length; i++)
			{
				char ch = _orig[i];
				sb.Append(ch);
				if (!excepted && ch == excepS)
				{
					excepted = true;
				}
				else if (excepted && ch == excepE)
				{
					excepted = false;
				}
				if (ch == key && !excepted && (repeatYes || !inserted))
				{
					sb.Append(ins_str);
					inserted = true;
				}
			}
			string result = sb.ToString();
			if (replYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// Wraps every key char with ins_before and ins_after; a null side adds nothing.
		/// </summary>
		public void insString_both(char key, string ins_before, string ins_after)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return;
			}
			StringBuilder sb = new StringBuilder(512);
			for (int i = 0; i < _orig.Length; i++)
			{
				if (_orig[i] == key)
				{
					if (ins_before != null)
					{
						sb.Append(ins_before);
					}
					sb.Append(_orig[i]);
					if (ins_after != null)
					{
						sb.Append(ins_after);
					}
				}
				else
				{
					sb.Append(_orig[i]);
				}
			}
			String = sb.ToString();
		}

		/// <summary>
		/// Text from escS through escE is copied untouched; outside it, key is wrapped everywhere,
		/// or once per side when repeatYes is off.
		/// </summary>
		public string insString_both(char key, string ins_before, string ins_after, char escS, char escE, bool repeatYes, bool replYes)
		{
			if (_orig == null)
			{
				return null;
			}
			if (_orig.Length < 1)
			{
				return _orig;
			}
			StringBuilder sb = new StringBuilder(512);
			bool insertedBefore = false;
			bool insertedAfter = false;
			bool escaped = false;
			for (int i = 0; i < _orig.Length; i++)
			{
				char ch = _orig[i];
				if (escaped)
				{
					sb.Append(ch);
					if (ch == escE)
					{
						escaped = false;
					}
					continue;
				}
				if (ch == escS)
				{
					sb.Append(ch);
					escaped = true;
					continue;
				}
				if (ch == key && ins_before != null && (repeatYes || !insertedBefore))
				{
					sb.Append(ins_before);
					insertedBefore = true;
				}
				sb.Append(ch);
				if (ch == key && ins_after != null && (repeatYes || !insertedAfter))
				{
					sb.Append(ins_after);
					insertedAfter = true;
				}
			}
			string result = sb.ToString();
			if (replYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// Splits the text on blanks and looks for a token "name=value" whose name equals attr_name
		/// exactly. Since tokens are cut at every blank first, the value comes from its own token
		/// only. With replByRemains the text becomes all other non-empty tokens, each followed by a
		/// space: `a=1 b="x"` with "b" gives x and leaves "a=1 ".
		/// </summary>
		public string get_attributeValue(string attr_name, bool bsEscYes, bool replByRemains)
		{
			if (indexOf(attr_name) < 0)
			{
				return null;
			}
			string[] tokens = _orig.Split(' ', '\t');
			for (int i = 0; i < tokens.Length; i++)
			{
				if (tokens[i] == null)
				{
					continue;
				}
				KjString token = new KjString(tokens[i]);
				if (!token.Divide("=", null))
				{
					continue;
				}
				string valuePart = token.DivLatter;
				token.useFormer();
				token.Trim(null, ' ', '\t');
				if (!token.Equals(attr_name))
				{
					continue;
				}
				string value = new KjString(valuePart).skipGet_oneWord(" \t", bsEscYes, null);
				if (replByRemains)
				{
					StringBuilder sb = new StringBuilder(512);
					for (int k = 0; k < tokens.Length; k++)
					{
						if (k != i && tokens[k] != null && tokens[k].Length >= 1)
						{
							sb.Append(tokens[k]);
							sb.Append(' ');
						}
					}
					String = sb.ToString();
				}
				return value;
			}
			return null;
		}

		/// <summary>
		/// Parses `k=v k2 k3="a b"` into key and value pairs: with a value the first argument is 1,
		/// for a bare key it is 0. Quoted values may hold blanks and backslash escapes. withEmbCh
		/// keeps quotes and backslashes as written; otherwise \r and \n become control chars and
		/// other escapes lose their backslash.
		/// </summary>
		public TripleStr get_elementValue_bsEsc(bool withEmbCh = true)
		{
			if (isNOZLS(_orig))
			{
				return null;
			}
			bool inKey = true;
			bool inQuote = false;
			char quoteChar = '"';
			bool quoteInValue = false;
			bool escaped = false;
			bool flush = false;
			bool keyOnly = false;
			StringBuilder keyBuf = new StringBuilder(32);
			StringBuilder valueBuf = new StringBuilder(256);
			TripleStr result = new TripleStr(0);
			string key;
			for (int i = 0; i < _orig.Length; i++)
			{
				char ch = _orig[i];
				// In the key state '=' starts a value, while a blank ends a bare key and flushes
				// it.
				if (inKey)
				{
					if (ch == '=')
					{
						inKey = false;
						inQuote = false;
						escaped = false;
						flush = false;
						keyOnly = false;
					}
					else if (ch == ' ' || ch == '\t')
					{
						inKey = false;
						inQuote = false;
						escaped = false;
						flush = true;
						keyOnly = true;
					}
					else
					{
						keyBuf.Append(ch);
					}
				}
				else if (inQuote)
				{
					if (escaped)
					{
						escaped = false;
						if (withEmbCh)
						{
							valueBuf.Append('\\');
							valueBuf.Append(ch);
						}
						else if (ch == 'r')
						{
							valueBuf.Append('\r');
						}
						else if (ch == 'n')
						{
							valueBuf.Append('\n');
						}
						else
						{
							valueBuf.Append(ch);
						}
					}
					else if (ch == quoteChar)
					{
						inQuote = false;
						if (!quoteInValue)
						{
							flush = true;
						}
						else
						{
							quoteInValue = false;
						}
						if (withEmbCh)
						{
							valueBuf.Append(ch);
						}
					}
					else if (ch == '\\')
					{
						escaped = true;
					}
					else
					{
						valueBuf.Append(ch);
					}
				}
				else if (valueBuf.Length < 1)
				{
					if (ch == ' ' || ch == '\t')
					{
						flush = true;
					}
					else if (ch != '\r' && ch != '\n')
					{
						if (ch == '"' || ch == '\'')
						{
							quoteChar = ch;
							inQuote = true;
							quoteInValue = false;
							if (withEmbCh)
							{
								valueBuf.Append(ch);
							}
						}
						else
						{
							valueBuf.Append(ch);
						}
					}
				}
				else if (ch == '"' || ch == '\'')
				{
					quoteChar = ch;
					inQuote = true;
					quoteInValue = true;
					if (withEmbCh)
					{
						valueBuf.Append(ch);
					}
				}
				else if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n')
				{
					flush = true;
				}
				else
				{
					valueBuf.Append(ch);
				}
				// The key is trimmed of blanks, CR and LF; an empty key is dropped. The buffers
				// are then reset for the next pair.
				if (flush)
				{
					key = keyBuf.ToString().Trim(SpCrLfChars);
					if (key.Length > 0)
					{
						if (keyOnly)
						{
							result.addNS_nM(0, new string[] { key, "" });
						}
						else
						{
							result.addNS_nM(1, new string[] { key, valueBuf.ToString() });
						}
					}
					inKey = true;
					flush = false;
					keyOnly = false;
					keyBuf = new StringBuilder(32);
					valueBuf = new StringBuilder(256);
				}
			}
			// At the end of the text, a pending value or bare key is stored, trimmed only of
			// blanks.
			if (!inKey && valueBuf.Length > 0)
			{
				key = keyBuf.ToString().Trim(SpChars);
				result.addNS_nM(1, new string[] { key, valueBuf.ToString() });
			}
			else if (keyBuf.Length > 0)
			{
				key = keyBuf.ToString().Trim(SpChars);
				result.addNS_nM(0, new string[] { key, "" });
			}
			return result;
		}

		/// <summary>
		/// Cuts the text into pieces of len chars, with a shorter last piece: "abcde" with 2 gives
		/// "ab", "cd", "e".
		/// </summary>
		public StringUtil splitByLength(int len)
		{
			StringUtil result = new StringUtil(null, 0);
			if (NOZLS)
			{
				return result;
			}
			int pos = 0;
			int total = _orig.Length;
			while (pos < total)
			{
				int partLen = total < pos + len ? total - pos : len;
				result.add(_orig.Substring(pos, partLen));
				pos += partLen;
			}
			return result;
		}

		/// <summary>
		/// Splits on the separator chars. delNOZLSyes drops empty parts, and without creDummyYes an
		/// empty result becomes null.
		/// </summary>
		public StringUtil splitBy_chars(bool delNOZLSyes, bool creDummyYes, params char[] separator)
		{
			StringUtil result = new StringUtil(null, 0);
			if (isNOZLS(_orig))
			{
				if (!creDummyYes)
				{
					return null;
				}
				return result;
			}
			string[] parts = _orig.Split(separator);
			if (parts.Length == 0)
			{
				if (!creDummyYes)
				{
					return null;
				}
				return result;
			}
			for (int i = 0; i < parts.Length; i++)
			{
				if (!delNOZLSyes || (parts[i] != null && parts[i].Length >= 1))
				{
					result.add(parts[i]);
				}
			}
			if (!creDummyYes && result.Length < 1)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Splits on separator chars but keeps bracketed spans whole: "a(b,c),d" with ',' gives
		/// "a(b,c)" and "d". An empty pair "()" is kept as "()".
		/// </summary>
		public StringUtil splitBy_chars_forParenth(char pS, char pE, bool creDummyYes, string separators)
		{
			StringUtil result = new StringUtil(null, 0);
			if (isNOZLS(_orig))
			{
				if (!creDummyYes)
				{
					return null;
				}
				return result;
			}
			string emptyPair = toStr(pS, pE);
			StringBuilder sb = new StringBuilder(64);
			bool pending = false;
			int next;
			for (int pos = 0; pos < _orig.Length; pos = next + 1)
			{
				next = pos;
				if (InvariantCompare.IndexOf(separators, _orig[pos], CompareOptions.Ordinal) >= 0)
				{
					if (pending)
					{
						result.put(sb.ToString());
						sb = new StringBuilder(64);
						pending = false;
					}
				}
				else if (_orig[pos] == pS)
				{
					int nextPos;
					string part = get_nestedEmbracingString1st(pos, pS, pE, true, emptyPair, out nextPos);
					sb.Append(part);
					pending = true;
					if (nextPos < 0)
					{
						break;
					}
					// Jumps past the span; the loop's next + 1 lands on nextPos.
					next = nextPos - 1;
				}
				else
				{
					sb.Append(_orig[pos]);
					pending = true;
				}
			}
			if (pending)
			{
				result.put(sb.ToString());
			}
			if (!creDummyYes && result.Length < 1)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// For each '=', the key is read backward to the previous blank, ';', CR or LF, then
		/// reversed. The value runs forward to the next blank or ';' unless it is quoted. "a=1;
		/// b='x y'" gives a→1 and b→x y.
		/// </summary>
		/// <summary>
		/// Pairs split by pairSep, key and value joined by keySep; they are read as ';' and '='.
		/// </summary>
		public SSSutil get_elementValue(bool LkeyToLowerYes, bool RkeyToLowerYes, char pairSep, char keySep)
		{
			if (pairSep == ';' && keySep == '=')
			{
				return get_elementValue(LkeyToLowerYes, RkeyToLowerYes);
			}
			// Other separators are mapped onto ';' and '=' in a copy, so any ';' or '=' already in
			// the text acts as a separator too.
			return new KjString(_orig == null ? null : _orig.Replace(pairSep, ';').Replace(keySep, '=')).get_elementValue(LkeyToLowerYes, RkeyToLowerYes);
		}

		public SSSutil get_elementValue(bool LkeyToLowerYes = true, bool RkeyToLowerYes = false)
		{
			SSSutil result = new SSSutil();
			// Text with no '=' gives null rather than an empty set.
			if (cIndexOf('=') < 0)
			{
				return null;
			}
			int pos = 0;
			while (pos < _orig.Length)
			{
				int eqPos = cIndexOf('=', pos);
				if (eqPos < 0)
				{
					break;
				}
				// Blanks just before '=' are skipped, so "a = 1" gives the key "a".
				int i = eqPos - 1;
				for (; i >= 0; i--)
				{
					char ch = _orig[i];
					if (ch != ' ' && ch != '\t')
					{
						break;
					}
				}
				StringBuilder sb = new StringBuilder(128);
				for (; i >= 0; i--)
				{
					char ch = _orig[i];
					if (ch == ' ' || ch == '\t' || ch == ';' || ch == '\r' || ch == '\n')
					{
						break;
					}
					sb.Append(ch);
				}
				string leftKey = reverse(sb.ToString());
				int k = eqPos + 1;
				for (; k < _orig.Length; k++)
				{
					char ch = _orig[k];
					if (ch != ' ' && ch != '\t')
					{
						break;
					}
				}
				sb = new StringBuilder(128);
				bool inQuote = false;
				int quoteKind = 0;
				for (; k < _orig.Length; k++)
				{
					char ch = _orig[k];
					if (inQuote)
					{
						if ((ch == '"' && quoteKind == 1) || (ch == '\'' && quoteKind == 2))
						{
							// After a quoted value the search moves past the closing quote, so an
							// '=' inside quotes does not start a new pair.
							eqPos = k + 1;
							break;
						}
						sb.Append(ch);
					}
					else
					{
						// Outside quotes the value ends at a blank, CR, LF or ';'. The quote chars
						// themselves are not kept, so x"y z" gives xy z.
						if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == ';')
						{
							break;
						}
						if (ch == '"')
						{
							quoteKind = 1;
							inQuote = true;
						}
						else if (ch == '\'')
						{
							quoteKind = 2;
							inQuote = true;
						}
						else
						{
							sb.Append(ch);
						}
					}
				}
				string rightValue = sb.ToString();
				// Lowercasing here uses the current culture.
				if (LkeyToLowerYes)
				{
					leftKey = leftKey.ToLower();
				}
				if (RkeyToLowerYes)
				{
					rightValue = rightValue.ToLower();
				}
				result.put_nM(leftKey, rightValue, null);
				pos = eqPos + 1;
			}
			return result;
		}

		/// <summary>
		/// Like get_elementValue, but quote chars stay in the value. Bit flags, 1 for a double and
		/// 2 for a single quote, keep blanks and ';' inside quotes, and trimBlkt removes the
		/// enclosing quote pairs afterwards: `a="x y"; b=2` gives a→x y and b→2. Keys stop only at
		/// blank, tab or ';'.
		/// </summary>
		public SSSutil get_elementValue2(bool LkeyToLowerYes, bool RkeyToLowerYes, bool trimBlkt)
		{
			SSSutil result = new SSSutil();
			if (cIndexOf('=') < 0)
			{
				return null;
			}
			int pos = 0;
			while (true)
			{
				int eqPos = cIndexOf('=', pos);
				if (eqPos < 0)
				{
					break;
				}
				int i = eqPos - 1;
				for (; i >= 0; i--)
				{
					char ch = _orig[i];
					if (ch != ' ' && ch != '\t')
					{
						break;
					}
				}
				StringBuilder sb = new StringBuilder(128);
				for (; i >= 0; i--)
				{
					char ch = _orig[i];
					if (ch == ' ' || ch == '\t' || ch == ';')
					{
						break;
					}
					sb.Append(ch);
				}
				string leftKey = sb.ToString();
				wLog("[get_elementValue2] Lkey=\"" + leftKey + "\" ");
				leftKey = reverse(leftKey);
				int k = eqPos + 1;
				for (; k < _orig.Length; k++)
				{
					char ch = _orig[k];
					if (ch != ' ' && ch != '\t')
					{
						break;
					}
				}
				sb = new StringBuilder(128);
				int quoteFlags = 0;
				for (; k < _orig.Length; k++)
				{
					char ch = _orig[k];
					if (quoteFlags != 0)
					{
						sb.Append(ch);
						if (ch == '"')
						{
							quoteFlags &= ~1;
						}
						if (ch == '\'')
						{
							quoteFlags &= ~2;
						}
					}
					else
					{
						if (ch == ' ' || ch == '\t' || ch == ';')
						{
							break;
						}
						sb.Append(ch);
						if (ch == '"')
						{
							quoteFlags |= 1;
						}
						if (ch == '\'')
						{
							quoteFlags |= 2;
						}
					}
				}
				string rightValue = sb.ToString();
				if (trimBlkt && rightValue.Length > 1)
				{
					KjString value = new KjString(rightValue);
					value.Trim_byPairRep('"', '"', "");
					value.Trim_byPairRep('\'', '\'', "");
					rightValue = value.String;
				}
				if (LkeyToLowerYes)
				{
					leftKey = leftKey.ToLower();
				}
				if (RkeyToLowerYes)
				{
					rightValue = rightValue.ToLower();
				}
				result.put_nM(leftKey, rightValue, null);
				// The next search starts where this value ended, so an '=' inside a quoted value
				// is not read as a new pair.
				pos = k;
			}
			return result;
		}

		public static string reverse(string src)
		{
			if (src == null)
			{
				return null;
			}
			if (src.Length < 2)
			{
				return src;
			}
			char[] chars = src.ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}

		/// <summary>
		/// Reports the line ending at the first '\n' from index 1, or "\r" when only '\r' occurs,
		/// else def. A '\n' at index 0 is not checked, unlike in get_CRLFcode.
		/// </summary>
		public static string detectCRLFstring(string unicode_str, string def)
		{
			if (unicode_str == null || unicode_str.Length < 1)
			{
				return def;
			}
			for (int i = 1; i < unicode_str.Length; i++)
			{
				if (unicode_str[i] == '\n')
				{
					if (unicode_str[i - 1] == '\r')
					{
						return "\r\n";
					}
					return "\n";
				}
			}
			if (unicode_str.IndexOf('\r') >= 0)
			{
				return "\r";
			}
			return def;
		}

		/// <summary>
		/// Splits keys on separator and returns the key found earliest and the key found latest in
		/// the text: "x=1;y" with "y|=" and '|' gives ["=", "y"]. On a tie the key listed first is
		/// kept, and def fills any slot with no hit.
		/// </summary>
		public string[] get_1stLstDetect(string keys, char separator, string def)
		{
			string[] result = new string[] { def, def };
			if (NOZLS || isNOZLS(keys))
			{
				return result;
			}
			string[] keyList = keys.Split(separator);
			int firstIdx = -1;
			int firstPos = _orig.Length;
			int lastIdx = -1;
			int lastPos = -1;
			for (int i = 0; i < keyList.Length; i++)
			{
				int pos = indexOf(keyList[i]);
				if (pos >= 0)
				{
					if (firstPos > pos)
					{
						firstPos = pos;
						firstIdx = i;
					}
					if (lastPos < pos)
					{
						lastPos = pos;
						lastIdx = i;
					}
				}
			}
			if (firstIdx >= 0)
			{
				result[0] = keyList[firstIdx];
			}
			if (lastIdx >= 0)
			{
				result[1] = keyList[lastIdx];
			}
			return result;
		}

		/// <summary>
		/// Maps each char found in the first kana table to the char at the same index in the
		/// second. A char followed by U+FF9E or U+FF9F is first looked up in the voiced or
		/// semi-voiced pair tables and, when found, merged with that mark into one char. Null input
		/// is returned as is.
		/// </summary>
		public static string convHan2Zen(string src)
		{
			try
			{
				if (src.Length < 1)
				{
					return src;
				}
				StringBuilder sb = new StringBuilder(src.Length);
				bool skipNext = false;
				for (int i = 0; i < src.Length; i++)
				{
					if (skipNext)
					{
						skipNext = false;
						continue;
					}
					if (i + 1 < src.Length)
					{
						int idx = -1;
						if (src[i + 1] == '\uFF9E')
						{
							idx = dagOnHan.IndexOf(src[i]);
							if (idx >= 0)
							{
								sb.Append(dagOnZen[idx]);
								skipNext = true;
								continue;
							}
						}
						else if (src[i + 1] == '\uFF9F')
						{
							idx = pagOnHan.IndexOf(src[i]);
							if (idx >= 0)
							{
								sb.Append(pagOnZen[idx]);
								skipNext = true;
								continue;
							}
						}
					}
					int kanaIdx = aiueoHankaku.IndexOf(src[i]);
					if (kanaIdx >= 0)
					{
						sb.Append(aiueoZenkaku[kanaIdx]);
					}
					else
					{
						sb.Append(src[i]);
					}
				}
				return sb.ToString();
			}
			catch
			{
			}
			return src;
		}

		/// <summary>
		/// Replaces "[u:0xHEX]" and "[u:#DEC]" with the char of that code: "[u:0x41]" gives "A" and
		/// "[u:#66]" gives "B". A code out of char range gives '?'. When a name table is loaded,
		/// "[name]" is then replaced by its char, or by "{c(0xHHHH)/...}" when the name has several
		/// codes.
		/// </summary>
		public static string convUnicodeChar(string src)
		{
			KjString work = new KjString(src);
			while (work.Divide("[u:0x", null))
			{
				string head = work.DivFormer;
				KjString rest = new KjString(work.DivLatter);
				if (!rest.Divide("]", null))
				{
					break;
				}
				string codeStr = rest.DivFormer;
				rest.useLatter();
				long code = -1L;
				try
				{
					code = Convert.ToInt64(codeStr, 16);
				}
				catch
				{
				}
				// A malformed number ends that marker pass, and the remaining markers of that kind
				// stay as text.
				if (code < 0L)
				{
					break;
				}
				char ch = '?';
				try
				{
					ch = Convert.ToChar(code);
				}
				catch
				{
				}
				// The whole rebuilt text is divided again from the start, so each round handles
				// the first marker that is left.
				work.String = head + ch + rest.String;
			}
			while (work.Divide("[u:#", null))
			{
				string head = work.DivFormer;
				KjString rest = new KjString(work.DivLatter);
				if (!rest.Divide("]", null))
				{
					break;
				}
				string codeStr = rest.DivFormer;
				rest.useLatter();
				long code = -1L;
				try
				{
					code = Convert.ToInt64(codeStr, 10);
				}
				catch
				{
				}
				if (code < 0L)
				{
					break;
				}
				char ch = '?';
				try
				{
					ch = Convert.ToChar(code);
				}
				catch
				{
				}
				work.String = head + ch + rest.String;
			}
			if (_metaConv == null)
			{
				return work.String;
			}
			int searchPos = 0;
			int openPos;
			while ((openPos = work.indexOf("[", searchPos)) >= 0)
			{
				searchPos = openPos + 1;
				int closePos = work.indexOf("]", searchPos);
				if (closePos < 0)
				{
					break;
				}
				string keyword = work.substringUntil(searchPos, "]", null, false);
				// Empty brackets, and names with no codes, are passed over by moving the search
				// past their ']'.
				if (isNOZLS(keyword))
				{
					searchPos = closePos + 1;
					continue;
				}
				IntRosary codes = metaConv_getCodes(keyword);
				if (codes.Length < 1)
				{
					searchPos = closePos + 1;
					continue;
				}
				string tail = work.substring(closePos + 1);
				string head = work.substring(0, openPos);
				if (codes.Length == 1)
				{
					char ch = '?';
					try
					{
						ch = Convert.ToChar(codes[0]);
					}
					catch
					{
					}
					work.String = head + ch + tail;
				}
				else
				{
					string alternatives = "{";
					for (int i = 0; i < codes.Length; i++)
					{
						char ch = '?';
						try
						{
							ch = Convert.ToChar(codes[i]);
						}
						catch
						{
						}
						if (i != 0)
						{
							alternatives += "/";
						}
						alternatives += ch;
						alternatives = alternatives + "(0x" + codes[i].ToString("X4") + ")";
					}
					alternatives += "}";
					work.String = head + alternatives + tail;
					// After the alternatives are inserted the search resumes after them, so the
					// brackets inside are not read again.
					searchPos = openPos + alternatives.Length;
				}
			}
			return work.String;
		}

		/// <summary>
		/// The codes of one name are stored under name + "*", name + "**" and so on; this collects
		/// them in that order until a key is missing. Zero values are skipped.
		/// </summary>
		private static IntRosary metaConv_getCodes(string keyw)
		{
			IntRosary codes = new IntRosary(6, 0);
			try
			{
				while (true)
				{
					keyw += "*";
					if (!_metaConv.Contains(keyw))
					{
						return codes;
					}
					object entry = _metaConv[keyw];
					if (entry == null)
					{
						return codes;
					}
					int code = 0;
					try
					{
						code = (int)entry;
					}
					catch
					{
					}
					if (code != 0)
					{
						codes.append(code);
					}
				}
			}
			catch
			{
			}
			return codes;
		}

		/// <summary>
		/// Reads a count, then that many string and Int32 pairs, in the format metaConv_saveDump
		/// writes. The shared table is swapped in only after the whole file is read. It returns the
		/// entry count, -1 for a missing file or -3 for a read failure.
		/// </summary>
		public static int metaConv_loadDump(string fname)
		{
			try
			{
				if (!KjFile.Exists(fname, true))
				{
					return -1;
				}
				Hashtable table = new Hashtable();
				using (BinaryReader reader = new BinaryReader(new FileStream(fname, FileMode.Open, FileAccess.Read), Encoding.UTF8))
				{
					int count = reader.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						string key = reader.ReadString();
						int value = reader.ReadInt32();
						table[key] = value;
					}
				}
				_metaConv = table;
				return _metaConv.Count;
			}
			catch
			{
				return -3;
			}
		}

		/// <summary>
		/// Reads lines, cuts anything from " //" on, trims blanks and keys each line by its text
		/// plus as many '*' as needed to be unique. The first line for a word gets "word*" and the
		/// next "word**", the order metaConv_getCodes looks them up. The int that getTop returns
		/// with each line is stored as its code.
		/// </summary>
		public static int metaConv_loadSource(string fname)
		{
			try
			{
				// The shared table is replaced before reading, so a failed load leaves a partly
				// filled table.
				_metaConv = new Hashtable();
				KjLog reader = new KjLog(fname, false);
				StringUtil lines = reader.readFile_flags(KjLog.rMode.TrimSpaces | KjLog.rMode.SkipEmptyLines, 0);
				if (lines == null)
				{
					return -1;
				}
				while (true)
				{
					string line = null;
					int code = lines.getTop(ref line, true);
					if (line == null)
					{
						break;
					}
					KjString entry = new KjString(line);
					if (entry.Divide(" //", null))
					{
						entry.useFormer();
					}
					entry.Trim(null, ' ', '\t', '\u3000', '\u00A0');
					if (entry.Length > 0)
					{
						do
						{
							entry.append("*");
						}
						while (_metaConv.Contains(entry.String));
						try
						{
							_metaConv.Add(entry.String, code);
						}
						catch
						{
						}
					}
				}
				return _metaConv.Count;
			}
			catch
			{
				return -3;
			}
		}

		/// <summary>
		/// A null table is written as an empty dump with count 0.
		/// </summary>
		public static bool metaConv_saveDump(string fname)
		{
			try
			{
				Hashtable table = _metaConv ?? new Hashtable();
				using (BinaryWriter writer = new BinaryWriter(new FileStream(fname, FileMode.Create, FileAccess.Write), Encoding.UTF8))
				{
					writer.Write(table.Count);
					foreach (DictionaryEntry entry in table)
					{
						writer.Write((string)entry.Key);
						writer.Write((int)entry.Value);
					}
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Replaces the content between "&lt;eName&gt;" and the first "&lt;/eName&gt;", each
		/// searched from the start of the text. A closer before the opener gives false.
		/// </summary>
		public bool setXml(string eName, string str)
		{
			if (_orig == null)
			{
				return false;
			}
			string openTag = "<" + eName + ">";
			int openPos = indexOf(openTag);
			if (openPos < 0)
			{
				return false;
			}
			int closePos = indexOf("</" + eName + ">");
			if (closePos < openPos)
			{
				return false;
			}
			StringBuilder sb = new StringBuilder(1024);
			if (openPos > 0)
			{
				sb.Append(_orig.Substring(0, openPos));
			}
			sb.Append(openTag);
			sb.Append(str);
			sb.Append(_orig.Substring(closePos));
			String = sb.ToString();
			return true;
		}

		/// <summary>
		/// Returns the element from its opener through its closer. The length adds openTag.Length +
		/// 1 because the closer is one char longer: "&lt;a&gt;x&lt;/a&gt;" gives all 8 chars.
		/// </summary>
		public string getXmlOuter(string eName, string def)
		{
			if (_orig == null)
			{
				return def;
			}
			string openTag = "<" + eName + ">";
			int openPos = indexOf(openTag);
			if (openPos < 0)
			{
				return def;
			}
			int closePos = indexOf("</" + eName + ">", openPos);
			if (closePos < 1)
			{
				return def;
			}
			return _orig.Substring(openPos, closePos + openTag.Length + 1 - openPos);
		}

		public long Xml_getInt64(string eName, long def)
		{
			return Xml_getInt64(eName, 0, def);
		}

		/// <summary>
		/// The element content must be a plain decimal; anything else gives def.
		/// </summary>
		public long Xml_getInt64(string eName, int sPos, long def)
		{
			string element = Xml_getElement(eName, sPos, null);
			if (element == null)
			{
				return def;
			}
			try
			{
				return Convert.ToInt64(element, 10);
			}
			catch
			{
				return def;
			}
		}

		public int Xml_getInt32(string eName, int def)
		{
			return Xml_getInt32(eName, 0, def);
		}

		public int Xml_getInt32(string eName, int sPos, int def)
		{
			string element = Xml_getElement(eName, sPos, null);
			if (element == null)
			{
				return def;
			}
			try
			{
				return Convert.ToInt32(element, 10);
			}
			catch
			{
				return def;
			}
		}

		/// <summary>
		/// Finds "&lt;eName" followed by '&gt;', blank, tab, CR or LF, so "&lt;ab" does not match
		/// "a", taking the earliest of these. It returns the start tag through its '&gt;' and moves
		/// sPos to the tag.
		/// </summary>
		public string Xml_getTag(string eName, ref int sPos, string def)
		{
			try
			{
				if (_orig == null)
				{
					return def;
				}
				int tagPos = -1;
				for (int i = 0; i < XmlSeparators.Length; i++)
				{
					int pos = indexOf("<" + eName + XmlSeparators[i], sPos);
					if (pos >= 0 && (tagPos < 0 || pos < tagPos))
					{
						tagPos = pos;
					}
				}
				if (tagPos < 0)
				{
					return def;
				}
				int tagEnd = cIndexOf('>', tagPos);
				if (tagEnd < 0)
				{
					return def;
				}
				sPos = tagPos;
				return _orig.Substring(tagPos, tagEnd - tagPos + 1);
			}
			catch
			{
				return def;
			}
		}

		/// <summary>
		/// Walks through successive eName tags, up to 4096 of them, looking for attrName= after a
		/// blank. A null attrValue matches any value. startWith matches a prefix, with or without
		/// an opening '"'. The exact mode accepts a double-quoted value or an unquoted one ended by
		/// a blank, '/' or '&gt;'.
		/// </summary>
		public string Xml_getTag_byAttr(string eName, int sPos, string attrName, string attrValue, bool startWith, string def = null)
		{
			try
			{
				for (int tries = 0; tries < 4096; tries++)
				{
					string tag = Xml_getTag(eName, ref sPos, null);
					if (tag == null)
					{
						return def;
					}
					for (int i = 0; i < XmlAttrSeparators.Length; i++)
					{
						string attrHead = XmlAttrSeparators[i] + attrName + "=";
						int attrPos = tag.IndexOf(attrHead, 0, StringComparison.OrdinalIgnoreCase);
						if (attrPos < 0)
						{
							continue;
						}
						string attrPart = tag.Substring(attrPos);
						if (attrValue == null)
						{
							return tag;
						}
						if (startWith)
						{
							if (attrPart.StartsWith(attrHead + attrValue, StringComparison.OrdinalIgnoreCase))
							{
								return tag;
							}
							if (attrPart.StartsWith(attrHead + "\"" + attrValue, StringComparison.OrdinalIgnoreCase))
							{
								return tag;
							}
							continue;
						}
						if (attrPart.StartsWith(attrHead + "\"" + attrValue + "\"", StringComparison.OrdinalIgnoreCase))
						{
							return tag;
						}
						for (int k = 0; k < XmlAttrEndSeparators.Length; k++)
						{
							string full = attrHead + attrValue + XmlAttrEndSeparators[k];
							if (attrPart.StartsWith(full, StringComparison.OrdinalIgnoreCase))
							{
								return tag;
							}
						}
					}
					// Moves one char past the current tag's start, so the next lookup finds the
					// following tag.
					sPos++;
				}
				return def;
			}
			catch
			{
				return def;
			}
		}

		/// <summary>
		/// Returns the value of attrName in the first eName tag that has it. A '"' or '\'' value
		/// runs to its closing quote, and an unquoted one to a blank, CR, LF, '&lt;' or '&gt;'. CR
		/// and LF are trimmed first.
		/// </summary>
		public string Xml_getAttrValue(string eName, string attrName, int sPos)
		{
			try
			{
				for (int tries = 0; tries < 4096; tries++)
				{
					string tag = Xml_getTag(eName, ref sPos, null);
					if (tag == null)
					{
						return null;
					}
					for (int i = 0; i < XmlAttrSeparators.Length; i++)
					{
						string attrHead = XmlAttrSeparators[i] + attrName + "=";
						int attrPos = tag.IndexOf(attrHead, 0, StringComparison.OrdinalIgnoreCase);
						if (attrPos < 0)
						{
							continue;
						}
						int valuePos = attrPos + attrHead.Length;
						if (valuePos >= tag.Length)
						{
							return null;
						}
						KjString value = new KjString(tag.Substring(valuePos));
						value.Trim(string.Empty, CrLfChars);
						if (value[0] == '"')
						{
							return value.substringUntil(1, "\"", string.Empty, true);
						}
						if (value[0] == '\'')
						{
							return value.substringUntil(1, "'", string.Empty, true);
						}
						return value.substringUntil(0, "\t \r\n<>", string.Empty, true);
					}
					sPos++;
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

		public string Xml_getElement(string eName, string def = null)
		{
			return Xml_getElement(eName, 0, def);
		}

		/// <summary>
		/// Returns the content between the end of the start tag and the next "&lt;/eName&gt;":
		/// "&lt;a id=1&gt;x&lt;/a&gt;" gives "x", and an empty element gives "". A nested element
		/// of the same name ends at the first closer.
		/// </summary>
		public string Xml_getElement(string eName, int sPos, string def)
		{
			try
			{
				if (_orig == null)
				{
					return def;
				}
				int tagPos = -1;
				for (int i = 0; i < XmlSeparators.Length; i++)
				{
					int pos = indexOf("<" + eName + XmlSeparators[i], sPos);
					if (pos >= 0 && (tagPos < 0 || pos < tagPos))
					{
						tagPos = pos;
					}
				}
				if (tagPos < 0)
				{
					return def;
				}
				int contentPos = cIndexOf('>', tagPos);
				if (contentPos < 0)
				{
					return def;
				}
				contentPos++;
				int closePos = indexOf("</" + eName + ">", contentPos);
				if (contentPos == closePos)
				{
					return "";
				}
				if (closePos < contentPos)
				{
					return def;
				}
				return _orig.Substring(contentPos, closePos - contentPos);
			}
			catch
			{
				return def;
			}
		}

		/// <summary>
		/// Removes the whole element, from its start tag through its closer, writing the text
		/// directly; it gives false when either end is missing.
		/// </summary>
		public bool Xml_delElement(string eName, int sPos)
		{
			try
			{
				if (string.IsNullOrEmpty(_orig))
				{
					return false;
				}
				int tagPos = -1;
				for (int i = 0; i < XmlSeparators.Length; i++)
				{
					int pos = indexOf("<" + eName + XmlSeparators[i], sPos);
					if (pos >= 0 && (tagPos < 0 || pos < tagPos))
					{
						tagPos = pos;
					}
				}
				if (tagPos < 0)
				{
					return false;
				}
				int contentPos = cIndexOf('>', tagPos);
				if (contentPos < 0)
				{
					return false;
				}
				contentPos++;
				string closeTag = "</" + eName + ">";
				int closePos = indexOf(closeTag, contentPos);
				if (closePos < contentPos)
				{
					return false;
				}
				int tailPos = closePos + closeTag.Length;
				string head = string.Empty;
				if (tagPos > 0)
				{
					head = _orig.Substring(0, tagPos);
				}
				string tail = string.Empty;
				if (tailPos < _orig.Length)
				{
					tail = _orig.Substring(tailPos);
				}
				_orig = head + tail;
				return true;
			}
			catch
			{
				return false;
			}
		}

		public string Xml_getElement_wConv(string eName, string def = null)
		{
			return Xml_getElement_wConv(eName, 0, def);
		}

		public string Xml_getElement_wConv(string eName, int sPos, string def)
		{
			string element = Xml_getElement(eName, sPos, null);
			if (element == null)
			{
				return def;
			}
			KjString work = new KjString(element);
			if (work.cIndexOf('&') >= 0)
			{
				// "&amp;" is decoded last and each search goes on after the char just put in, so
				// "&amp;lt;" becomes the text "&lt;" and is not decoded twice.
				string[] entities = new string[] { "&gt;", "&lt;", "&quot;", "&apos;", "&amp;" };
				char[] replacements = new char[] { '>', '<', '"', '\'', '&' };
				for (int k = 0; k < entities.Length; k++)
				{
					int pos = -1;
					while ((pos = work.indexOf(entities[k], pos + 1)) >= 0)
					{
						StringBuilder sb = new StringBuilder(512);
						if (pos > 0)
						{
							sb.Append(work.substring(0, pos));
						}
						sb.Append(replacements[k]);
						sb.Append(work.substring(pos + entities[k].Length));
						work.String = sb.ToString();
					}
				}
			}
			return work.String;
		}

		/// <summary>
		/// Turns '&lt;' and '&gt;' in the name into "_lt_" and "_gt_", and escapes the content with
		/// '&amp;' first so the entities it adds are not escaped again. "a" with "x&lt;y" gives
		/// "&lt;a&gt;x&amp;lt;y&lt;/a&gt;".
		/// </summary>
		public static string Xml_createString(string elem_str, string conte_str)
		{
			if (elem_str == null)
			{
				return null;
			}
			if (conte_str == null)
			{
				conte_str = "";
			}
			elem_str = elem_str.Replace(">", "_gt_");
			elem_str = elem_str.Replace("<", "_lt_");
			KjString content = new KjString(conte_str);
			content.swap_str('&', "&amp;", true);
			content.swap_str('<', "&lt;", true);
			content.swap_str('>', "&gt;", true);
			content.swap_str('\'', "&apos;", true);
			content.swap_str('"', "&quot;", true);
			conte_str = content.ToString();
			StringBuilder sb = new StringBuilder(256);
			sb.Append('<');
			sb.Append(elem_str);
			sb.Append('>');
			sb.Append(conte_str);
			sb.Append("</");
			sb.Append(elem_str);
			sb.Append('>');
			return sb.ToString();
		}

		/// <summary>
		/// TextEnc resolves the encoding name. With encodeUnrsvChars the unreserved marks -_.!~*'()
		/// are percent-encoded too; without it they are kept.
		/// </summary>
		public string UrlEncodeX(string encType, bool encodeRsvStxCls, string doNotEncode = null, bool encodeUnrsvChars = true, string sp_replace = "%20")
		{
			Encoding enc = TextEnc.getEncoding(encType);
			if (encodeUnrsvChars)
			{
				return UrlEncodeXX(enc, encodeRsvStxCls, doNotEncode, null, sp_replace);
			}
			return UrlEncodeXX(enc, encodeRsvStxCls, doNotEncode, Rfc2396UnreservedCharacters, sp_replace);
		}

		/// <summary>
		/// ASCII letters and digits are kept as they are. Unless encodeRsvStxCls is set, the RFC
		/// 2396 reserved set ;/?:@&amp;=+$, is kept too, and doNotEncode adds more chars to keep.
		/// Space becomes sp_replace; any other char becomes its bytes in enc as %HH. "a b/é" in
		/// UTF-8 gives "a%20b/%C3%A9".
		/// </summary>
		public string UrlEncodeXX(Encoding enc, bool encodeRsvStxCls, string doNotEncode, string notEncodeUnrsvChars, string sp_replace)
		{
			string result = null;
			if (sp_replace == null)
			{
				// A null space form becomes "+" when reserved chars are encoded, else "%20".
				sp_replace = encodeRsvStxCls ? "+" : "%20";
			}
			KjString keepChars = encodeRsvStxCls ? new KjString("") : new KjString(";/?:@&=+$,");
			if (doNotEncode != null)
			{
				keepChars.append(doNotEncode);
			}
			KjString unreserved = new KjString("");
			if (!string.IsNullOrEmpty(notEncodeUnrsvChars))
			{
				unreserved.String = notEncodeUnrsvChars;
			}
			try
			{
				// Null text returns "" without storing anything; otherwise the result replaces the
				// text.
				if (_orig == null)
				{
					return "";
				}
				StringBuilder sb = new StringBuilder(512);
				char[] chars = _orig.ToCharArray();
				for (int i = 0; i < chars.Length; i++)
				{
					if (EncDec.isAZaz09ASCIIcode(chars[i]))
					{
						sb.Append(chars[i]);
					}
					else if (keepChars.cIndexOf(chars[i]) >= 0)
					{
						sb.Append(chars[i]);
					}
					else if (unreserved.cIndexOf(chars[i]) >= 0)
					{
						sb.Append(chars[i]);
					}
					else if (chars[i] == ' ')
					{
						sb.Append(sp_replace);
					}
					else
					{
						try
						{
							foreach (byte b in enc.GetBytes(chars, i, 1))
							{
								sb.Append("%");
								sb.Append(b.ToString("X2"));
							}
						}
						catch
						{
						}
					}
				}
				result = sb.ToString();
				String = result;
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Chars up to 255 become %HH of the char code, and higher chars become %uHHHH: "é" gives
		/// "%E9" and "€" gives "%u20AC". Space becomes '+' only when encodeRsvStxCls is set, else
		/// "%20".
		/// </summary>
		public string UrlEncode(bool encodeRsvStxCls, string escThis)
		{
			string result = null;
			KjString keepChars = encodeRsvStxCls ? new KjString("") : new KjString(";/?:@&=+$,");
			KjString unreserved = new KjString("-_.!~*'()");
			if (escThis != null)
			{
				keepChars.append(escThis);
			}
			try
			{
				if (_orig == null)
				{
					return "";
				}
				StringBuilder sb = new StringBuilder(512);
				char[] chars = _orig.ToCharArray();
				for (int i = 0; i < chars.Length; i++)
				{
					if (EncDec.isAZaz09ASCIIcode(chars[i]))
					{
						sb.Append(chars[i]);
					}
					else if (keepChars.cIndexOf(chars[i]) >= 0)
					{
						sb.Append(chars[i]);
					}
					else if (unreserved.cIndexOf(chars[i]) >= 0)
					{
						sb.Append(chars[i]);
					}
					else if (chars[i] == ' ' && encodeRsvStxCls)
					{
						sb.Append('+');
					}
					else
					{
						int code = chars[i];
						if (code <= 255)
						{
							sb.Append("%");
							sb.Append(code.ToString("X2"));
						}
						else
						{
							sb.Append("%u");
							sb.Append(code.ToString("X4"));
						}
					}
				}
				result = sb.ToString();
				String = result;
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// escChar followed by two digits in fromBase gives one byte; a negative fromBase means
		/// base 10, or base 16 after "\x". Consecutive bytes are gathered and converted through
		/// cType in one go, so multibyte sequences decode: "a%C3%A9b" with "UTF-8", '%' and 16
		/// gives "aéb". escChar followed by 'u' and four hex digits gives a UTF-16 char.
		/// </summary>
		public string UrlDecode(string cType, char escChar, int fromBase, bool replaceYes)
		{
			if (isNOZLS(_orig))
			{
				return null;
			}
			// The buffer allows four bytes per input char, since every char appends at most two
			// bytes to it.
			byte[] buf = new byte[_orig.Length << 2];
			int bufLen = 0;
			int codePage;
			TextEnc.getEncodeInt(ref cType, out codePage, false);
			if (codePage < 0)
			{
				// An unknown charset name falls back to "UTF-8".
				cType = "UTF-8";
			}
			StringBuilder sb = new StringBuilder(1024);
			char state = '*';
			int pendStart = -1;
			int pendCount = 0;
			string part;
			for (int i = 0; i < _orig.Length; i++)
			{
				if (state == escChar)
				{
					if (_orig[i] == 'u')
					{
						state = 'u';
					}
					else
					{
						try
						{
							int numBase;
							if (fromBase < 0)
							{
								numBase = 10;
								if (escChar == '\\' && _orig[i] == 'x')
								{
									numBase = 16;
									i++;
								}
							}
							else
							{
								numBase = fromBase;
								if (escChar == '\\' && _orig[i] == 'x')
								{
									i++;
								}
							}
							if (i + 2 > _orig.Length)
							{
								break;
							}
							part = _orig.Substring(i, 2);
							if (_log != null)
							{
								wLog(escChar + ": \"" + part + "\"");
							}
							// Masking keeps one byte, so a larger value wraps.
							int value = Convert.ToInt32(part, numBase) & 255;
							buf[bufLen] = (byte)value;
							if (pendStart < 0)
							{
								pendStart = bufLen;
							}
							bufLen++;
							pendCount++;
						}
						catch
						{
						}
						i++;
						state = '*';
					}
				}
				else if (state == 'u')
				{
					try
					{
						if (pendCount > 0)
						{
							part = ByteConv.other2Uni_byCount(cType, buf, pendStart, pendCount);
							sb.Append(part);
							wLog(escChar + "u発見、滞留吐き出し(滞留長=" + pendCount + ") \"" + part + "\"");
							pendStart = -1;
							pendCount = 0;
						}
						if (i + 4 > _orig.Length)
						{
							break;
						}
						part = _orig.Substring(i, 4);
						int code = Convert.ToInt32(part, 16);
						// The code unit is written little-endian so Encoding.Unicode reads it back
						// as one char.
						buf[bufLen + 1] = (byte)((code & 65280) >> 8);
						buf[bufLen] = (byte)(code & 255);
						string uniChar = Encoding.Unicode.GetString(buf, bufLen, 2);
						sb.Append(uniChar);
						wLog(escChar + "u: \"" + part + "\" " + code + ", 0x" + code.ToString("X") + " " + uniChar);
						bufLen += 2;
					}
					catch
					{
					}
					i += 3;
					state = '*';
				}
				else if (_orig[i] == escChar)
				{
					state = escChar;
				}
				else
				{
					try
					{
						// A plain char first flushes the pending bytes, then is copied as it is.
						if (pendCount > 0)
						{
							part = ByteConv.other2Uni_byCount(cType, buf, pendStart, pendCount);
							sb.Append(part);
							wLog("平文発見、滞留吐き出し(滞留長=" + pendCount + ") \"" + part + "\"");
							pendStart = -1;
							pendCount = 0;
						}
						wLog("Single: " + _orig[i]);
						buf[bufLen] = (byte)(_orig[i] & 255);
						sb.Append(_orig[i]);
						bufLen++;
					}
					catch
					{
					}
				}
			}
			// Bytes still pending at the end of the text are converted here.
			if (pendCount > 0)
			{
				sb.Append(ByteConv.other2Uni_byCount(cType, buf, pendStart, pendCount));
			}
			string result = sb.ToString();
			if (replaceYes)
			{
				String = result;
			}
			return result;
		}

		/// <summary>
		/// Uses a Unicode block pattern with '*', so empty text also matches.
		/// </summary>
		public bool isHiragana()
		{
			return Regex.IsMatch(_orig, "^\\p{IsHiragana}*$");
		}

		public bool isKatakana()
		{
			return Regex.IsMatch(_orig, "^\\p{IsKatakana}*$");
		}

		public bool isKanji()
		{
			return Regex.IsMatch(_orig, "^\\p{IsCJKUnifiedIdeographs}*$");
		}

		/// <summary>
		/// Expects the text to be a single "key=value". The name is compared ignoring case after
		/// trimming blanks, the value is trimmed and one surrounding "" pair removed: ` Name = "x"
		/// ` with "name" gives x. '=' as the first or last char, or a value of just "", gives null.
		/// </summary>
		public KjString getKEVvalue_igC(string key)
		{
			if (_orig == null || _orig.Length < 1)
			{
				return null;
			}
			if (key == null || key.Length < 1)
			{
				return null;
			}
			key = key.ToLower();
			int eqPos = cIndexOf('=');
			if (eqPos < 1 || eqPos >= _orig.Length - 1)
			{
				return null;
			}
			string name = _orig.Substring(0, eqPos).Trim(' ', '\t', '\u3000').ToLower();
			if (!name.Equals(key))
			{
				return null;
			}
			string value = _orig.Substring(eqPos + 1).Trim(' ', '\t', '\u3000');
			KjString result = new KjString(value);
			result.Trim_byPairOnce('"', '"', null);
			if (result.isNull)
			{
				return null;
			}
			return result;
		}

		public bool regexIsMatch(string regex_str)
		{
			return regexIsMatch(_orig, regex_str);
		}

		/// <summary>
		/// An invalid pattern or a null input gives false.
		/// </summary>
		public static bool regexIsMatch(string src_str, string regex_str)
		{
			try
			{
				Regex regex = new Regex(regex_str);
				if (regex.Match(src_str).Success)
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// RegexUnmatch keeps the matching items and RegexMatch keeps the non-matching ones; any
		/// other mode keeps none. The result array has the input's length, with unused slots at the
		/// end left null.
		/// </summary>
		public static string[] applyRegex(string[] src_strs, string regex_str, StringUtil.RemoveMode rmv)
		{
			try
			{
				Regex regex = new Regex(regex_str);
				StringUtil kept = new StringUtil(null, 0);
				for (int i = 0; i < src_strs.Length; i++)
				{
					if (regex.Match(src_strs[i]).Success)
					{
						if (rmv == StringUtil.RemoveMode.RegexUnmatch)
						{
							kept.add(src_strs[i]);
						}
					}
					else if (rmv == StringUtil.RemoveMode.RegexMatch)
					{
						kept.add(src_strs[i]);
					}
				}
				string[] result = new string[src_strs.Length];
				int count = 0;
				string item;
				while ((item = kept.getTop(true)) != null)
				{
					result[count] = item;
					count++;
				}
				return result;
			}
			catch
			{
			}
			return null;
		}

		public static string toStr(params char[] chx)
		{
			StringBuilder sb = new StringBuilder(32);
			for (int i = 0; i < chx.Length; i++)
			{
				sb.Append(chx[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// NGEX_PREFIX starts with NG_PREFIX, so text with either prefix gives true.
		/// </summary>
		public static bool isNG_prefixed(string str)
		{
			try
			{
				if (str.StartsWith(NG_PREFIX, StringComparison.Ordinal))
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Replaces each char of FilenameCharsBad with the char at the same index of
		/// FilenameCharsJpn. clhConv 1 spells out CR, LF and tab as markers, 2 deletes them and any
		/// other value keeps them. Null src gives "".
		/// </summary>
		public static string FilenameCharsConvert(string src, int clhConv = 2)
		{
			try
			{
				for (int i = 0; i < FilenameCharsBad.Length; i++)
				{
					src = src.Replace(FilenameCharsBad[i], FilenameCharsJpn[i]);
				}
				if (clhConv == 1)
				{
					src = src.Replace("\r", "[CR]");
					src = src.Replace("\n", "[LF]");
					src = src.Replace("\t", "[HT]");
				}
				else if (clhConv == 2)
				{
					src = src.Replace("\r", "");
					src = src.Replace("\n", "");
					src = src.Replace("\t", "");
				}
				return src;
			}
			catch
			{
			}
			return "";
		}

		/// <summary>
		/// Finds the first case-insensitive key from sPos whose char before, if any, is in
		/// prevChars and whose char after, if any, is in afterChars; a null set skips its check.
		/// "xab ab." with "ab", " " and "." gives 4. A failure gives -2.
		/// </summary>
		public static int indexOf_igC(string src, int sPos, string prevChars, string key, string afterChars)
		{
			try
			{
				if (key.Length < 1)
				{
					return -1;
				}
				while (src != null)
				{
					int found = src.IndexOf(key, sPos, StringComparison.OrdinalIgnoreCase);
					if (found < 0)
					{
						return -1;
					}
					bool accepted = true;
					if (prevChars != null && found > 0 && prevChars.IndexOf(src[found - 1]) < 0)
					{
						accepted = false;
					}
					if (accepted && afterChars != null)
					{
						int afterPos = found + key.Length;
						if (afterPos < src.Length && afterChars.IndexOf(src[afterPos]) < 0)
						{
							accepted = false;
						}
					}
					if (accepted)
					{
						return found;
					}
					sPos = found + key.Length;
				}
				return -1;
			}
			catch
			{
			}
			return -2;
		}

		public static string yinyangPack(StringUtil su)
		{
			return yinyangPack(su.asStringArray);
		}

		/// <summary>
		/// Escapes each item and joins them with '☯': "a" and "b" give "a☯b". A null item becomes
		/// empty, and a null array gives "".
		/// </summary>
		public static string yinyangPack(params string[] str)
		{
			try
			{
				StringBuilder sb = new StringBuilder(16);
				for (int i = 0; i < str.Length; i++)
				{
					if (i != 0)
					{
						sb.Append('☯');
					}
					sb.Append(yinyangConvert(str[i]));
				}
				return sb.ToString();
			}
			catch
			{
			}
			return "";
		}

		private static string yinyangConvert(string src)
		{
			try
			{
				// '&' is escaped first so it cannot be confused with the entities added next.
				// yinyangUnpack undoes these steps in reverse order, with "&amp;" last. "a☯b" as
				// one item packs to "a&#9775;b".
				src = src.Replace("&", "&amp;");
				src = src.Replace("☯", "&#9775;");
				src = src.Replace("\r", "&cr;");
				src = src.Replace("\n", "&lf;");
				return src;
			}
			catch
			{
			}
			return src;
		}

		/// <summary>
		/// Unpacks both lists; if either is empty, the other is returned as it stands. Without
		/// allowDup, each item is added through Contains_nM with Add_ifNotExists, first list first.
		/// On an exception the exception's text is returned.
		/// </summary>
		public static string yinyangPackMerge(string str1, string str2, bool allowDup)
		{
			try
			{
				string[] first = yinyangUnpack(str1);
				if (first == null || first.Length < 1)
				{
					return str2;
				}
				string[] second = yinyangUnpack(str2);
				if (second == null || second.Length < 1)
				{
					return str1;
				}
				StringUtil merged = new StringUtil(null, 0);
				if (allowDup)
				{
					for (int i = 0; i < first.Length; i++)
					{
						merged.add(first[i]);
					}
					for (int i = 0; i < second.Length; i++)
					{
						merged.add(second[i]);
					}
				}
				else
				{
					for (int i = 0; i < first.Length; i++)
					{
						merged.Contains_nM(first[i], StringUtil.opMode.Add_ifNotExists);
					}
					for (int i = 0; i < second.Length; i++)
					{
						merged.Contains_nM(second[i], StringUtil.opMode.Add_ifNotExists);
					}
				}
				return yinyangPack(merged);
			}
			catch (Exception ex)
			{
				return ex.ToString();
			}
		}

		public static string yinyangPackAppend(string src, string append, bool allowDup = false)
		{
			bool conflicted;
			return yinyangPackAppend(src, append, allowDup, out conflicted);
		}

		/// <summary>
		/// Escapes the new item and appends it. Without allowDup, an item equal to one already
		/// packed is refused and conflicted is set. The comparison uses the escaped form, so it can
		/// be made directly against the packed parts.
		/// </summary>
		public static string yinyangPackAppend(string src, string append, bool allowDup, out bool conflicted)
		{
			conflicted = false;
			try
			{
				append = yinyangConvert(append);
				if (src == null)
				{
					return append;
				}
				if (allowDup)
				{
					return src + "☯" + append;
				}
				string[] parts = src.Split('☯');
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i] != null && parts[i].Equals(append, StringComparison.Ordinal))
					{
						conflicted = true;
						return src;
					}
				}
				return src + "☯" + append;
			}
			catch
			{
				return src;
			}
		}

		/// <summary>
		/// Drops every packed item equal to remove after escaping it; a null remove drops empty
		/// items. Null src throws inside and is returned as it is.
		/// </summary>
		public static string yinyangPackRemove(string src, string remove)
		{
			try
			{
				if (remove == null)
				{
					remove = "";
				}
				else
				{
					remove = yinyangConvert(remove);
				}
				string[] parts = src.Split('☯');
				StringBuilder sb = new StringBuilder(16);
				bool first = true;
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i] == null || !parts[i].Equals(remove, StringComparison.Ordinal))
					{
						if (!first)
						{
							sb.Append('☯');
						}
						first = false;
						sb.Append(parts[i]);
					}
				}
				return sb.ToString();
			}
			catch
			{
				return src;
			}
		}

		/// <summary>
		/// Splits on '☯' and undoes the escapes in reverse order, with "&amp;amp;" last, so
		/// "&amp;amp;lf;" becomes the text "&amp;lf;" rather than a line feed. Null input gives
		/// null.
		/// </summary>
		public static string[] yinyangUnpack(string str)
		{
			try
			{
				string[] parts = str.Split('☯');
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i] == null)
					{
						parts[i] = "";
					}
					else
					{
						parts[i] = parts[i].Replace("&lf;", "\n");
						parts[i] = parts[i].Replace("&cr;", "\r");
						parts[i] = parts[i].Replace("&#9775;", "☯");
						parts[i] = parts[i].Replace("&amp;", "&");
					}
				}
				return parts;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Escapes '&amp;' first, then '&lt;', '&gt;', CR and LF, and wraps the result in the tag:
		/// "a&lt;b" with "t" gives "&lt;t&gt;a&amp;lt;b&lt;/t&gt;".
		/// </summary>
		public static string tagPack(string src, string tagName)
		{
			try
			{
				src = src.Replace("&", "&amp;");
				src = src.Replace("<", "&lt;");
				src = src.Replace(">", "&gt;");
				src = src.Replace("\r", "&cr;");
				src = src.Replace("\n", "&lf;");
				return "<" + tagName + ">" + src + "</" + tagName + ">";
			}
			catch
			{
				return "<" + tagName + "></" + tagName + ">";
			}
		}

		public static string tagUnpack(string src, string tagName)
		{
			try
			{
				// The cut assumes src is exactly "<tag>...</tag>": it drops name + 2 chars in
				// front and name + 3 at the end without checking the tag text. A src too short
				// gives "".
				int headLen = tagName.Length + 2;
				int tailLen = headLen + 1;
				string content = src.Substring(headLen, src.Length - (headLen + tailLen));
				content = content.Replace("&lf;", "\n");
				content = content.Replace("&cr;", "\r");
				content = content.Replace("&gt;", ">");
				content = content.Replace("&lt;", "<");
				content = content.Replace("&amp;", "&");
				return content;
			}
			catch
			{
			}
			return "";
		}

		/// <summary>
		/// Shared by the ordinal searches above so they do not depend on the current culture.
		/// </summary>
		private static CompareInfo InvariantCompare = CultureInfo.InvariantCulture.CompareInfo;
		/// <summary>
		/// '-' is in the decimal set, so a minus anywhere in the run is taken, and Convert decides
		/// whether the run is valid.
		/// </summary>
		private static char[] _numsDec = new char[] { '-', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
		private static char[] _numsHex = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f', 'A', 'B', 'C', 'D', 'E', 'F' };
		/// <summary>
		/// Paired by index with the table below for convHan2Zen; the two must stay the same length
		/// and in the same order.
		/// </summary>
		private static readonly string aiueoHankaku = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜｦﾝﾞﾟｰｧｨｩｪｫｬｭｮｯ";
		private static readonly string aiueoZenkaku = "アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヲン゛゜ーァィゥェォャュョッ";
		/// <summary>
		/// The voiced and semi-voiced pair tables, also paired by index, are used only when the
		/// next char is the matching mark.
		/// </summary>
		private static readonly string dagOnHan = "ｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾊﾋﾌﾍﾎ";
		private static readonly string dagOnZen = "ガギグゲゴザジズゼゾダヂヅデドバビブベボ";
		private static readonly string pagOnHan = "ﾊﾋﾌﾍﾎ";
		private static readonly string pagOnZen = "パピプペポ";
		/// <summary>
		/// One table shared by all instances; it is null until a load method fills it, and
		/// convUnicodeChar skips name lookups while it is null.
		/// </summary>
		private static Hashtable _metaConv = null;
		/// <summary>
		/// The chars that may follow an element name in a start tag, so one name does not match a
		/// longer one.
		/// </summary>
		private static readonly string XmlSeparators = "> \t\r\n";
		private static readonly string XmlAttrSeparators = " \t\r\n";
		/// <summary>
		/// The chars that may end an unquoted attribute value in the exact match of
		/// Xml_getTag_byAttr.
		/// </summary>
		private static readonly string XmlAttrEndSeparators = " \t\r\n/>";
		public static readonly string Rfc2396UnreservedCharacters = "-_.!~*'()";
		/// <summary>
		/// Trim sets shared with other code: blanks only, then with CR and LF, then also with
		/// U+200E.
		/// </summary>
		public static char[] SpChars = new char[] { ' ', '\t', '\u3000', '\u00A0' };
		public static char[] SpCrLfChars = new char[] { ' ', '\t', '\u3000', '\u00A0', '\r', '\n' };
		public static char[] SpCrLfLrmChars = new char[] { ' ', '\t', '\u3000', '\u00A0', '\r', '\n', '\u200E' };
		public static char[] CrLfChars = new char[] { '\r', '\n' };
		/// <summary>
		/// The default prefix set for DivideKey_igC(key): blanks, CR and LF.
		/// </summary>
		public static readonly string SpCrLfString = " \t\u3000\u00A0\r\n";
		public static readonly string OK_PREFIX = "OK:";
		public static readonly string NG_PREFIX = "NG:";
		public static readonly string NGEX_PREFIX = "NG:EX:";
		public static readonly string CrLf = "\r\n";
		public static readonly string CRLF = CrLf;
		public static readonly string EmptyStr = "";
		public static readonly string JapaneseSpaceString = "\u3000";
		/// <summary>
		/// The separator of yinyangPack.
		/// </summary>
		public static readonly string str_encStr_yin = "☯";
		/// <summary>
		/// FilenameCharsConvert's treatment of CR, LF and tab: kept (All_asIs, Default), spelled out
		/// as markers, or deleted (ERROR: they cannot stand in a file name).
		/// </summary>
		public static class ccMode
		{
			public const int AsIs = 0;
			public const int Marker = 1;
			public const int ERROR = 2;
		}
		public static class filenameCharsMode
		{
			public const int All_asIs = 0;
			public const int Default = 0;
		}
		/// <summary>
		/// FilenameCharsConvert pairs these two strings by index, so they must stay the same
		/// length.
		/// </summary>
		public static readonly string FilenameCharsBad = "\\/:*?\"<>|";
		public static readonly string FilenameCharsJpn = "￥／：＊？”＜＞｜";
		public static readonly string str_Enter = " Enter";
		public static readonly string str_End = " End";

		/// <summary>
		/// Flags for embracingReplacer_reverse that can be combined with '|'; normal and
		/// simpleEscape are aliases of the first two values.
		/// </summary>
		public enum ReverseOption : int
		{
			None = 0,
			UnescapeCrLfHt = 1,
			EscapeDquot = 2,
			/// <summary>
			/// Not read by embracingReplacer_reverse, which replaces case-sensitively.
			/// </summary>
			IgnoreCase = 4,
			normal = None,
			simpleEscape = UnescapeCrLfHt,
		}
	}
}
