/*
 * Flow control for the macro interpreter: jump, gosub and return, if, while, break and
 * closing-brace handling, plus condition evaluation and reads from the
 * str/strl/int/intl/bin/binl/input tables. Each command_* method returns the index of the next
 * line to run, or -1 to stop. Targets come from the nesting data in _nestName and _nestInfo and
 * from get_tailPos. A gosub pushes a frame on _gosub holding the return line and the current local
 * tables _strl, _longl and _binl, then installs fresh ones filled from the call's arguments; a
 * return hands its value to popLocalVars. evaluate and the get_*X readers resolve operand text
 * through command_set_var, which reports a STR, LONG or BIN kind.
 */
namespace PellaLin {

	public partial class KjMacro {

		// 1929: #Gosub関連のメンバを追加した。
		private bool pushLocalVars(string retvar, TorveNix.KjString param) {
			// Saves a gosub frame and installs new local tables filled from the comma-separated
			// argument list. It returns true only when every argument resolves to LONG, STR or
			// BIN.
			var sts = varKind.error;

			try {
				// Frame layout: [0] return line _pos+1, [1]-[3] the caller's local str, long and
				// bin tables, [4] the name of the variable that receives the return value. The
				// frame is pushed before any argument is parsed, so a later failure leaves it on
				// _gosub; command_jump pops it by comparing against the depth it recorded.
				object[] o = new object[5];
				o[0] = (int)(_pos + 1);
				o[1] = _strl;
				o[2] = _longl;
				o[3] = _binl;
				o[4] = retvar;
				_gosub.Push(o);

				// 新しいハッシュテーブルを作る
				System.Collections.Hashtable strl = new System.Collections.Hashtable(16);
				System.Collections.Hashtable longl = new System.Collections.Hashtable(16);
				System.Collections.Hashtable binl = new System.Collections.Hashtable(16);

				// The loop body runs at most once, because it always ends in break. A null param
				// skips it and leaves all three tables empty.
				while(param != null) {
					// 1929a: 引数の中身(文字列指定値)にカンマを含む場合は別のカンマ指定値と見做されてしまう。
					//        ダブルクオーテーションで囲まれている可能性のある文字列部分を、ここで一時的に別文字列に置換する。
					TorveNix.SSSutil replacer = null;
					param.embracingReplacer('"', '"', true, ref replacer, "%%%PUSH%%%");
					TorveNix.StringUtil prmStrArr = param.splitBy_chars(true, false, new char[]{ ','});
					if(prmStrArr == null) {
						break;
					}
					prmStrArr.deleteAllIfEmpty();
					// Each kind numbers its own slots from 0 in argument order, with boxed long
					// keys. If three arguments resolve as LONG, STR, LONG, the longs go to keys 0
					// and 1 and the string to key 0.
					long idxStr = 0;
					long idxLng = 0;
					long idxBin = 0;
					while(prmStrArr.Length > 0) {
						string prm_str = prmStrArr.getTop(true);
						if(prm_str == null) {
							break;
						}
						// 1929aの置換を解除する
						param.String = prm_str;
						param.embracingReplacer_reverse(replacer);
						// restore
						if(param.isEmbracedBy('"', '"')) {
							param.Trim_byPairOnce('"', '"', "");
							param.escapeOff();
							param.escapeQuote();
							param.prepend("\"");
							param.append("\"");
						}
						string strv; long longv; byte[] binv;
						sts = this.command_set_var(param.String, out longv, out strv, out binv);
						if(sts == varKind.LONG) {
							try {
								longl[idxLng] = longv;
							} catch {
							}
							idxLng += 1;
						} else if(sts == varKind.STR) {
							try {
								strl[idxStr] = strv;
							} catch {
							}
							idxStr += 1;
						} else if(sts == varKind.BIN) {
							// A BIN result with null bytes is skipped without using up a slot, so
							// the next binary argument takes that index.
							if(binv != null) {
								TorveNix.KjByte kjb = new TorveNix.KjByte(binv, binv.Length);
								binl[idxBin] = kjb;
								idxBin += 1;
							}
						} else {
							return false;
						}
					}
					break;
				}

				// 新しいハッシュテーブルを差し替える
				_strl = strl;
				_longl = longl;
				_binl = binl;
				return true;

			} catch {
			}
			// Any exception ends here, is logged as a push error and returns false, possibly with
			// the frame still pushed.
			uLogError("Push Error");
			return false;
		}

		/// <summary>
		/// mode 2 is a return, mode 1 a gosub, and any other value a plain jump. An unusable or
		/// unknown label is logged and execution continues at _pos+1 instead of stopping.
		/// </summary>
		private int command_jump(TorveNix.KjString lin_src, int mode) {
			string fname = "[command_jump]";

			if(mode == 2) {
				// #return command line
				// #Gosub()直後の行を実行する
				TorveNix.KjString paramStr = new TorveNix.KjString(lin_src.String);
				// For a return, the text after ':' is trimmed of spaces and quotes and evaluated.
				// All three outputs go to popLocalVars, whose result becomes the next line.
				paramStr.useLatter(':');
				paramStr.Trim(null, TorveNix.KjString.SpChars);
				paramStr.Trim(null, new char[]{'"','\''});
				string retvv; long retvlng; byte[] retvbin;
				command_set_var(paramStr.String, out retvlng, out retvv, out retvbin);
				return popLocalVars(retvlng, retvv, retvbin);
			}

			TorveNix.KjString label = new TorveNix.KjString(lin_src.String);
			TorveNix.KjString repvar = new TorveNix.KjString(null);
			label.useLatter(':');
			// The text before '=' is the variable that receives the gosub result. For mode 1 the
			// last '(' then splits off the arguments up to ')'. Example: x = sub(1,2) gives repvar
			// "x", param "1,2" and label "sub".
			if(label.Divide("=")) {
				//# gosub_ の場合、'=' で代入先の変数名取得
				repvar.String = label.DivFormer;
				repvar.Trim(null, new char[]{' ','\t','"','\'','　'});
				label.useLatter();
			}
			//# jump用ラベル文字列取得
			TorveNix.KjString param = null;
			if(mode == 1 && label.LastDivide("(")) {
				// #Gosub(), #Gosubi()
				param = new TorveNix.KjString(label.DivLatter);
				param.useFormer(')');
				param.Trim(null, TorveNix.KjString.SpChars);
				// Empty argument text becomes null, so pushLocalVars creates empty tables.
				if(param.NOZLS) {
					param = null;
				}
				label.useFormer();
			}
			label.Trim(null, TorveNix.KjString.SpChars);
			label.Trim(null, new char[]{'"','\''});
			if(label.NOZLS) {
				this.uLogError(fname + " JumpLabel error! \"" + lin_src.String + "\"");
				return _pos + 1;
			}
			//# ラベル名でメンバを取得
			TorveNix.SSSutil strU = _nestName.collectMembersNS_noM(2, label.String);
			if(strU == null) {
				this.uLogError(fname + " Label \"" + label.String + "\" is NOT found!");
				_nestName.dump(this._userLog);
				_nestName.dump(this._log);
				strU = _nestName.collectMembersNS_noM(1, "label");
				if(strU != null) {
					var cnt = strU.Length;
					this.uLogError(fname + " _nestName \"label\" Count=" + cnt);
					int idx = -1;
					for(;;) {
						var o = strU.getTop_nM(true, ref idx);
						if(o == null) {
							break;
						}
						this.uLogError(fname + " idx=" + idx + " [0]=" + o[0] + " [1]=" + o[1] + " [2]=" + o[2]);
					}
				}
				return _pos + 1;
			}
			//# jumpLabel の位置を取得
			string[] lbl = null;
			// The position stored for the "label" entry is the jump target. A negative position or
			// no data means the name exists but is not a jump label.
			int tpos = strU.get_byV1_nM("label", out lbl);
			if(tpos < 0 || lbl == null) {
				this.uLogError(fname + " Label \"" + label.String + "\" is NOT JumpLabel!");
				return _pos + 1;
			}

			if(mode == 1) {
				// #Gosub
				uLog(fname + " Gosub to _pos=" + tpos + ", LabelName=\"" + label.String + "\"");
				// If the argument setup fails, the frame it pushed is removed and execution goes on
				// at the following line.
				int depth = _gosub.Count;
				if(!this.pushLocalVars(repvar.String, param)) {
					if(_gosub.Count > depth) {
						_gosub.Pop();
					}
					this.uLogError(fname + " Gosub argument error! \"" + lin_src.String + "\"");
					return _pos + 1;
				}
			} else {
				// #jump
				uLog(fname + " Jump to _pos=" + tpos + ", LabelName=\"" + label.String + "\"");
			}

			// For both jump and gosub the label position becomes the next line. The gosub return
			// line was already saved in the frame as _pos+1.
			return tpos;
		}

		/// <summary>
		/// Evaluates the condition stored for the current line and returns the next line: the
		/// block's first line when the condition is true, otherwise the line after the block or the
		/// first line of an else block. It returns -1 on any error, including a target line missing
		/// from _filt.
		/// </summary>
		private int command_if(TorveNix.KjString lin) {
			string fname = "[command_if]";
			if(lin != null) {
				fname += "[" + lin.String + "]";
			}
			uLog(fname + TorveNix.KjString.str_Enter);

			// nest[2] holds the condition text. For the line after the block, nest1[0] and
			// nest1[1] are checked for "{" and "else".
			string[] nest = this._nestName.get_nM(this._pos);
			if(nest == null) {
				this.uLogError(fname + " No values in _nestName for index=" + _pos);
				return -1;
			}

			bool rslt = false;
			if(!evaluate(nest[2], ref rslt)) {
				this.uLogError(fname + " Equation format error! \"" + nest[2] + "\"");
				return -1;
			}

			// 判定がtrue ならば if 後をJump
			if(rslt) {
				// #if判定がtrueです
				if(this._filt.getString(this._pos + 1) == null) {
					return -1;
				}
				uLog(fname + " if判定はtrueです");
				return this._pos + 1;
			}
			// false ならば '}' 直後にjump => else がある場合は、
			uLog(fname + " if判定はfalseです");

			int blockTail = this.get_tailPos(this._pos);
			if(blockTail < 0) {
				this.uLogError(fname + " NestLevel error. '}' Not Found");
				return -1;
			}
			if(this._filt.getString(blockTail + 1) == null) {
				return -1;
			}
			this.log(fname + " {}block末端位置=" + blockTail);
			int next1 = blockTail + 1;  // 'ifblock{}' の直後の行
			string[] nest1 = this._nestName.get_nM(next1);
			if(nest1 == null) {
				this.log(fname + " else block無し (case 1)");
				return next1;
			}
			if(nest1[0].Equals("{") && nest1[1].Equals("else")) {
				//# else block{} がある
				int blockTail2 = this.get_tailPos(next1);
				// The end of the else block is only checked for existence. Execution enters at
				// next1+1 either way.
				if(blockTail2 < 0) {
					this.eLog(fname + " else{}, NestLevel error. '}' Not Found.");
					return -1;
				}
				this.log(fname + " else, 次位置=" + (next1 + 1));
				return next1 + 1;
			}
			this.log(fname + " else block無し (case 2)");
			return next1;
		}

		// ユーザ指定ログ専用のフォーマットを作る
		public void uLog(string str) {
			// ファイルにログを出力する
			if(_userDebug && _userLog != null) {
				_userLog.wLog(str);
			}
			// コンソールにログを出力する
			log("[uLog][_pos=" + _pos + "] " + str);
			return;
		}
		public void uLogError(string str) {
			// Mirrors uLog with a "[!]" prefix and eLog, and swallows exceptions so an error
			// report can never break the running command.
			try {
				// ユーザログ
				if(_userDebug && _userLog != null) {
					_userLog.wLog("[!] " + str);
				}
				// コンソールにログを出力する
				eLog("[uLog][_pos=" + _pos + "] " + str);
			} catch {
			}
		}
		public void uLogErrorPrm(string logKey, string prmName) {
			try {
				// Builds a message saying that parameter prmName of logKey was specified wrongly,
				// then reports it as an error.
				string msg = logKey + " パラメータ " + prmName + " の指定が間違っています";
				uLogError(msg);
			} catch {
			}
		}

		/// <summary>
		/// The return value says whether the expression could be evaluated, and rslt receives the
		/// outcome. Accepted forms are true or false, matched ignoring case, or a single
		/// comparison.
		/// </summary>
		private bool evaluate(string equation, ref bool rslt) {
			string fname = "[evaluate][" + equation + "]";
			TorveNix.KjString eq = new TorveNix.KjString(equation);
			// Spaces, tabs, full-width spaces and parentheses are trimmed from both ends, so "(a
			// == b)" becomes "a == b".
			eq.Trim("", new char[]{' ','\t','　','(',')'});
			if(eq.NOZLS) {
				this.uLogError(fname + " Format error");
				return false;
			}
			// 条件式 "true" , "false"
			if(eq.Equals_igC(KjMacro.strTrue)) {
				rslt = true;
				return true;
			}
			if(eq.Equals_igC(KjMacro.strFalse)) {
				rslt = false;
				return true;
			}
			TorveNix.KjString Lval = null;
			string Equation = null;
			TorveNix.KjString Rval = null;
			// The operator needs a space on each side, so "a==b" matches none and fails as a
			// format error. The first operator in this list that divides the text is used.
			if(eq.Divide(" == ", "")) {
				Equation = "==";
			}
			else if(eq.Divide(" != ", "")) {
				Equation = "!=";
			}
			else if(eq.Divide(" >= ", "")) {
				Equation = ">=";
			}
			else if(eq.Divide(" <= ", "")) {
				Equation = "<=";
			}
			else if(eq.Divide(" > ", "")) {
				Equation = ">";
			}
			else if(eq.Divide(" < ", "")) {
				Equation = "<";
			}
			if(Equation == null) {
				this.uLogError(fname + " Format error; midE NotFound");
				return false;
			}
			Lval = new TorveNix.KjString(eq.DivFormer);
			Lval.Trim("", TorveNix.KjString.SpChars);
			Rval = new TorveNix.KjString(eq.DivLatter);
			Rval.Trim("", TorveNix.KjString.SpChars);
			uLog(fname);
			uLog(" Lvalue=\"" + Lval.String + "\"");
			uLog(" EQstr =\"" + Equation + "\"");
			uLog(" Rvalue=\"" + Rval.String + "\"");
			// A brace operand name{expr} is rewritten as name(expr). Example: "x{ 3 }" divides
			// into "x" and " 3 }", the latter trims to "3", giving "x(3)".
			if(Lval.Divide("{", null)) {
				TorveNix.KjString l2 = new TorveNix.KjString(Lval.DivLatter);
				l2.Trim("", new char[]{'{','}',' ','\t','　'});
				Lval = new TorveNix.KjString(Lval.DivFormer + "(" + l2.String + ")");
			}
			if(Rval.Divide("{", null)) {
				TorveNix.KjString r2 = new TorveNix.KjString(Rval.DivLatter);
				r2.Trim("", new char[]{'{','}',' ','\t','　'});
				Rval = new TorveNix.KjString(Rval.DivFormer + "(" + r2.String + ")");
			}

			string Lvstr; long Lvint; byte[] Lvbin;
			varKind Lvari = this.command_set_var(Lval.String, out Lvint, out Lvstr, out Lvbin);
			string Rvstr; long Rvint; byte[] Rvbin;
			varKind Rvari = this.command_set_var(Rval.String, out Rvint, out Rvstr, out Rvbin);
			// A string left side supports only == and !=, compared ordinally. A LONG right side is
			// compared as its decimal text, so a left "5" equals a right 5. Other operators fall
			// through to "Bad format".
			if(Lvari == varKind.STR) {
				if(Equation.Length < 1) {
					// 暗黙の型変換判定（要素数１の文字列は、true を返す）
					if(Lvstr.Equals(KjMacro.strTrue, System.StringComparison.Ordinal)) {
						return true;
					} else {
						return false;
					}
				}
				// Rval を文字列と見做す
				if(Rvari == varKind.LONG) {
					Rvstr = Rvint.ToString();
				}
				if(Equation.Equals("==", System.StringComparison.Ordinal)) {
					if(Lvstr.Equals(Rvstr, System.StringComparison.Ordinal)) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals("!=", System.StringComparison.Ordinal)) {
					if(Lvstr.Equals(Rvstr, System.StringComparison.Ordinal)) {
						rslt = false;
					} else {
						rslt = true;
					}
					return true;
				}
			}

			// An integer left side parses a STR right side with convertToInt64. Text that does not
			// parse is a format error, not a false result.
			if(Lvari == varKind.LONG) {
				//# Rval が文字列ならば long に変換する
				if(Rvari == varKind.STR) {
					Rvint = 0;
					if(!TorveNix.KjString.convertToInt64(Rvstr, ref Rvint)) {
						this.uLogError(fname + " Bad format");
						return false;
					}
				}
				this.uLog(fname + "[int] L=\"" + Lvint + "\" " + Equation + " R=\"" + Rvint + "\"");
				if(Equation.Equals("==")) {
					if(Lvint == Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals("!=")) {
					if(Lvint != Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals(">=")) {
					if(Lvint >= Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals("<=")) {
					if(Lvint <= Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals(">")) {
					if(Lvint > Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
				if(Equation.Equals("<")) {
					if(Lvint < Rvint) {
						rslt = true;
					} else {
						rslt = false;
					}
					return true;
				}
			}
			// A binary left side supports only == and !=. A STR right side becomes UTF-8 bytes; a
			// LONG becomes the 8 bytes of BitConverter.GetBytes in machine byte order, so it can
			// only equal an 8-byte binary.
			if(Lvari == varKind.BIN) {
				if(Rvari != varKind.BIN) {
					//# Rval がbinary でないならber配列に変換
					if(Rvari == varKind.STR) {
						// Rval を文字列と見做し徒して、UTF-8 にエンコード
						string enc = "UTF-8";
						Rvbin = TorveNix.ByteConv.Uni2Other(Rvstr, ref enc);
					}
					else if(Rvari == varKind.LONG) {
						// Rval を long と見做してber配列に変換
						try {
							Rvbin = System.BitConverter.GetBytes(Rvint);
						} catch {
						}
					}
					else {
						return false;
					}
				}
				if(Equation.Equals("==")) {
					// Null rules: both null are equal and one null is unequal. Two empty arrays
					// are equal; otherwise KjByte.Equals decides.
					if(Lvbin == null || Rvbin == null) {
						if(Lvbin == null && Rvbin == null) {
							// null == null は
							rslt = true;
						} else {
							// 片方だけがnullなら false
							rslt = false;
						}
						return true;
					}
					// When both sides are empty, == gives true and != gives false.
					if(Lvbin.Length == 0 && Rvbin.Length == 0) {
						// サイズ 0 の配列同士, 長さ0の文字列同士、一個ずつのスペース同士 は
						rslt = true;
						return true;
					}
					rslt = TorveNix.KjByte.Equals(Lvbin, Rvbin);
					return true;
				}
				if(Equation.Equals("!=")) {
					if(Lvbin == null || Rvbin == null) {
						if(Lvbin == null && Rvbin == null) {
							// null == null は
							rslt = false;
						} else {
							// 片方だけがnullなら true
							rslt = true;
						}
						return true;
					}
					if(Lvbin.Length == 0 && Rvbin.Length == 0) {
						// サイズ 0 の配列同士, 長さ0の文字列同士、一個ずつのスペース同士 は
						rslt = false;   // 等しいとみなすので、falseを返す
						return true;
					}
					if(TorveNix.KjByte.Equals(Lvbin, Rvbin)) {
						rslt = false;
					} else {
						rslt = true;
					}
					return true;
				}
			}
			// Reached for unsupported combinations, such as < on strings or binaries, or when the
			// left side is not STR, LONG or BIN.
			this.uLogError(fname + " Bad format");
			return false;
		}

		/// <summary>
		/// Reads one element of str[], strl[] or input[] from text like "name[index]". The text
		/// between the brackets is evaluated by command_set_var, and the resulting long, string or
		/// byte array is boxed into key. Any failure gives "" and key may be left null.
		/// </summary>
		private string get_strX(string src, out object key) {
			string fname = "[get_strX][" + src + "]";
			if(this._userDebug) {
				uLog(fname + TorveNix.KjString.str_Enter);
			}
			key = null;
			TorveNix.KjString idxstr = new TorveNix.KjString(src);
			idxstr.chunk("[", "]", "in");
			if(idxstr.NOZLS) {
				uLogError(fname + " format error");
				return "";
			}
			if(this._userDebug) {
				uLog(fname + " inner: " + idxstr.String);
			}
			// str[] またはstrl[] に代入される key を識別して object で key に設定する
			string ivstr; long ivint; byte[] ivbin;
			varKind set1 = this.command_set_var(idxstr.String, out ivint, out ivstr, out ivbin);
			if(this._userDebug) {
				uLog(fname + " command_set_var(" + idxstr.String + ",) returned " + set1 + ", longv=" + ivint + " strv=" + ivstr);
			}
			// A long key and a string key are different Hashtable entries, so str[1] and str["1"]
			// name separate elements.
			if(set1 == varKind.LONG) {
				key = ivint;
			}
			else if(set1 == varKind.STR) {
				key = ivstr;
			}
			else if(set1 == varKind.BIN) {
				key = ivbin;
			}
			else {
				this.uLogError(fname + " ? " + idxstr.String);
				return "";
			}
			// str[] または strl[] 内容を取得する
			if(src.StartsWith("strl[", System.StringComparison.OrdinalIgnoreCase)) {
				return getString_strl(key);
			}
			if(src.StartsWith("str[", System.StringComparison.OrdinalIgnoreCase)) {
				return getString_str(key);
			}
			if(src.StartsWith("input[", System.StringComparison.OrdinalIgnoreCase)) {
				int i = 0;
				try {
					// The unboxing cast only works for a long key. A string or binary subscript
					// is an error and gives "".
					long v = (long) key;
					i = (int) v;
					if(this._userDebug) {
						uLog(fname + " Got 'idx' from 'key', idx=" + i);
					}
				} catch {
					uLogError(fname + " input[] index is not a number, use ZLS");
					return "";
				}
				// For input[], the long key is narrowed to int and used as the index into _input;
				// a null entry gives "".
				if(this._input[i] == null) {
					uLogError(fname + " input[" + i + "] is NULL, use ZLS");
					return "";
				}
				if(this._userDebug) {
					uLog(fname + " End, _input[" + i + "]=" + this._input[i]);
				}
				return this._input[i];
			}
			uLog(fname + " Not str[] nor input[] in \"" + src + "\", use ZLS");
			return "";
		}

		/// <summary>
		/// Reads the global string table. A missing key or a non-string value gives "". An
		/// exception, such as the Hashtable rejecting a null key, is logged and also gives "".
		/// </summary>
		public string getString_str(object key) {
			try {
				string v = this._str[key] as string;
				if(this._userDebug) {
					uLog("[getString_str] _str[" + key.ToString() + "] の値は \"" + v + "\"");
				}
				if(v == null) {
					return "";
				}
				return v;
			} catch(System.Exception ex) {
				uLogError("[getString_str] " + ex.ToString());
			}
			return "";
		}

		/// <summary>
		/// Same as getString_str but reads the local table that pushLocalVars swaps per gosub.
		/// </summary>
		public string getString_strl(object key) {
			try {
				string v = this._strl[key] as string;
				if(this._userDebug) {
					uLog("[getString_strl] _strl[" + key.ToString() + "] の値は \"" + v + "\"");
				}
				if(v == null) {
					return "";
				}
				return v;
			} catch(System.Exception ex) {
				uLogError("[getString_strl] " + ex.ToString());
			}
			return "";
		}

		/// <summary>
		/// Returns the KjByte stored under key in the global binary table; null when it is absent,
		/// holds another type, or the lookup throws.
		/// </summary>
		public TorveNix.KjByte getKjByte_bin(object key) {
			try {
				return this._bin[key] as TorveNix.KjByte;
			} catch {
			}
			return null;
		}
		/// <summary>
		/// Same as getKjByte_bin for the local binary table.
		/// </summary>
		public TorveNix.KjByte getKjByte_binl(object key) {
			try {
				return this._binl[key] as TorveNix.KjByte;
			} catch {
			}
			return null;
		}

		/// <summary>
		/// A missing key unboxes null and throws, so it reads as 0. A value stored as any type
		/// other than a boxed long also fails the unboxing and reads as 0.
		/// </summary>
		private long getLong_int(object idx) {
			try {
				return (long) this._long[idx];
			} catch {
			}
			return 0;
		}
		/// <summary>
		/// Same as getLong_int for the local integer table.
		/// </summary>
		private long getLong_intl(object idx) {
			try {
				return (long) this._longl[idx];
			} catch {
			}
			return 0;
		}

		/// <summary>
		/// Returns true for int[] and intl[] even when the element is missing, with retv 0. It
		/// returns false only for an empty or unresolvable index or an unknown prefix.
		/// </summary>
		private bool get_intX(string src, out long retv) {
			string fname = "[get_intX]\"" + src + "\"";
			retv = 0;
			// int[] またはintl[] の要素を取得する
			TorveNix.KjString idxstr = new TorveNix.KjString(src);
			idxstr.chunk("[", "]", "in");
			if(idxstr.NOZLS) {
				uLogError(fname + " format error");
				return false;
			}
			object key = null;
			string ivstr; long ivint; byte[] ivbin;
			varKind set1 = this.command_set_var(idxstr.String, out ivint, out ivstr, out ivbin);
			if(set1 == varKind.LONG) {
				key = ivint;
			}
			else if(set1 == varKind.STR) {
				key = ivstr;
			}
			else if(set1 == varKind.BIN) {
				key = ivbin;
			}
			else {
				uLogError(fname + " suffix format error, " + idxstr.String);
				return false;
			}
			if(src.StartsWith("int[", System.StringComparison.OrdinalIgnoreCase)) {
				retv = this.getLong_int(key);
				return true;
			}
			if(src.StartsWith("intl[", System.StringComparison.OrdinalIgnoreCase)) {
				retv = this.getLong_intl(key);
				return true;
			}
			uLogError(fname + " ? " + src);
			return false;
		}

		// bin[idx] から値を取得する
		private byte[] get_binX(string src) {
			// Looks up bin[] or binl[] with the resolved index and returns the stored KjByte's
			// bytes, or null. Each index kind is used as the key unchanged, so 0 and "0" are
			// different entries; a BIN index with null bytes falls through to the error log.
			string fname = "[get_binX]\"" + src + "\"";
			TorveNix.KjString idxstr = new TorveNix.KjString(src);
			idxstr.chunk("[", "]", "in");
			if(idxstr.NOZLS) {
				uLogError(fname + " format error");
				return null;
			}
			TorveNix.KjByte kjb = null;
			string ivstr; long ivint; byte[] ivbin;
			varKind set1 = this.command_set_var(idxstr.String, out ivint, out ivstr, out ivbin);
			if(set1 == varKind.LONG) {
				if(src.StartsWith("bin[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._bin[ivint] as TorveNix.KjByte;
				}
				if(src.StartsWith("binl[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._binl[ivint] as TorveNix.KjByte;
				}
				if(kjb == null) {
					return null;
				}
				return kjb.Byte;
			}
			else if(set1 == varKind.STR) {
				if(src.StartsWith("bin[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._bin[ivstr] as TorveNix.KjByte;
				}
				if(src.StartsWith("binl[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._binl[ivstr] as TorveNix.KjByte;
				}
				if(kjb == null) {
					return null;
				}
				return kjb.Byte;
			}
			else if(set1 == varKind.BIN && ivbin != null) {
				if(src.StartsWith("bin[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._bin[ivbin] as TorveNix.KjByte;
				}
				if(src.StartsWith("binl[", System.StringComparison.OrdinalIgnoreCase)) {
					kjb = this._binl[ivbin] as TorveNix.KjByte;
				}
				if(kjb == null) {
					return null;
				}
				return kjb.Byte;
			}
			uLogError(fname + "[" + set1 + "] ? " + src);
			return null;
		}

		/// <summary>
		/// 変数、インデックス引き文字列までを逐次解釈し、文字列に型変換する<br />
		///   文字列リテラルは前後の '"' を取り除いて返す<br />
		///   str[], strl[], input[] は要素の文字列を返す<br />
		///   "true" / "false" はそのまま返す<br />
		///   それ以外はエラーとし、引数の文字列をそのまま返す<br />
		/// </summary>
		public string conv_typedString(string str) {
			// Whitespace-only input gives "". escapeOff runs on a quoted literal only when it
			// contains a backslash, so text without one is returned exactly as written inside the
			// quotes.
			string fname = "[conv_typedString][" + str + "]";
			if(this._userDebug) {
				uLog(fname + TorveNix.KjString.str_Enter);
			}
			// 文字列の前後の空白を除去
			TorveNix.KjString val = new TorveNix.KjString(str);
			val.Trim("", TorveNix.KjString.SpChars);
			if(val.NOZLS) {
				return "";
			}
			// 波括弧 {式} : 文字列として扱うことは無いので、ここでは波括弧を解釈しない
			// 文字列リテラル
			if(val.isEmbracedBy('"', '"')) {
				// 前後の '"' を取り除く
				val.Trim_byPairOnce('"', '"', "");

				// エスケープ対策
				// 下記の対策法を選ぶ
				//   1. ２カ所以上にエスケープシーケンスが書かれていれば、answwer="\t";answer="x\\y" のように、ユーザーはエスケープしてあるものと考える
				//   2. ユーザーは常にエスケープを回避するために answwer="\t";answer="x\y" のようにエスケープを付加しないで記述していると考える
				if(val.isIncluding('\\')) {
					val.escapeOff();		// 対策法1.
				}
				uLog(fname + " Lval2x=" + val.String);
				return (val.String);
			}
			// str[ ], strl[] , input[] 呼び出し形 => get_strX() を呼び出す
			if(val.StartsWith("strl[") || val.StartsWith("str[") || val.StartsWith("input[")) {
				object key;
				string rv = this.get_strX(val.String, out key);
				if(this._userDebug) {
					uLog(fname + " get_strX(" + val.String + ",) returned " + rv);
				}
				return rv;
			}
			// 条件式 "true" , "false"
			if(val.Equals_igC(KjMacro.strTrue)) {
				return KjMacro.strTrue;
			}
			if(val.Equals_igC(KjMacro.strFalse)) {
				return KjMacro.strFalse;
			}
			uLogError(fname + " Illegal format: Lval2x=" + val.String);
			return str;
		}

		/// <summary>
		/// int[] and intl[] are read directly. str[], strl[] and input[] are first resolved to
		/// their text, which is then parsed by a recursive call. Anything else loses one pair of
		/// surrounding quotes and is parsed, so both 42 and "42" yield 42.
		/// </summary>
		private bool conv_typedInteger(string Rval, out long retv) {
			retv = 0;
			TorveNix.KjString val = new TorveNix.KjString(Rval);
			val.Trim("", TorveNix.KjString.SpChars);

			// int[]/ intl[]
			if(val.StartsWith_igC("int[") || val.StartsWith_igC("intl[")) {
				// int[], intl[] の要素取得 => get_intX() を呼び出す
				return this.get_intX(val.String, out retv);
			}
			// str[]/ strl[]/ input[], 文字列リテラル
			if(val.StartsWith_igC("str[") || val.StartsWith_igC("strl[") || val.StartsWith_igC("input[")) {
				// 文字列を型変換して解決する
				string res = this.conv_typedString(val.String);
				return this.conv_typedInteger(res, out retv);
			}

			val.Trim_byPairOnce('"', '"', null);
			if(TorveNix.KjString.convertToInt64(val.String, ref retv)) {
				return true;
			}

			uLogError("[conv_typedInteger] ? Rval=" + Rval);
			return false;
		}

		/// <summary>
		/// int[] and intl[] become the 8 bytes of BitConverter.GetBytes, and the string forms
		/// become UTF-8 bytes. Everything else is handed to get_binX, which returns null for
		/// anything it cannot resolve.
		/// </summary>
		private byte[] conv_typedBindata(string Rval) {
			byte[] retv = null;
			TorveNix.KjString val = new TorveNix.KjString(Rval);
			val.Trim("", new char[]{' ','\t','　'});

			// int[]/ intl[]
			if(val.StartsWith_igC("int[") || val.StartsWith_igC("intl[")) {
				// int[], intl[] の要素を取得する
				long lng = 0;
				if(!this.get_intX(val.String, out lng)) {
					return null;
				}
				// longは8bytes=64bit
				try {
					retv = System.BitConverter.GetBytes(lng);
				}
				catch {
				}
				return retv;
			}

			// str[]/ strl[]/ input[], 文字列リテラル
			if(val.StartsWith_igC("str[") || val.StartsWith_igC("strl[") || val.StartsWith_igC("input[")) {
				// 文字列を型変換して解決する
				string str = this.conv_typedString(val.String);
				// ここで文字列をbyte配列に変換する
				string enc = "UTF-8";
				retv = TorveNix.ByteConv.Uni2Other(str, ref enc);
				return retv;
			}

			// bin[], binl[]を返す
			return this.get_binX(val.String);
		}

		/// <summary>
		/// Evaluates the loop condition for the current line. True continues at the next line and
		/// false jumps past the closing brace. The block end is located before the condition is
		/// evaluated, so a missing '}' fails even when the condition is true.
		/// </summary>
		private int command_while(TorveNix.KjString lin) {
			string fname = "[command_while]";

			string[] nest = this._nestName.get_nM(this._pos);
			if(nest == null) {
				this.uLogError(fname + " No values for index=" + _pos);
				return -1;
			}
			int tailP = this.get_tailPos(_pos);
			if(tailP < 0) {
				uLogError(fname + " NestLevel error. '}' Not Found.");
				return -1;
			}
			int nextP = tailP + 1;

			// 判定がtrue ならば次の位置を返す
			bool rslt = false;
			if(!evaluate(nest[2], ref rslt)) {
				this.uLogError(fname + " Equation format error! \"" + nest[2] + "\"");
				return -1;
			}
			if(rslt) {
				//# true ならば次行
				if(this._filt.getString(_pos + 1) == null) {
					return -1;
				}
				return _pos + 1;
			}
			//# false ならば '}' direct after
			uLog(fname + " nextPos=" + nextP);
			return nextP;
		}

		private int command_break(TorveNix.KjString lin) {
			string fname = "[command_break]";
			TorveNix.StringUtil strU = this._nestName.collectMembersByV1_nM("while");
			int cnt = strU.Length;
			log(fname + " 'while' total count=" + cnt);
			if(cnt < 1) {
				this.uLogError(fname + " No 'while' in filter file!");
				return -1;
			}
			int idx = (int) this._pos;
			int nearest = idx;
			for(; ;) {
				nearest = strU.getIndex_MAX(-1, nearest);
				if(nearest == -1) {
					this.uLogError(fname + "[index=" + nearest + "] 'while' NOT found in _nestName");
					return -1;
				}
				object[] o = ((TorveNix.TripleObj)this._nestInfo).getObj_nM(nearest);
				if(o == null) {
					this.uLogError(fname + "[index=" + nearest + "] 'while' NotFound in _nestInfo");
					return -1;
				}
				int newIndex = (int)o[2];
				if(newIndex < 0) {
					this.uLogError(fname + "[index=" + nearest + "] 'while' endMark NotFound in _nestInfo");
					return -1;
				}
				if((newIndex + 1) > this._pos) {
					return (int)(newIndex + 1);
				}
				log(fname + "[index=" + nearest + "] Continue 'while' search...");
			}
		}

		/// <summary>
		/// For a '}' line, slot [2] of its _nestInfo entry decides the next line. A value other
		/// than -1 is returned as the jump target, and -1 means continue at _pos+1.
		/// </summary>
		private int command_endBlanket(TorveNix.KjString lin) {
			string fname = "[command_endBlanket]";
			object[] retO = null;
			try {
				log(fname + TorveNix.KjString.str_Enter);
				((TorveNix.TripleObj)this._nestInfo).Log = this._log;
				if((retO = (object[]) ((TorveNix.TripleObj)this._nestInfo).getObj_nM(this._pos)) == null) {
					uLogError(fname + " '}' is NOT found in nestInfo! _pos=" + _pos);
					return -1;
				}
				if(retO == null) {
					uLogError(fname + " Returned true, BUT null data!!");
					return -1;
				}
			} catch(System.Exception ex) {
				uLogError(fname + ex.Message);
			}

			if((int)retO[2] != -1) {
				// EndLine があるならそう
				uLog(fname + " Jump to Line:" + retO[2]);
				return (int)retO[2];
			}
			// EndLine が -1 ならば、次行に進む
			uLog(fname + " Go next Line:" + (_pos + 1));
			return _pos + 1;
		}

	}
}
