/*
 * Builds a small XML fragment from name/value pairs, and offers static helpers that read, change,
 * sort and store child elements of XML trees and files. An instance collects pairs through
 * append_EC into two lists, _valsE for element names and _valsC for values, linked by the index
 * that _valsE.put returns. get_contents, get_Node and appendMyNodeInto each walk those lists and
 * wrap the pairs in the node name given to the constructor. String values are stored with &, < and
 * > escaped so the built text can be parsed back, and appendMyNodeInto decodes them before setting
 * InnerText. Many static readers look only at direct children and put exception text in
 * _error_static, read through errorMessage, instead of throwing.
 */
using System;
using System.Text;
using System.Xml;
using System.Data; //'XmlReadMode' を使用するのに必要

namespace TorveNix
{
	/// <summary>
	/// XmlNodeを生成するクラス.
	/// </summary>
	public class NodeCreator {
		/// <summary>
		/// Document reused by every get_Node call; each call reloads it from _doc_S, the pairs and
		/// _doc_E, so ToXmlString reflects the pairs as they are now.
		/// </summary>
		private System.Xml.XmlDocument _doc;
		/// <summary>
		/// _xe holds the wrapper root and _xNode its first child, the nodeName element, as set by
		/// get_Node; get_InnerString and get_OuterString read _xNode.
		/// </summary>
		private System.Xml.XmlElement _xe;
		private System.Xml.XmlNode _xNode;
		/// <summary>
		/// Text placed before and after the pairs when loading; with xml_name "list" and nodeName
		/// "item" they are the declaration plus "&lt;list&gt;&lt;item&gt;", and
		/// "&lt;/item&gt;&lt;/list&gt;".
		/// </summary>
		private string _doc_S, _doc_E;
		/// <summary>
		/// _valsE holds element names and _valsC their values; each value is stored at the index
		/// that put returned for its name, and the builders read the two lists in step.
		/// </summary>
		private StringUtil _valsE, _valsC;
		/// <summary>
		/// Exception text from a failed get_Node or appendMyNodeInto; a later success does not
		/// clear it.
		/// </summary>
		private string _error;
		private DbgLog _log;
		private string _node;
		/// <summary>
		/// コンストラクタ.
		/// </summary>
		public NodeCreator(	string	xml_name,
							string	nodeName) {
			// Both names go into the markup text as given, so an invalid name only shows up when
			// get_Node fails to load that text.
			_error= null;
			_log= null;
			_node= nodeName;
			_doc= new System.Xml.XmlDocument();
			_doc_S = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>";
			_doc_S += "<" + xml_name + ">"
							+ "<" + nodeName + ">";
			_doc_E = "</" + nodeName +">"
							+ "</" + xml_name + ">";
			_valsE= new StringUtil();
			_valsC= new StringUtil();
		}
		/// <summary>
		/// エラー内容を返す.
		/// </summary>
		public string get_error() { return _error; }
		/// <summary>
		/// Logging is off until a DbgLog is supplied; log and eLog return at once while _log is
		/// null.
		/// </summary>
		public void set_log(DbgLog s) { _log= s; log("[LOGGING START]"); }
		private void log( string str ) {
			if (_log == null) return;
			_log.wLog("[Ncre]" + str ); }
		private void eLog( string str, System.Exception ex ) {
			if (_log == null) return;
			_log.wLog("[!][Ncre]" + str );
			if (ex != null) {
				_log.wLog(" Exception Inf:"+ ex.ToString() ); }
		}
		/// <summary>
		/// アウタータグ直下のインナーテキストを返す(以下、取得XML文字列).
		/// omakeYes: trueを設定すると見栄えのいい文字列を返す.
		///           falseを設定すると, XMLとしてパース可能な文字列を返す.
		/// </summary>
		public string get_contents( bool omakeYes ) {
			// With omakeYes each pair is indented by two spaces and ends with CRLF, and CRLF also
			// follows both node tags; without it the pairs run together. Example: pair (name, a&b)
			// with nodeName item gives "<item><name>a&amp;b</name></item>" in compact form.
			string s, tmp;
			//--
			if (omakeYes) tmp= _concat("  ", "\r\n");
			else tmp= _concat(null, null);
			//--
			s = "<"+_node+">";
			if (omakeYes) s += "\r\n";
			s += tmp;
			s += "</"+_node+">";
			if (omakeYes) s += "\r\n";
			//--
			return s;
		} // get_contents
		/// <summary>
		/// Takes pairs from the duplicate() results of both lists rather than from the fields, one
		/// name and one value per step through getTop. apd_pre and apd_after, when not null, wrap
		/// each pair. The loop runs at most _valsE.Length times and stops early once either list
		/// yields null.
		/// </summary>
		private string _concat( string apd_pre, string apd_after ) {
			int i;
			StringUtil vE= _valsE.duplicate();
			StringUtil vC= _valsC.duplicate();
			//--
			int D = vE.Length;
			System.Text.StringBuilder s =
						new System.Text.StringBuilder(1024);
			string a, b;
			//-- ここから/
			for(i=0;i < D;i++) {
				a= vE.getTop(true);
				b= vC.getTop(true);
				if (a == null || b == null) break;
				if (apd_pre != null)
					s.Append(apd_pre);
				s.Append("<");
				s.Append(a);
				s.Append(">");
				s.Append(b);
				s.Append("</");
				s.Append(a);
				s.Append(">");
				if (apd_after != null)
					s.Append(apd_after);
			}
			//--
			return s.ToString(); // return value.
		} // _concat
		/// <summary>
		/// Nodeを得る.
		///   get_contents()のrecallableバージョンといった位置づけ.
		/// </summary>
		public System.Xml.XmlNode get_Node() {
			// Reloads _doc from scratch on every call, so the tree always matches the current
			// pairs; the CRLF after each pair only separates them in the text. On a parse error
			// the exception text goes to _error and null is returned, while _xNode keeps whatever
			// it held before.
			string tmp;
			_xe= null;
			//--
			try {
				tmp= _concat(null, "\r\n");
				_doc.LoadXml(_doc_S + tmp + _doc_E);
				_xe= _doc.DocumentElement;
			} catch (System.Exception ex) {
				_error= ex.ToString();
				return null;
			}
			if (_xe == null) return null;
			//--
			_xNode= _xe.FirstChild;
			return _xNode;
		} // get_Node
		/// <summary>
		/// 要素と内容ペアを1セット追記する.
		///   同名の要素を複数登録してもいいが,
		///   同じ入力名を扱えばよい.
		/// メモ:
		/// 空文字や, nullを判定して処理分けしたかったら,
		/// エラーとする文字列を渡すといいかもしれない.
		/// </summary>
		public int append_EC( string elem, string conte ) {
			// Returns the index under which the pair is stored; repeated element names are
			// accepted and kept as separate pairs. Null content becomes an empty string, and other
			// content has &, < and > escaped, so "a<b" is stored as "a&lt;b".
			int index;
			//--
			if (conte != null) {
				conte= encodeXmlEntity(conte);
				log("[append_EC]["+elem+"] Got TAG-converted string \""
								+ conte + "\" ");
			} else {
				conte= ""; // 修正: Nov 2 2011.
				log("[append_EC]["+elem+"] Param 'conte' is null. Set \"\" as default value.");
			}
			//--
			index= _valsE.put( elem );
			_valsC.putNS( index, conte );
			//--
			log("[append_EC]["+elem+"] Registed. index="+index );
			//--
			return index;
		}
		/// <summary>
		/// Numbers here, and bool values as True or False in the next overload, are stored through
		/// ToString without escaping because those texts contain none of the escaped characters;
		/// these overloads do not log.
		/// </summary>
		public int append_EC( string elem, long lv ) {
			int index;
			//--
			index= _valsE.put( elem );
			_valsC.putNS( index, lv.ToString() );
			//--
			return index;
		}
		public int append_EC( string elem, bool val ) {
			int i;
			//--
			i= _valsE.put( elem );
			_valsC.putNS( i, val.ToString() );
			//--
			return i;
		}
		/// <summary>
		/// 中身の文字列のみ返す.
		/// </summary>
		public string get_InnerString() {
			// Rebuilds the node first; InnerXml gives the pair elements without the nodeName tags,
			// while get_OuterString below keeps them.
			get_Node();
			if (_xNode == null) return null;
			//--
			return _xNode.InnerXml;
		} // get_InnerString
		/// <summary>
		/// outer込みの文字列.
		/// </summary>
		public string get_OuterString() {
			get_Node();
			if (_xNode == null) return null;
			//--
			return _xNode.OuterXml;
		} // get_OuterString
		/// <summary>
		/// XmlDocument 全体を xml 文字列に (to_Xml_String)
		/// </summary>
		public string ToXmlString() {
			// Rebuilds first, then returns the whole loaded document, which includes the XML
			// declaration and the xml_name wrapper.
			if (_doc == null) return null;
			//--
			get_Node();
			return _doc.OuterXml;
		} // ToXmlString
		/// <summary>
		/// このクラスのインスタンスを,
		/// ある既存のXMLに追記する.
		///   返す値: 0以上は追記した位置, -1/-2はエラー.
		/// </summary>
		public int appendMyNodeInto(	XmlDocument	xdoc,
										bool		appendTop		) {
			// Builds a new nodeName element inside xdoc with one child per stored pair, then
			// attaches it as the first or last child of xdoc's document element. Returns -2 when
			// reading the root or creating the element throws (a null xdoc, for example), and -1
			// when attaching fails (no document element, for example). Otherwise it returns the
			// new node's position: 0 when prepended, or the root's child count minus one when
			// appended, so a root that had 4 children yields 4.
			XmlElement topNode= null, x_e;
			//--
			try {//--
				topNode= xdoc.DocumentElement;
				//--
				x_e= xdoc.CreateElement( _node );
			} catch (System.Exception ex) {
				_error= ex.ToString();
				return -2;
			} // End of try/catch.
			//--
			StringUtil vE= _valsE.duplicate();
			StringUtil vC= _valsC.duplicate();
			string elemName;
			int index;
			string s;
			XmlElement wk;
			//-- ここから/
			while (true) {
				//--
				elemName= null;
				// getTop returns the index of the name it hands back, and the value is fetched by
				// that same index rather than taken in order.
				index= vE.getTop( ref elemName, true );
				s= vC.getString(index);
				if (elemName == null || s == null) break;
				//--
				wk= xdoc.CreateElement( elemName );
				// append_EC stored the value escaped; it is decoded here because InnerText escapes
				// it again when written.
				wk.InnerText= decodeXmlEntity(s);
				//--
				x_e.AppendChild(wk);
			} // while
			//--
			try {
				if(appendTop)
					topNode.PrependChild(x_e);
				else
					topNode.AppendChild(x_e);
			} catch (System.Exception ex) {
				_error= ex.ToString();
				eLog("[appendMyNodeInto] AppendChild() error. ", ex);
				return -1;
			} // End of try/catch
			//--
			int ret= -1;
			if (appendTop) ret= 0;
			else {
				ret= topNode.ChildNodes.Count;
				ret --;
			}
			return ret;
		} // appendMyNodeInto
		/// <summary>
		/// 静的メソッドで起きたエラー内容を得る.
		/// </summary>
		public static string errorMessage() { return _error_static.Value; }
		/// <summary>
		/// エラー内容.
		/// </summary>
		private static MonitoredString _error_static= new MonitoredString(null);
		/// <summary>
		/// XMLのノードから指定のタグの要素を取得する.
		/// １次タグのみ考慮, 
		/// elemName内で'<'で区切って複数の要素が再帰的に存在する場合,これは対応していません.
		/// 見つからなかったらnullを返す.
		/// </summary>
		public static string get_nodeValue( XmlNode	xe2,
											string	elemName ) {
			// Looks only at direct children and takes the first whose Name equals elemName exactly
			// (case-sensitive), returning the Value of that child's first node, which is the text
			// "x" for <a>x</a>. No match gives null. An empty element makes ChildNodes[0] null;
			// the resulting exception is recorded in _error_static and null is returned. A first
			// node that is itself an element gives a null Value.
			int i;
			XmlNode locNode= null;
			string res= null;
			//--
			if (xe2 == null) return null;
			//--
			int L2= xe2.ChildNodes.Count;
			for (i=0;i<L2;i++) {
				try {
					locNode= xe2.ChildNodes.Item(i);
					if (locNode.Name.Equals(elemName)) {
						res= locNode.ChildNodes[0].Value;
						break;
					}
				} catch (System.Exception ex) {
					_error_static.Value=
						"[get_nodeValue] " + ex.ToString();
					return null;
				} // try/catch
			} // for ブロックの終端
			//--
			return res;
		} // get_nodeValue
		/// <summary>
		/// indexを付加された要素Noを user['1'][key]
		/// ※要素Noを付加することで,まるで連想配列が2次元配列のように扱えた。
		/// </summary>
		public static SSSutil collect_nodeValue(
										XmlNode			ne,
										string			elemName,
										string[]		keys	) {
			int i, j;
			int I= 0;
			XmlNode locNode= null;
			SSSutil res= new SSSutil();
			//--
			if (ne == null || keys == null || elemName == null) return null;
			int L= ne.ChildNodes.Count;
			if (L < 1) return null;
			//--
			for (i=0;i<L;i++) {
				try {
					locNode= ne.ChildNodes.Item(i);
					//--
					if (locNode.Name.Equals(elemName)) {
						//--
						I ++;
						res.put_nM( I.ToString(), "*", i.ToString() );
						//--
						for (j=0;j<keys.Length;j++) {
							string val= get_nodeValue( locNode,keys[j] );
							res.put_nM( I.ToString(), keys[j], val );
						} // for j   ブロックの終端
						//--
					} // if
				} catch (System.Exception ex) {
					_error_static.Value=
						"[collect_nodeValue] " + ex.ToString();
					return null;
				} // try/catch
			} // for ブロックの終端
			//--
			if (I < 1) return null;
			else return res;
		} // collect_nodeValue
		/// <summary>
		/// XMLのノードから指定のタグの、指定のアトリビュートを取得する.
		/// １次タグのみ考慮。
		/// </summary>
		public static string get_nodeAttribValue( XmlNode	xe2,
												  string	elemName,
												  string	attrName ) {
			// Only the first direct child named elemName is examined. The string "default" is
			// returned when there is no such child, when it has no attributes, or when none is
			// named attrName. A null xe2 gives null, and an exception returns its own text, which
			// is also stored in _error_static.
			int i, j, J;
			XmlNode locNode= null;
			string res= "default";
			//--
			if (xe2 == null) return null;
			//--
			int L2= xe2.ChildNodes.Count;
			for (i=0;i<L2;i++) {
				try {
					locNode= xe2.ChildNodes.Item(i);
					if (locNode == null) continue;
					//--
					if (locNode.Name.Equals(elemName)) {
						XmlAttributeCollection locAttCols= locNode.Attributes;
						if (locAttCols == null || (J= locAttCols.Count)<1 ) break;
						//--
						for (j=0;j<J;j++) {
							if (locAttCols[j].Name.Equals(attrName)) {
								res= locAttCols[j].Value;
								return res;
							}
						}
						break;
					}
				} catch (System.Exception ex) {
					_error_static.Value=
						"[get_nodeAttribValue] " + ex.ToString();
					return ex.ToString();
				} // try/catch
			} // for
			return res;
		} // get_nodeAttribValue
		/// <summary>
		/// innerText取得.
		///   elementName が,一番最初のGetElementsByTagNameで取得出来ない場合,
		///   nullが返される。
		/// </summary>
		/// <param name="xe2">XMLの要素</param>
		/// <param name="elemName">タグの名前</param>
		/// <returns>取得した文字列</returns>
		public static string get_nodeInnerText( XmlElement	xe2,
												string		elemName ) {
			// GetElementsByTagName searches every descendant, not only direct children, and the
			// first match in document order is used. No match or a null xe2 raises an exception
			// that the empty catch turns into null.
			XmlNodeList xsn= null;
			try {
				xsn= xe2.GetElementsByTagName(elemName);
				return xsn[0].InnerText;
			} catch {
			} // End of try/catch
			return null;
		} // get_nodeInnerText
		/// <summary>
		/// ノードを同時に複数参照する。
		/// left-key：今回の名称
		/// middle-key：はじめは固定値'*'を設定する。結果XML反映後XMLのIndexNoが設定される。
		/// right-key -> val：要素名　要素値
		/// </summary>
		/// <param name="xe2">XML要素</param>
		/// <param name="eNames">要素名 例："search_rec<name<comment"</param>
		/// <returns>結果</returns>
		public static SSSutil get_nodeValueSSS( XmlNode xe2, string eNames ) {
			// eNames is split at '<', so "search_rec<name<comment" looks for three names among the
			// direct children. Each matching child's first-node value is stored with put_nM(name,
			// value, null). The scan stops once the number of matches reaches the number of names,
			// and a name repeated among the children counts each time it appears. On an exception
			// the entries gathered so far are returned.
			int i, j;
			int L, J;
			XmlNode locNode= null;
			string res= null;
			SSSutil ret= new SSSutil();
			//--
			if (xe2 == null) return ret;

			string[] eLists= eNames.Split('<');
			if (eLists == null || eLists.Length<1) return ret;

			J= 0;
			for (L=xe2.ChildNodes.Count,i=0;i < L;i++) {
				try {
					locNode= xe2.ChildNodes.Item(i);
					for (j=0;j<eLists.Length;j++) {
						if (locNode.Name.Equals(eLists[j])) {
							res= locNode.ChildNodes[0].Value;
							ret.put_nM(eLists[j],res,null);
							J++;
							if (J >= eLists.Length) return ret;
							break;
						}
					}
				} catch (System.Exception ex) {
					_error_static.Value=
						"[get_nodeValueSSS] " + ex.ToString();
					return ret;
				} // try/catch
			}
			return ret;
		} // get_nodeValueSSS
		/// <summary>
		/// ノードを同時に複数参照する。
		/// 検索するキー名をelementNameとし、該当するkey名のvalueを返す
		/// elemNames[0]が見つからなかったらnull
		/// </summary>
		/// <param name="xe2">XML要素</param>
		/// <param name="elemName">要素名</param>
		/// <returns>取得した文字列　失敗ならnull</returns>
		public static string[] get_nodeValues(	XmlNode xe2,
												string elemName ) {
			// Returns one slot per '<'-separated name, in the same order, and a name with no
			// matching child leaves null in its slot. Tag names are compared ignoring case, a
			// later matching child can overwrite an earlier result, and text values pass through
			// decodeXmlEntity.
			int i, j;
			int L;
			XmlNode locNode= null;
			//--
			if (xe2 == null) return null;
			if (KjString.isNOZLS(elemName)) return null;
			//--
			string[] eLists= elemName.Split('<');	// 要素名
            string[] elemVals= new string[ eLists.Length ];	// 結果
			//--
			L= 0;
			for (L=xe2.ChildNodes.Count,i=0;i < L;i++) {
				try {
					locNode= xe2.ChildNodes.Item(i);
                    string strLocName = locNode.Name;
					for (j=0;j<eLists.Length;j++) {
						// 検索するキー <key(id=remote)>99</key> など
						string  tmpKey    = null;
						string  tmpVal    = null;
						string  tmpAtVal  = null;
						string  key        = null;

						// <key id="remote" aa="bb">99</key>　を解析
						while(eLists[j].IndexOf('(') > 0) {
							KjString tmp= new KjString(eLists[j]);
							if (!tmp.Divide("(", null)) break;
							key= tmp.DivFormer;
							//--
							tmp.useLatter();
							if (!tmp.Divide("=", null)) break; // =の前
							tmpKey= tmp.DivFormer;
							//--
							tmp.useLatter();
							if (!tmp.Divide(")", null)) break; //) の前　）の後ろ
							tmpVal= tmp.DivFormer;
							tmpAtVal= tmp.DivLatter;
							break;
						}
						// Plain entries, and ones whose parse failed before the name was taken,
						// use the whole entry text as the element name.
						if (key == null) key= eLists[j];

						// IsXmlタグName を精査
						if (strLocName.Equals(key, StringComparison.OrdinalIgnoreCase)) {
							try {
								// The attribute form applies only to an element with no child
								// nodes; an element with text returns its first node's value and
								// ignores the parenthesised test.
								if (locNode.ChildNodes[0] == null) {
									//--
									if (tmpKey != null
									&&  tmpVal != null
									&&  tmpAtVal != null ) {
										// The attribute's name and value are compared ignoring
										// case, but Attributes[tmpAtVal] is looked up by exact
										// name; if that attribute is missing, the null access is
										// caught below and the exception text becomes the slot's
										// result.
										for (int k=0;k<locNode.Attributes.Count;k++) {
											if (locNode.Attributes[k].LocalName
													.Equals( tmpKey, StringComparison.OrdinalIgnoreCase)
											&&  locNode.Attributes[k].Value
													.Equals( tmpVal, StringComparison.OrdinalIgnoreCase)) {
												elemVals[j]= locNode.Attributes[tmpAtVal].Value;
												elemVals[j]= decodeXmlEntity(elemVals[j]);
												break;
											}
										} // for ブロックの終端
									} // if ブロックの終端
									// When no attribute passed the test, the slot receives a
									// diagnostic string starting with "NotFound in" instead of
									// staying null.
									if (elemVals[j] == null) {
										elemVals[j]=
											"NotFound in "
											+ strLocName
											+ " " + locNode.Attributes.Count
											+ " atttrs, key=" + tmpKey
											+ " val=" + tmpVal
											+ " get=" + tmpAtVal
											+ " elements["+j+"]=" + eLists[j];
									}
								} else {
									elemVals[j]= locNode.ChildNodes[0].Value;
									elemVals[j]= decodeXmlEntity(elemVals[j]);
								}
							} catch (System.Exception ex) {
								// An error for one element is kept as exception text in that slot
								// only, so the remaining names are still processed.
								elemVals[j]= ex.ToString();
							} // try xattr
						} // if
					} // XMLタグ search for
				} catch (System.Exception ex) {
					_error_static.Value=
						"[get_nodeValues] " + ex.ToString();
					return null;
				} // try/catch
			} // XMLノードリスト
			//--
			return elemVals;
		} // get_nodeValues
		/// <summary>
		/// 置き換えタグ.
		/// </summary>
		static string _entity_gt = "&gt;";
		static string _entity_lt = "&lt;";
		static string _entity_amp = "&amp;";
		/// <summary>
		/// src内の、&lt; &gt; &amp;　を、&amp;gt; などのエンティティに置換.
		/// </summary>
		private static string encodeXmlEntity( string src ) {
			//--
			KjString xa = new KjString(src);
			// The ampersand is replaced first; doing it after the brackets would turn the new &lt;
			// into &amp;lt;.
			xa.swap_str('&', _entity_amp, true);
			xa.swap_str('<', _entity_lt, true);
			xa.swap_str('>', _entity_gt, true);
			return xa.String;
		}
		/// <summary>
		/// str内の、&amp;gt; などのエンティティを, &lt; &gt; &amp; に置換.
		/// </summary>
		public static string decodeXmlEntity( string str ) {
			if (str == null) return str;
			// Null is returned as is, and text without '&' is returned unchanged without building
			// a KjString.
			if (str.IndexOf('&') < 0) return str;
			KjString xa = new KjString(str);
			// The ampersand is restored last, so "&amp;lt;" decodes to "&lt;", not to "<".
			xa.swap_str(_entity_lt, '<', true);
			xa.swap_str(_entity_gt, '>', true);
			xa.swap_str(_entity_amp, '&', true);
			return xa.String;
		}
		/// <summary>
		/// 指定した要素の値を数値として取得する.
		///   取得に失敗した場合def値を返す。
		/// </summary>
		/// <param name="xe2">対象XML要素</param>
		/// <param name="elemName">値を見たい要素名</param>
		/// <param name="def">失敗時に返す値</param>
		/// <returns>取得成功:要素の値, 失敗:def</returns>
		public static long get_nodeValue_asInt( XmlNode	xe2,
												string	elemName,
												long	def			) {
			// A missing element, an empty element or an exception in get_nodeValue all yield def
			// before any conversion; otherwise the text goes to KjString.convToLong with def as
			// its fallback.
			string str= get_nodeValue( xe2, elemName );
			if (str == null) return def;
			return KjString.convToLong( str, def );
		} // get_nodeValue_asInt
		/// <summary>
		/// 指定した要素の値を val に設定する.
		///   存在しない要素名を指定すればfalseが返る。
		/// </summary>
		/// <param name="xe2">対象XML要素</param>
		/// <param name="elemName">値をセットしたい要素名</param>
		/// <param name="val">セットしたい値</param>
		/// <returns>セット成功:true, 失敗:false</returns>
		public static bool set_nodeValue(	XmlNode		xe2,
											string		elemName,
											string		val			) {
			// Writes into the first node inside the first direct child named exactly elemName, so
			// <a>old</a> becomes <a>val</a>. An empty element throws inside the try, and false is
			// returned with the error stored.
			int j;
			int L;
			XmlNode locNode= null;
			bool res= false;
			//--
			if (xe2 == null) return false;
			//--
			L= 0;
			for (L=xe2.ChildNodes.Count,j=0;j < L;j++) {
				try {
					locNode= xe2.ChildNodes.Item(j);
					if (locNode.Name.Equals(elemName)) {
						locNode.ChildNodes[0].Value= val;
						res= true;
						break;
					}
				} catch (System.Exception ex) {
					_error_static.Value=
						"[set_nodeValue] " + ex.ToString();
					return res;
				} // try/catch
			} // for ブロックの終端
			//--
			return res;
		} // set_nodeValue
		/// <summary>
		/// 指定した node の値が, 指定値に等しい時のみ...
		///   elemCompare 要素名の値が elemCompareValue に一致したときのみ、...
		///   ... set_elemName 要素の値を set_elemValに設定.
		/// </summary>
		/// <param name="xe2">対象XML要素</param>
		/// <param name="elemCompare">比較対象の要素名</param>
		/// <param name="elemCompareValue">一致を調べる値</param>
		/// <param name="set_elemName">セットしたい要素名</param>
		/// <param name="set_elemVal">要素に設定する値</param>
		/// <returns>一致してセットできたらtrue</returns>
		public static bool setIfEquals_nodeValue(	XmlNode	xe2,
													string	elemCompare,
													string	elemCompareValue,
													string	set_elemName,
													string	set_elemVal			) {
			// Only the first child named elemCompare is compared, exactly and case-sensitively; a
			// mismatch ends the search even if a later child of that name would match.
			int j;
			int L;
			XmlNode locNode= null;
			bool res= false;
			//--
			if (xe2 == null) return false;
			//--
			L= xe2.ChildNodes.Count;
			//--
			for (j=0;j < L;j++) {
				try {
					locNode= xe2.ChildNodes.Item(j);
					//--
					if (locNode.Name.Equals(elemCompare)) {
						if (locNode.ChildNodes[0].Value
								.Equals(elemCompareValue) == true ) { res= true; break;
						} else {
							//--
							break;
						} // if .Vals
					} // if .Name
				} catch (System.Exception ex) {
					_error_static.Value=
						"[setIfEquals_nodeValue] " + ex.ToString();
					return res;
				} // try/catch
			} // for
			if (res == false) return false;
			//-- ※ここから/
			for (j=0;j < L;j++) {
				try {
					locNode= xe2.ChildNodes.Item(j);
					//--
					if (locNode.Name.Equals(set_elemName)) {
						locNode.ChildNodes[0].Value= set_elemVal;
						//--
						res= true;
						break;
					}
				} catch (System.Exception ex) {
					_error_static.Value=
						"[setIfEquals_nodeValue] " + ex.ToString();
					return res;
				} // try/catch
			} // for
			//--
			return res;
		} // setIfEquals_nodeValue
		/// <summary>
		/// 常にtrueを返す.
		/// </summary>
		public bool testStringValidity() {
			//--
			return true;
		} // testStringValidity
		/// <summary>
		/// keyElementをキーにしたソート.
		/// 子要素をソートし、
		/// 子要素がXMLの節の上から順番であるような、xdoc.OuterにマッチするようなXML節を返す.
		/// useHash= かならず数値トークン変換を行うならtrue.
		/// </summary>
		public bool sort_childs(	ref XmlDataDocument	xdoc,
									string				keyElement,
									bool				smallToBig,
									bool				useHash ) {
			//-- 取得
			if (xdoc == null) return false;
			//--
			XmlElement xe2= xdoc.DocumentElement;
			if (xe2 == null) return false;
			//--
			XmlElement cloned= (XmlElement)xe2.Clone();
			log("[sort_childs] System.Xml.XmlElementのCloneを生成.");
			//-- 実行
			bool chk= sort_childs(ref cloned, keyElement, smallToBig, useHash);
			//--
			if (chk) {
				xdoc.ReplaceChild( cloned, xe2 );
				log("[sort_childs] XmlDocument内のXmlElementを置換");
			}
			//--
			return chk;
		}
		/// <summary>
		/// keyElementをキーにしたソート.
		/// 子要素をソートし、
		/// 子要素がXMLの節の上から順番であるような、xe2にマッチするようなXML節を返す.
		/// useHash= かならず数値トークン変換を行うならtrue.
		/// </summary>
		public bool sort_childs(	ref XmlElement	xe2,
									string			keyElement,
									bool			smallToBig,
									bool			useHash ) {
			// Sorts the direct children of xe2 in place by one long key per child. With useHash
			// the key comes from sort_chiles_xx on the text of keyElement; otherwise it is the
			// element's numeric value, with -999999 for a missing value. Fewer than two children
			// need no work and count as success.
			int i;
			//-- 取得
			if (xe2 == null) return false;
			//--
			int D= xe2.ChildNodes.Count;
			if (D < 2) return true;
			//-- 準備
			log("[sort_childs]  Collecting values...  cds="+D );
			// nS holds the keys, seq the original child positions that move alongside them, and
			// nClone a copy of every child taken before any node is replaced.
			long[] nS= new long[D];
			string tmp;
			XmlNode[]	nClone= new XmlNode[D];
			int[] seq= new int[D];
			for (i=0;i<D;i++) {
				//--
				if (useHash) {
					tmp= get_nodeValue( xe2.ChildNodes[i], keyElement );
					nS[i]= sort_chiles_xx(tmp);
				} else {
					nS[i]= get_nodeValue_asInt( xe2.ChildNodes[i],
												keyElement,
												-999999 );
				}
				nClone[i]= xe2.ChildNodes[i].Clone();
				seq[i]= i;
			} // for
			//-- ソート loop
			log("[sort_childs]  SortLoop enter...  cds="+D );
			// Bubble sort that swaps only on strict inequality, so children with equal keys keep
			// their order; smallToBig false sorts largest first. Example: keys 5, 2, 9 in
			// ascending order end as 2, 5, 9 with seq 1, 0, 2.
			bool didSwap= true;
			while(didSwap) {
				didSwap= false;
				for (i=0;i < D-1;i++) {
					long a= nS[i];
					long b= nS[i+1];
					if (smallToBig) {
						if (a > b) {
							long tmpL= nS[i];
							nS[i]= nS[i+1];
							nS[i+1]= tmpL;
							//--
							int tmpI= seq[i];
							seq[i]= seq[i+1];
							seq[i+1]= tmpI;
							//--
							didSwap= true;
						}
					} else {
						if (a < b) {
							long tmpL= nS[i];
							nS[i]= nS[i+1];
							nS[i+1]= tmpL;
							//--
							int tmpI= seq[i];
							seq[i]= seq[i+1];
							seq[i+1]= tmpI;
							//--
							didSwap= true;
						}
					}
				} // inner for.
				if (didSwap == false) break;
			}
			log("[sort_childs]  SortLoop Exited.");
			//-- ノードを移動する
			XmlNode c;
			XmlNode d;
			// Position i receives the clone of original child seq[i]. Clones are used because this
			// loop replaces the live children, and reading originals by index after a replacement
			// would give the wrong node.
			for (i=0;i<D;i++) {
				//--
				int j= seq[i];
				c= nClone[j];
				d= xe2.ChildNodes[i];
				//--
				xe2.ReplaceChild(c,d);
			}
			//--
			log("[sort_childs] Replaced.");
			return true;
		} // sort_childs
		/// <summary>
		/// Turns a subject-like string into a key that orders by its first eight UTF-8 bytes. It
		/// first removes leading spaces, tabs and any run of Re:, Fwd: or Fw: prefixes, ignoring
		/// case. Null or empty text gives 0.
		/// </summary>
		private long sort_chiles_xx( string str ) {
			if (KjString.isNOZLS(str)) return 0L;
			int i;
			string tmpS;
			KjString parsed= new KjString(str);
			do {
				if (parsed.TrimStart(' ','\t') == false) parsed.String= "";
				//--
				tmpS= parsed.StartsWith_m( "Re:,Fwd:,Fw:",
										StringComparison.OrdinalIgnoreCase,
										',' );
				if (tmpS == null) break;
				parsed.substring(tmpS.Length, true);
				if (parsed.TrimStart(' ','\t') == false) parsed.String= "";
			} while (parsed.NOZLS == false);
			//--
			tmpS= "UTF-8";
			Encoding enc= TextEnc.getEncoding(ref tmpS);
			byte[] rawB= enc.GetBytes( parsed.ToString() );
			// Text shorter than eight bytes is padded with zero bytes, so a shorter string sorts
			// before a longer one with the same start.
			byte[] strB= new byte[8];
			//--
			for( i=0; i<8; i++ ) {
				if (rawB.Length <= i)
					strB[i]= 0;
				else
					strB[i]= rawB[i];
			}
			//--
			long[] tmpL= new long[8];
			tmpL[0]= (long)strB[0];
			tmpL[1]= (long)strB[1];
			tmpL[2]= (long)strB[2];
			tmpL[3]= (long)strB[3];
			tmpL[4]= (long)strB[4];
			tmpL[5]= (long)strB[5];
			tmpL[6]= (long)strB[6];
			tmpL[7]= (long)strB[7];
			long res;
			// Bytes are packed big-endian, first byte highest. Example: "Re: abc" becomes "abc",
			// bytes 61 62 63 hex and then zeros, giving 0x6162630000000000. A first byte of 0x80
			// or more sets the sign bit, so those keys sort below keys that start with an ASCII
			// byte.
			res=
					( tmpL[0] << 56 )
					| ( tmpL[1] << 48 & 0x00ff000000000000 )
					| ( tmpL[2] << 40 & 0x0000ff0000000000 )
					| ( tmpL[3] << 32 & 0x000000ff00000000 )
					| ( tmpL[4] << 24 & 0x00000000ff000000 )
					| ( tmpL[5] << 16 & 0x0000000000ff0000 )
					| ( tmpL[6] <<  8 & 0x000000000000ff00 )
					| ( tmpL[7]       & 0x00000000000000ff );
			return res;
		} // sort_chiles_xx
		/// <summary>
		/// 子要素を逆順に並べた文字列リストを作る（外側のタグで囲む）.
		/// </summary>
		private static StringUtil reverse_childs_inside( ref XmlElement xe2 ) {
			//--
			XmlNode wkNode;
			// Produces the element as text lines: an opening tag with only xe2's local name, which
			// drops its attributes and prefix, then each child's OuterXml from last to first, then
			// the closing tag. A null xe2 gives an empty list.
			int i;
			//--
			StringUtil xSu= new StringUtil( );
			if (xe2 == null) return xSu;
			//--
			xSu.put("<"+ xe2.LocalName + ">");
			//--
			if( xe2 != null ) {
				int L= xe2.ChildNodes.Count;
				for( i=L-1; i>=0; i-- ) {
					wkNode= xe2.ChildNodes[i];
					if (wkNode != null) {
						xSu.put(wkNode.OuterXml);
					}
				} // for
			}
			xSu.put("</"+ xe2.LocalName + ">");
			return xSu;
		} // reverse_childs_inside
		/// <summary>
		/// 子要素を逆順に並べ替えたXMLをファイルに書く.
		/// </summary>
		public static bool reverse_childs( ref XmlDataDocument xdoc, string fname ) {
			//--
			XmlElement xe2 = xdoc.DocumentElement;
			//--
			StringUtil xstr= NodeCreator.reverse_childs_inside( ref xe2 );
			//-- ファイルに書く
			KjLog w= new KjLog(fname, false);
			// The file is written with an XML header and then the lines joined with CRLF; true is
			// returned whenever this finishes without throwing.
			w.writeText_open("utf-8", true, "\r\n", false);
			w.writeText_XmlHeader();
			w.writeText_one( xstr.get_connectedValue("\r\n") );
			w.Close();
			//--
			return true;
		} // reverse_childs
		/// <summary>
		/// XMLファイルの読み込み.
		///   ファイルが無い場合はfalseを返す.
		///   XmlDataDocument の新規作成とともに,データの読み込みを行う方法を取っている.
		/// </summary>
		/// <param name="xml_fname">ファイル名</param>
		public static bool readXmlFile(	string					xml_fname,
										out XmlDataDocument		xdoc,
										out string				encType,
										out string				errorCause ) {
			// Returns true with xdoc filled, or false with xdoc null and errorCause holding the
			// exception text when opening or parsing fails.
			System.IO.StreamReader fi= null;
			bool ret= false;
			//--
			xdoc= null;
			errorCause= null;
			//--
			encType= KjLog.get_encTypeGuess_F( xml_fname, "UTF-8" );
			Encoding enc= TextEnc.getEncoding( ref encType );
			//--
			xml_fname= KjLog.convert_Keywords(xml_fname);
			//--
			try {
				fi= new System.IO.StreamReader( xml_fname, enc );
			} catch (System.Exception ex) {
				xdoc= null;
				errorCause= ex.ToString();
				return false;
			}
			//--
			try {
				xdoc= new XmlDataDocument();
				XmlReaderSettings xs= new XmlReaderSettings();
				// DTDs are skipped and no resolver is set, so no DTD or external entity is fetched
				// while reading.
				xs.DtdProcessing= DtdProcessing.Ignore;
				xs.XmlResolver= null;
				using (XmlReader xr= XmlReader.Create( fi, xs )) {
					xdoc.DataSet.ReadXml( xr, XmlReadMode.InferSchema );
				}
				ret= true;
			} catch(System.Exception ex) {
				xdoc= null;
				errorCause= ex.ToString();
				ret= false;
			}
			// By default XmlReader.Create does not close a TextReader it was given, so the
			// StreamReader is closed here after both success and failure.
			if (fi != null) {
				try{ fi.Close(); }catch{ }
				fi= null;
			}
			//--
			return ret;
		} // readXmlFile
		/// <summary>
		/// XML中, ますターの要素の数を返す.
		/// </summary>
		/// <param name="xe">ますターが入っているので戻り値の変数で上書きする.</param>
		/// <returns>0以上は, 子要素の数. -1はxdocがnull. -2は, 何らかのエラー</returns>
		public static int get_childCount( XmlDataDocument
											xdoc,
											ref XmlElement xe ) {
			// When xe is null the document element is used and written back through xe for later
			// calls. If that fails, for example with no document element, xe is reset to null and
			// -2 is returned.
			int ret= -1;
			//--
			if (xdoc == null) return -1;
			//--
			try {
				if (xe == null) xe= xdoc.DocumentElement;
				ret= xe.ChildNodes.Count;
			} catch {
				xe= null;
				return -2;
			}
			//--
			return ret;
		} // get_childCount
		public static XmlNode get_childNode( XmlNode ne0, string elemName) {
			// Returns the first direct child whose Name equals elemName exactly, or null for null
			// arguments, no children, no match or an exception.
			int i;
			XmlNode locNode= null;
			//--
			if (ne0 == null || elemName == null) return null;
			int L= ne0.ChildNodes.Count;
			if (L < 1) return null;
			//--
			for (i=0;i<L;i++) {
				try {
					locNode= ne0.ChildNodes.Item(i);
					if (locNode.Name.Equals(elemName)) {
						return locNode;
					}
				} catch (System.Exception ex) {
					_error_static.Value= "[get_childNode] " + ex.ToString();
					return null;
				} // try/catch
			} // for ブロックの終端
			return null;
		} // get_childNode
		/// <summary>
		/// コネクタ.
		/// ますターのidx番目の要素を返す.
		/// </summary>
		/// <param name="xe">ますターが入っているので戻り値の変数で上書きする.</param>
		/// <param name="idx">0以上はノードが0はじまりの要素数。範囲以外指定でnullが返る。</param>
		public static XmlNode get_childNode( XmlDataDocument
											xdoc,
											ref XmlElement xe,
											int idx ) {
			// idx counts all child nodes from 0, including text and comments; an idx at or past
			// the count gives null. A null xdoc with a null xe throws inside the try, which resets
			// xe and returns null.
			XmlNode ret= null;
			//--
			try {
				if (xe == null) xe= xdoc.DocumentElement;
				if (xe.ChildNodes.Count <= idx) return null;
				ret= xe.ChildNodes[idx];
			} catch {
				xe= null;
				return null;
			}
			//--
			return ret;
		} // get_childNode
		/// <param name="xe">ますターが入っているので戻り値の変数で上書きする.</param>
		/// <returns>一致を調べた結果、該当するノードのみ返す。
		/// 該当なしはnull。</returns>
		public static XmlNode get_childNode_ifMatch( XmlDataDocument xdoc,
													ref XmlElement xe,
													string elementStr,
													string valueStr ) {
			// Returns the first direct child whose own child elementStr has a value equal to
			// valueStr (ordinal, case-sensitive). Children without elementStr are skipped, and a
			// null valueStr never matches.
			int i;
			XmlNode ret= null;
			//--
			try {
				if (xe == null) xe= xdoc.DocumentElement;
				if (xe.ChildNodes.Count <1) return null;
				for( i=0; i<xe.ChildNodes.Count; i++ ) {
					ret= xe.ChildNodes[i];
					string cmpv= get_nodeValue( ret, elementStr );
					if (cmpv != null) {
						if (cmpv.Equals(valueStr))
							return ret;
					}
				}
			} catch {
				xe= null;
				return null;
			}
			//--
			return null;
		} // get_childNode_ifMatch
		/// <summary>
		/// Copies srcXe into xdoc as a new element with srcXe's local name and its InnerXml copied
		/// as text, so srcXe may belong to another document; srcXe's own attributes are not carried
		/// over. The result is a status string: "NG:" with the reason, or "OK:" with the new
		/// position, which is 0 when prepended or the last index when appended, so appending to a
		/// root with 2 children gives "OK:2".
		/// </summary>
		public static string appendElementAsChild(	XmlDataDocument	xdoc,
													XmlElement		rootXe,
													XmlNode			srcXe,
													bool			prepend		) {
			if (xdoc == null) return "NG: xdoc is null.";
			//--
			XmlElement newXe= null;
			try {
				newXe= xdoc.CreateElement( srcXe.LocalName );
				//-- 外側の節がなかった場合は『illusia』を生成する.
				if (rootXe == null) {
					rootXe= xdoc.DocumentElement;
					if (rootXe == null) {
						rootXe= xdoc.CreateElement( "illusia" );
						xdoc.AppendChild(rootXe);
					}
				}
			} catch(System.Exception ex) {
				return "NG:" + ex.ToString();
			}
			//--
			try {
				newXe.InnerXml= srcXe.InnerXml;
				//--
				if(prepend)
					rootXe.PrependChild(newXe);
				else
					rootXe.AppendChild(newXe);
				//--
			} catch(System.Exception ex) {
				return "NG:" + ex.ToString();
			} // End Of try/catch
			//--
			int ret= -1;
			if (prepend) ret= 0;
			else {
				ret= rootXe.ChildNodes.Count;
				ret --;
			}
			//--
			return "OK:" + ret;
		} // appendElementAsChild
		/// <summary>
		/// ※内部的にはテキストファイルとして扱いわれるので、
		///   バイナリデータ等、XMLのプロトコルから外れた文字列は書き込めないか、ファイルが壊れます。
		/// </summary>
		/// <returns>成功:true 失敗:false</returns>
		public static bool writeXmlFile(	string				fname,
											XmlDataDocument		xdoc,
											string				rootTagName,
											string				childTagName,
											string				encType			) {
			// The file's root is named rootTagName whatever xdoc's own root is called. The
			// document element's inner XML is split at every "</childTagName>" and passed to
			// writeStringUtil together with that closing tag. A null xdoc or a missing document
			// element produces just an empty root.
			string xstr;
			KjLog lo= null;
			string endStr= "</"+ childTagName +">";
			try {
				// encType is passed through getEncoding by ref before opening, so the writer
				// receives encType as getEncoding leaves it.
				TextEnc.getEncoding( ref encType );
				lo= new KjLog( fname, true );
				lo.writeText_open(encType, true, "\r\n", false);
				lo.writeText_XmlHeader();
				lo.writeXml_sTag(rootTagName, null);
				//--
				if (xdoc != null) {
					XmlElement rootX= xdoc.DocumentElement;
					if (rootX != null) {
						xstr= xdoc.DocumentElement.InnerXml;
						StringUtil sus= new StringUtil();
						sus.split_byString( xstr, endStr );
						lo.writeStringUtil( sus, endStr );
					}
				}
				//--
				lo.writeXml_eTag(rootTagName);
				lo.Close();
				//--
			} catch( System.Exception ex ) {
				//--
				if (lo != null) lo.Close();
				KjString s= new KjString(ex.ToString());
				StringUtil u= null;
				s.splitBy_CRLFcode( ref u );
				xstr= u.get_connectedValue( "\t" );
				//--
				TextEnc.getEncoding( ref encType );
				lo= new KjLog( fname, true );
				lo.writeText_open(encType, true, "\r\n", false);
				// On failure the file is rewritten as a valid but empty document with the
				// exception placed in a comment after the XML declaration, joined onto one line by tabs.
				lo.writeText_XmlHeader();
				lo.writeText_one( "<!-- XML writing exception: "+ xstr +" -->" );
				lo.writeXml_sTag(rootTagName, null);
				lo.writeXml_eTag(rootTagName);
				lo.Close();
				//--
				return false;
			} // End of try
			//--
			return true;
		} // writeXmlFile
		/// <summary>
		/// XドキュメントをXMLファイルにアペンド.
		/// </summary>
		public static bool appendNode_toFile(	string		listf,
												string		rootNode,
												XmlNode		node,
												bool		appendTop	) {
			// A null node is refused; otherwise the node is serialised with OuterXml and handed to
			// the string overload.
			if (node == null) return false;
			return appendNode_toFile( listf,
									  rootNode,
									  node.OuterXml,
									  appendTop );
		} // appendNode_toFile
		/// <summary>
		/// XドキュメントをXMLファイルにアペンド.
		/// </summary>
		public static bool appendNode_toFile(	string		listf,
												string		rootNode,
												string		outerXml,
												bool		appendTop	) {
			//-- 最初の行(プロトコル)
			System.Text.Encoding enc;
			// Inserts outerXml into an XML file as raw bytes, right after the opening root tag or
			// right before the closing root tag, without parsing the document. A null first line
			// from readTopLine is treated as no usable file, and a new UTF-8 file holding only
			// this node is written instead.
			string tmpS= KjLog.readTopLine( listf, true );
			if (tmpS == null) {
				//--
				KjLog lo= new KjLog( listf, true );
				lo.writeText_open("UTF-8", true, "\r\n", false);
				lo.writeText_XmlHeader();
				lo.writeXml_sTag(rootNode, null);
				lo.writeText_one(outerXml);
				lo.writeXml_eTag(rootNode);
				lo.Close();
				//--
				return true;
			}
			//-- 宣言タグから、エンコーディングを取得
			KjString s= new KjString( tmpS );
			// The encoding name is taken from the declaration after the word encoding, matched
			// ignoring case, with '>' and '?' trimmed. A declaration without it, or an empty
			// result, falls back to UTF-8.
			if (s.Divide_igC("encoding", null) == false) {
				tmpS= "UTF-8";
			} else {
				s.useLatter();
				s.skipGet_oneWord("= ", false, null, true );
				s.Trim( null, '>', '?' );
				if (s.NOZLS) {
					tmpS= "UTF-8";
				} else {
					tmpS= s.ToString();
				}
			}
			//--
			enc= TextEnc.getEncoding( ref tmpS );
			//-- 現在のバイナリをまるごと取る
			byte[] bin= null;
			int binSize;
			KjLog xLog= new KjLog(listf, false);
			// The whole file is read as bytes. A result starting with "NG:" rebuilds the file with
			// only this node and writes the message to a file named listf with "_errorMessage.txt"
			// appended.
			tmpS= xLog.readBinData( -1, ref bin, out binSize, 0 );
			if (tmpS.StartsWith("NG:") == true) {
				//-- 必要あればファイル新規作成
				//--
				KjLog lo2= new KjLog( listf, true );
				lo2.writeText_open("UTF-8", true, "\r\n", false);
				lo2.writeText_XmlHeader();
				lo2.writeXml_sTag(rootNode, null);
				lo2.writeText_one(outerXml);
				lo2.writeXml_eTag(rootNode);
				lo2.Close();
				//--
				KjLog lo3= new KjLog( listf+"_errorMessage.txt", true );
				lo3.writeText_openAfresh( "UTF-8", true );
				lo3.writeText_one( tmpS );
				lo3.Close();
				return true;
			}
			//--
			xLog.Close();
			//-- ルートノードの節にぶつかるASCIIコード文字列をセット
			string tags;
			// The text searched for is exactly "<rootNode>" or "</rootNode>", encoded in the
			// file's encoding, so an opening root tag carrying attributes or extra spacing does
			// not match it.
			if (appendTop) tags= "<" + rootNode + ">";
			else tags= "</" + rootNode + ">";
			byte[] tagsB= enc.GetBytes( tags );
			//-- ルートノードのタグの前後でバイナリを分離し,
			//   真中に付加する XDOC...\r\n を挟み込む.
			byte[] newE= null;
			byte[] tailE= null;
			// divideBy puts the bytes before the tag into newE and the bytes after it into tailE,
			// and the writes below put tagsB back between them. The new node is encoded with the
			// file's own encoding so it matches the surrounding bytes.
			KjByte.divideBy( bin, binSize, tagsB, ref newE, ref tailE );
			byte[] addE= enc.GetBytes(outerXml + "\r\n");
			//-- 書き換え
			if (appendTop) {
				//--
				KjLog lo= new KjLog( listf, true );
				//--
				lo.writeBin_open( true );
				//--
				lo.writeBin_one( newE );
				// Top insert order: the part before, CRLF, the opening tag, CRLF, the new node
				// with its CRLF, then the rest.
				lo.writeBin_asASCII("\r\n");
				//--
				lo.writeBin_one(tagsB);
				lo.writeBin_asASCII("\r\n");
				//--
				lo.writeBin_one(addE);
				lo.writeBin_one( tailE );
				//--
				lo.Close();
				//--
			} else {
				KjLog lo= new KjLog( listf, true );
				//--
				lo.writeBin_open( true );
				//--
				lo.writeBin_one( newE );
				// Bottom insert order: the part before, CRLF, the new node with its CRLF, the
				// closing tag, CRLF, then the rest.
				lo.writeBin_asASCII("\r\n");
				//--
				lo.writeBin_one(addE);
				//--
				lo.writeBin_one( tagsB );
				lo.writeBin_asASCII("\r\n");
				//--
				lo.writeBin_one( tailE );
				lo.Close();
				//--
			}
			return true;
		} // appendNode_toFile
	} // NodeCreator
} // Name space.
