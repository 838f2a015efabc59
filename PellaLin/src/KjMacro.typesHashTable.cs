namespace PellaLin
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization;
	using System.Security.Cryptography;
	using System.Text.RegularExpressions;
	using Microsoft.Win32;
	using TorveNix;
	using Binary=System.Runtime.Serialization.Formatters.Binary;

	public partial class KjMacro
	{
		public static readonly long MACRO_VERSION = 20110908;

		// readOnly class members -----------------
		public static readonly string strFalse = "false";
		public static readonly string strTrue = "true";

		public static bool isVista
		{
			get
			{
				try
				{
					OperatingSystem os = Environment.OSVersion;
					switch (os.Platform)
					{
						case PlatformID.Win32Windows: return false;
						case PlatformID.Win32NT:
							switch (os.Version.Major) {
								case 3: return false;
								case 4: return false;
								case 5: return false;
								case 6: return true;
							}
							break;
						case PlatformID.Win32S: return false;
						default: return false;
					}
				}catch{}
				return false;
			}
		}

		public static int win32ntOsVersionMajor
		{
			get
			{
				try
				{
					OperatingSystem os = Environment.OSVersion;
					if(os.Platform != PlatformID.Win32NT)return -1;
					return os.Version.Major;
				}catch{}
				return -2;
			}
		}

		public static int win32ntOsVersionMinor
		{
			get
			{
				try
				{
					OperatingSystem os = Environment.OSVersion;
					if(os.Platform != PlatformID.Win32NT)return -1;
					return os.Version.Minor;
				}catch{}
				return -2;
			}
		}

		// ===============================
		// プラグイン
		// ===============================

		public enum hKeyType
		{
			Error=0,
			Int,
			Str,
			Bin,
		}

		// bit_is* はマスク操作用
		public enum varType : int {
			bit_isString	= 0x00000001,
			bit_isLocal		= 0x00000002,
			bit_isInput		= 0x00000004,
			bit_isBinary	= 0x00000008,
			bit_isLong		= 0x00000010,

			intGlobal	= bit_isLong,
			strGlobal	= bit_isString ,
			intLocal	= bit_isLong   | bit_isLocal,
			strLocal	= bit_isString | bit_isLocal,
			inputParam	= bit_isInput  | bit_isString,
			binGlobal   = bit_isBinary,
			binLocal    = bit_isBinary | bit_isLocal,

			error	= int.MinValue,

			// other names used by callers
			MIN_VALUE = error, Unknown = error, unknown = error, Unchecked = error, Unspecified = error,
			VT_NONE = error, kVTNOTHING = error, INVALID = error, invalid = error, DONT_KNOW_INIT = error,
			empty = error, rtt_BadParam = error, asValue = error,
			STRING = strGlobal, StrHash = strGlobal, VT_STR8 = strGlobal, VT_STR16 = strGlobal, VT_STR32 = strGlobal,
			STRINGL = strLocal, StrList = strLocal,
			TYPE_BIN = bit_isBinary, vt_Bin = bit_isBinary, VarBin = bit_isBinary, kVTBinaryMask = bit_isBinary,
			vt_long = bit_isLong, VT_INT64 = bit_isLong, VT_UINT64 = bit_isLong,
		}

		public enum varKind : int {
			error	= int.MinValue,
			STR		= 0x00000001,
			LONG	= 0x00000010,
			BIN		= 0x00000008,
			ARRAY	= 0x00000100,
			Nonindexed		= 0x00000200,
			vkt_targetPlane	= 0x00000400,

			// other names used by callers
			Unknown = error,
			TYPE_STR = STR, kVSTRING = STR, PtString = STR, StrHash = STR,
			TYPE_LONG = LONG, kVLONG = LONG, VK_INT64 = LONG,
		}

		public const varType TYPE_BINARY = varType.bit_isBinary;
		public const varType TYPE_STRING = varType.bit_isString;

		/// <summary>
		/// what a host keeps for a running exec id: { url (or macro name), status }
		/// </summary>
		public class IdExecInfo
		{
			public string Url;
			public string Status;
			public static implicit operator IdExecInfo(string[] sts)
			{
				if(sts == null) return null;
				IdExecInfo i = new IdExecInfo();
				if(sts.Length > 0) i.Url = sts[0];
				if(sts.Length > 1) i.Status = sts[1];
				return i;
			}
		}

		private enum winRegSubkeyMode
		{
			Create = 1,
			Read = 2,
			Delete = 3,
		}

		private bool command_winRegistryDelete(KjString lin)
		{
			string whom = "[command_winRegistryDelete]";
			string msg;

			RegistryKey rKey = null;

			TripleStr tStr = null; if (lin != null && lin.useLatter(':')) tStr = lin.get_elementValue_bsEsc(true);
			if (tStr == null) { uLogError(whom+" lin empty"); return false; }

			object objO = null;
			varType wantR = varType.error;
			msg=tStr.get2ndString_igC("O:result");
			if (msg != null) objO = this.get_varHashkey(msg, out wantR);

			string sKey = tStr.get2ndString_igC("key");
			sKey = this.conv_typedString(sKey);
			if (KjString.isNOZLS(sKey)) { msg = "NG:" + whom + " \"key\" NotFound, " + lin.String; uLogError(msg); return false; }

			string sSubKey = tStr.get2ndString_igC("subkey");
			sSubKey = this.conv_typedString(sSubKey);
			if (KjString.isNOZLS(sSubKey)) { setValue_fromString(msg="NG:"+whom+" \"subkey\" NotFound, " + lin.String, objO, wantR); uLogError(msg); return false; }

			int tg = 0; // value / subkey / subkeyTree
			msg = tStr.get2ndString_igC("tg");
			msg = this.conv_typedString(msg);
			if (KjString.isNOZLS(msg)) { setValue_fromString(msg="NG:"+whom+" \"tg\" NotFound, " + lin.String, objO, wantR); uLogError(msg); return false; }
			if (msg.Equals("value", StringComparison.OrdinalIgnoreCase)) { tg = 1; }
			else if (msg.Equals("subkey", StringComparison.OrdinalIgnoreCase)) { tg = 2; }
			else if (msg.Equals("subkeyTree", StringComparison.OrdinalIgnoreCase)) { tg = 3; }
			else { setValue_fromString(msg="NG:"+whom+" \"tg\" error, " + lin.String, objO, wantR); uLogError(msg); return false; }

			string valName = this.getStrValue(tStr, "name");
			if (valName == null) valName = "";

			rKey = this.get_winRegkey(sKey, sSubKey, winRegSubkeyMode.Delete, out msg);
			if (rKey == null) { this.setValue_fromString(msg, objO, wantR); return true; }

			try
			{
				if (tg == 1) { rKey.DeleteValue(valName, false); }
				else if (tg == 2) { rKey.DeleteSubKey(valName, false); }
				else if (tg == 3) { rKey.DeleteSubKeyTree(valName); }
			}catch(Exception e)
			{
				try { rKey.Close(); }catch{}
				this.setValue_fromString(msg = "NG:" + whom + e.Message, objO, wantR); uLogError(msg);
				return true;
			}
			try { rKey.Close(); }catch{}

			this.setValue_fromString("OK:", objO, wantR);
			return true;
		}

		public object getObjectValue(TripleStr tStr, string attrib, out varKind type)
		{
			string whom = "[getObjectValue]";
			type = varKind.error;
			try
			{
				string val = tStr.get2ndString_igC(attrib);
				object obj=null;
				while (KjString.notNOZLS(val))
				{
					long lng_val;
					string str_val;
					byte[] bin_val;
					
					type=this.command_set_var(val, out lng_val, out str_val, out bin_val);
					if (type == varKind.LONG) { obj = lng_val; break; }
					if (type == varKind.STR) { obj = str_val; break; }
					if (type == varKind.BIN) { obj = bin_val; break; }
					return null;
				}

				if (obj == null) { val = whom + " ? " + attrib + "= "; uLogError(val); return null; }
				return obj;
			}
			catch (Exception e) { uLogError(whom+e.ToString()); }
			return null;
		}

		private bool command_hashTableCopy(KjString lin, int opMode)
		{
			string whom = "[command_hashTableCopy][opMode=" + opMode + "]";
			string msg;
			TripleStr tStr = null; if (lin != null && lin.useLatter(':')) tStr = lin.get_elementValue_bsEsc(true);
			if (tStr == null) { uLogError(whom+" lin empty"); return false; }

			// ensure _hashs
			lock(this){ if (_hashs == null) _hashs = new Hashtable(); }

			varKind vk;
			object objX;
			objX = this.getObjectValue(tStr, "id.src", out vk);
			if (objX == null) { msg = whom + " ? id.src= , " + lin.String; uLogError(msg); return false; }

			object objY;
			objY = this.getObjectValue(tStr, "id.dest", out vk);
			if (objY == null) { msg = whom + " ? id.dest= , " + lin.String; uLogError(msg); return false; }

			if (!this.isFlagged(tStr, "append")) this.hashTable_dispose(objY);

			string prepend;
			prepend = this.getStrValue(tStr, "key.prepend");

			msg = this.getStrValue(tStr, "key.Regex");
			Regex kregex = null;
			Match kmatch = null;
			if (KjString.notNOZLS(msg)) { try { kregex = new Regex(msg); }catch(Exception e) { uLogError(whom + " key.Regex " + e.Message); return false; } ;}

			msg = this.getStrValue(tStr, "value.Regex");
			Regex vregex = null;
			if (KjString.notNOZLS(msg)) { try { vregex = new Regex(msg); }catch(Exception e) { uLogError(whom + " value.Regex " + e.Message); return false; } ;}

			Hashtable tb = this.hashTable_getTable(objX, true); if (tb == null) return false;
			Hashtable tQ = this.hashTable_getTable(objY, true); if (tQ == null) return false;

			lock(tb.SyncRoot)
			{

				foreach (object key in tb.Keys)
				{
					bool ekeyFound = true;
					while (kregex != null)
					{
						try
						{
							msg = key as string; if (msg == null) { ekeyFound = false; break; }
							kmatch = kregex.Match(msg); if (!kmatch.Success) { ekeyFound = false; break; } 
							break;
						}catch{break;}
					}

					if (ekeyFound)
					{
						bool evalFound = true;
						object val = null;
						try { val=tb[key]; } catch {}
						while (vregex != null)
						{
							try
							{
								msg = val as string; if (msg == null) { evalFound = false; break; }
								kmatch = vregex.Match(msg);
								if (!kmatch.Success) { evalFound = false; break; } 
								break;
							}catch{break;}
						}

						if (evalFound)
						{
							object kkey=key;
							if (prepend != null) { string str = this.toString_fromVarObj(key, null); if (str != null) kkey = prepend + str; }
							try { tQ.Add(kkey, val); }catch{}
						}
					}
				}
			}

			this.hashTable_addTable(objY, tQ);

			return true;
		}

		private bool command_hashTableRemoveSame(KjString lin, int opMode)
		{
			string whom = "[command_hashTableRemoveSame][opMode=" + opMode + "]";
			string msg;
			TripleStr tStr = null; if (lin != null && lin.useLatter(':')) tStr = lin.get_elementValue_bsEsc(true);
			if (tStr == null) { uLogError(whom+" lin empty"); return false; }

			// ensure _hashs
			lock(this){ if (_hashs == null) _hashs = new Hashtable(); }

			varKind vk;
			object objX=null;
			objX = this.getObjectValue(tStr, "id.1", out vk);
			if (objX == null) { msg = whom + " ? id.1= , " + lin.String; uLogError(msg); return false; }
			if (vk == varKind.STR) uLog(whom+" id.1=" + objX);

			object objY=null;
			objY = this.getObjectValue(tStr, "id.2", out vk);
			if (objY == null) { msg = whom + " ? id.2= , " + lin.String; uLogError(msg); return false; }

			object objZ=null;
			objZ = this.getObjectValue(tStr, "id.removed", out vk);
			if (objZ == null) { objZ = KjTime.Now; }
			this.hashTable_dispose(objZ);

			varKind keyK = this.get_varKind(tStr, "key", varKind.STR);
			varKind valK = this.get_varKind(tStr, "value", varKind.STR);

			Hashtable tb1 = this.hashTable_getTable(objX, true); if (tb1 == null) return false;
			Hashtable tb2 = this.hashTable_getTable(objY, true); if (tb2 == null) return false;
			Hashtable tb3 = this.hashTable_getTable(objZ, true); if (tb3 == null) return false;

			uLog(whom+" tg1 "+tb1.Count+" keys, tg2 "+tb2.Count+" keys, valkind=" + valK);

			if (tb1.Count < 1 || tb2.Count < 1)
			{
				this.hashTable_addTable(objZ, tb3);
				return true;
			}

			lock(tb1.SyncRoot)
			{
				lock(tb2.SyncRoot)
				{
					foreach (object key1 in tb1.Keys)
					{
						object val1 = null;
						object val2 = null;
						try { val1 = tb1[key1]; }catch{}
						try { val2 = tb2[key1]; }catch{}

						if (opMode == 2)
						{
							try { if (tb2.Contains(key1)) { try { tb3.Add(key1, val1); }catch{} }  }catch{}
							continue;
						}

						if (opMode == 1)
						{ }else continue;

						// 以下は opMode == 1 =  同一キーの存在を前提に、同じ内容の要素を検出

						if (val1 == null && val2 == null) { try { tb3.Add(key1, null); }catch{}; continue; }
						if (val1 != null && val2 != null)
						{
							if (valK == varKind.STR)
							{
								string str1 = val1 as string;
								string str2 = val2 as string;
								if (str1 != null && str2 != null)
								{
									if (str1.Equals(str2, StringComparison.Ordinal))
										try { tb3.Add(key1, val1); }catch{};
								}
							}
							else if (valK == varKind.LONG)
							{
								long long1 = -2;
								long long2 = -1;
								try { long1 = (long) val1; }catch{}
								try { long2 = (long) val2; }catch{}
								if (long1 == long2)
									try { tb3.Add(key1, val1); }catch{};
							}
							else if (valK == varKind.BIN)
							{
								byte[] bin1 = null;
								byte[] bin2 = null;
								try { bin1 = val1 as byte[]; }catch{}
								try { bin2 = val2 as byte[]; }catch{}
								if (bin1 != null && bin2 != null)
								{
									if (KjByte.Equals(bin1, bin2))
										try { tb3.Add(key1, val1); }catch{};
								}
							}else
								uLogError(whom+" ? valkind=" + valK);
						}
					}
				}
			}
			if (tb3.Count < 1)
			{
				this.hashTable_addTable(objZ, tb3);
				return true;
			}

			lock(tb1.SyncRoot)
			{
				lock(tb2.SyncRoot)
				{
					foreach (object key3 in tb3.Keys) { try { tb1.Remove(key3); }catch{} try { tb2.Remove(key3); }catch{} }
				}
			}
			this.hashTable_addTable(objZ, tb3);

			return true;
		}

		// opMode
		// 0:new/append value=value
		// 1:exist? key
		// 2:get key:O:value
		// 3:remove key
		// 4:file.dump file.location
		// 5:file.dumpNoKey
		// 6:pop
		// 10:Serialize / file.save
		// 11:Desirialize / file.load
		// 12:file.dump file.location and delimiter
		// 13:dispose

		private bool command_hashTable(KjString lin, int opMode)
		{
			string whom = "[command_hashTable][opMode=" + opMode + "]";

			string msg;
			TripleStr tStr = null; if (lin != null && lin.useLatter(':')) tStr = lin.get_elementValue_bsEsc(true);
			if (tStr == null) { uLogError(whom+" lin empty"); return false; }

			// ensure _hashs
			lock(this){ if (_hashs == null) _hashs = new Hashtable(); }

			varKind vk;
			object objX;
			objX = this.getObjectValue(tStr, "id", out vk);
			if (objX == null) { msg = whom + " \"id\" NotFound, " + lin.String; uLogError(msg); return false; }
			if (opMode == 13) { this.hashTable_dispose(objX); return true; }
			Hashtable tb = this.hashTable_getTable(objX, true); if (tb == null) return false;
			object key = null;

			if (opMode != 4 && opMode != 5 && opMode!= 6 && opMode != 10 && opMode != 11 && opMode != 12)
			{
				key = this.getObjectValue(tStr, "key", out vk);
				if (key == null)
				{
					if (opMode == 1)
					{ }
					else { msg = whom + " \"key\" NotFound, " + lin.String; uLogError(msg); return false; }
				}
			}

			if (opMode == 1)
			{
				// exist?
				int count=0;
				lock(tb.SyncRoot) { try { count=tb.Count; }catch{} }
				this.setValue_fromLong(tStr, "O:count", (long) count);

				if (key != null)
				{
					string tx = strFalse;
					lock(tb.SyncRoot)
					{
						try { if (tb.Contains(key)) tx=strTrue; }catch{}
					}

					// result
					this.setValue_fromString(tStr, "O:result", tx);
					return true;
				}

				this.setValue_fromString(tStr, "O:result", strFalse);
				return true;

			}else if (opMode == 2)
			{
				// get
				object valueR = null;
				varType valueK = varType.error;
				msg = tStr.get2ndString_igC("O:value");
				valueR = this.get_varHashkey(msg, out valueK);
				if (valueR == null) return true;

				object str=null;
				lock(tb.SyncRoot) { try { str=tb[key]; }catch{} }
				if (valueK == varType.bit_isLong || valueK == varType.intLocal)
				{
					long num=0;
					try { num = (long) str; }catch{}
					this.setValue_fromLong(num, valueR, valueK);
					return true;
				}
				if (valueK == varType.bit_isString || valueK == varType.strLocal)
				{
					string tx=null;
					try { tx = str as string; }catch{}
					if (tx == null) tx = "";
					this.setValue_fromString(tx, valueR, valueK);
					return true;
				}
				if (valueK == varType.bit_isBinary || valueK == varType.binLocal)
				{
					byte[] ba=null;
					try { ba = str as byte[]; }catch{}
					this.setValue_fromBinary(valueK, valueR, ba);
					return true;
				}
				return false;

			}else if (opMode == 0)
			{
				// add
				object hashcount = null;
				varType dummyK = varType.error;

				msg = tStr.get2ndString_igC("O:count");
				if (msg != null) hashcount = this.get_varHashkey(msg, out dummyK);

				object target = null;
				target = this.getObjectValue(tStr, "value", out vk);

				// replace
				if (this.isFlagged(tStr, "replace"))
				{
					lock(tb.SyncRoot) { try { if (tb.Contains(key)) tb.Remove(key); }catch{} }
				}
				lock(tb.SyncRoot)
				{
					try
					{
						tb.Add(key, target);
						this.setValue_fromLong(tb.Count, hashcount, dummyK);
					}catch (Exception e)
					{
						uLogError(whom + e.ToString());
						return false;
					}
				}

				if (_log != null)
				{
					msg = null;
					try { msg = key as string; }catch{}
					if (msg != null) this.log(whom+" Add key=" + key);
					this.log(whom+" tg.Count=" + tb.Count);
				}

				return true;
			}else if (opMode == 3)
			{
				// sub
				lock(tb.SyncRoot) { try { tb.Remove(key); }catch{} }
				return true;

			}else if (opMode == 4 || opMode == 5 || opMode == 12)
			{
				// dump

				string delim=this.getStrValue(tStr, "delimiter");
				if (KjString.isNOZLS(delim)) delim="☸☸";

				string fname = this.get_filenameFullpath(tStr, false);
				KjLog dmp = new KjLog(fname, true);
				if (!dmp.writeText_openAfresh("UTF-8", false)) { uLogError(whom + " write open error, fname=" + fname); return false; }

				msg = null;
				lock(tb.SyncRoot)
				{
					uLog(whom + " Dump " + tb.Count + " Keys");
					foreach (object o in tb.Keys)
					{
						if (opMode == 4)
							msg = this.toString_fromVarObj(o, "");
						else if (opMode == 5)
							msg = this.toString_fromHashObj(tb, o, "");
						else if (opMode == 12)
						{
							string s1 = this.toString_fromVarObj(o, "");
							string s2 = this.toString_fromHashObj(tb, o, "");
							msg = s1 + delim + s2;
						}

						if (msg != null) dmp.writeText_one(msg);
					}
				}
				dmp.Close();

				this.setValue_fromString(tStr, "O:dest", dmp.FileName);

				return true;

			}else if (opMode == 6)
			{
				// pop
				lock(tb.SyncRoot)
				{
					if (tb.Count > 0)
					{
						foreach (object o in tb.Keys)
						{
							this.setValue_fromObject(tStr, "O:key", o);
							try
							{
								object val = tb[o];
								this.setValue_fromObject(tStr, "O:value", val);
								try { tb.Remove(o); }catch{}
							}catch{}
							break;
						}
					}
					try { this.setValue_fromLong(tStr, "O:Count", (long) tb.Count); }catch{}
				}
				return true;

			}else if (opMode == 10)
			{
				// [Serialize]
				varType vt;
				object outRes = null; msg = tStr.get2ndString_igC("O:result"); outRes = this.get_varHashkey(msg, out vt);

				string serialFile = this.get_filenameFullpath(tStr, false);

				KjFile.Delete(serialFile);

				Binary.BinaryFormatter bf = null;
				FileStream fs = null;

				lock(tb.SyncRoot)
				{
					uLog(whom+" Save "+tb.Count+" items to "+serialFile);

					try
					{
						bf = new Binary.BinaryFormatter();
						fs = new FileStream(serialFile, FileMode.Create);
						bf.Serialize(fs, tb);
					}catch(Exception e)
					{
						try { fs.Close(); }catch{}
						msg = "NG:" + whom + e.ToString();
						this.setValue_fromString(msg, outRes, vt);
						uLogError(msg);
						return true;
					}
					try { fs.Close(); }catch{}
				}

				object outPath = null;
				varType vtDest = varType.error; msg = tStr.get2ndString_igC("O:dest");
				outPath = this.get_varHashkey(msg, out vtDest);
				if (outPath != null) this.setValue_fromString(serialFile, outPath, vtDest);

				this.setValue_fromString("OK:", outRes, vt);
				return true;

			}else if (opMode == 11)
			{
				// [Desirialize]
				varType vt;
				object outRes = null; msg = tStr.get2ndString_igC("O:result"); outRes = this.get_varHashkey(msg, out vt);

				string serialFile = this.get_filenameFullpath(tStr, false);

				this.uLog(whom+" Load "+serialFile+" ...");

				Binary.BinaryFormatter bf = null;
				FileStream fs = null;

				try
				{
					bf = new Binary.BinaryFormatter();
					bf.Binder = new HashTableBinder();
					fs = new FileStream(serialFile, FileMode.Open);
					tb = (Hashtable) bf.Deserialize(fs);
					lock(_hashs.SyncRoot)
					{
						_hashs.Remove(objX);
						_hashs.Add(objX, tb);
					}
				}catch(Exception e)
				{
					try { fs.Close(); }catch{}
					msg = "NG:" + whom + e.ToString();
					this.setValue_fromString(msg, outRes, vt);
					uLogError(msg);
					return true;
				}
				try { fs.Close(); }catch{}


				this.setValue_fromString("OK:", outRes, vt);
				return true;
			}
			return false;
		}

		// restricts loaded tables to the value types the tables hold
		private sealed class HashTableBinder : SerializationBinder
		{
			private static readonly Type[] allowed = { typeof(Hashtable), typeof(object[]), typeof(string), typeof(long), typeof(byte[]), typeof(KjByte) };

			public override Type BindToType(string assemblyName, string typeName)
			{
				Type ty = null;
				try { ty = Type.GetType(typeName + ", " + assemblyName, false); }catch{}
				if (ty != null && Array.IndexOf(allowed, ty) >= 0) return ty;
				throw new SerializationException("type not allowed: " + typeName);
			}
		}

		// [util]

		// get string Suitably from Runtime variable object.
		// In addition, any variable class is also used for key(id) value
		private string toString_fromVarObj(object obj, string def)
		{
			try
			{
				Type ty = obj.GetType();
				if (typeof(string).Equals(ty))
				{
					string str=obj as string; if (str == null) return def;
					return str;
				}
				if (typeof(long).Equals(ty))
				{
					long lng=0; try { lng=(long) obj; }catch { return def;}
					return lng.ToString();
				}
				if (typeof(byte[]).Equals(ty))
				{
					KjByte kb = null; try { kb= new KjByte(obj as byte[]); }catch{ return def;} if (kb == null) return def;
					string str=kb.getAs("UTF-8"); if (str == null) return def;
					return str;
				}
				if (typeof(KjByte).Equals(ty))
				{
					KjByte kb = null; try { kb=obj as KjByte; }catch{ return def;}
					if (kb == null) return def;
					string str=kb.getAs("UTF-8"); if (str == null) return def;
					return str;
				}
			}catch{}
			return def;
		}

		// get string Suitably from Runtime variable object.
		private string toString_fromHashObj(Hashtable tb, object key, string def)
		{
			try
			{
				return toString_fromVarObj(tb[key], def);
			}catch{}
			return def;
		}

		// ===============================
		// id(or name) が hTable であることが前提
		// ===============================

		/// <summary>
		/// <code>
		/// 指定IDの hashtable を破棄
		/// </code>
		/// </summary>
		/// <param name="id">disposeする hash tableのID</param>
		public void hashTable_dispose(object id)
		{
			try
			{ 
				lock (this) { if (_hashs == null) return; }
				lock(_hashs.SyncRoot) { try { _hashs.Remove(id); }catch{} }
			}catch{}
			return;
		}

		/// <summary>
		/// <code>
		/// hash table を汎用objectに入れて登録
		/// </code>
		/// </summary>
		/// <param name="id">挿入対象ID</param>
		/// <param name="tb">挿入する hash table</param>
		public bool hashTable_addTable(object id, Hashtable tb)
		{
			try
			{
				lock (this) { if (_hashs == null) _hashs = new Hashtable(); }
				if (tb == null || id == null) return false;
				lock(_hashs.SyncRoot)
				{
					try { _hashs.Add(id, tb); }catch{return false;}
				}
			}catch{return false;}
			return true;
		}

		/// <summary>
		/// <code>
		/// 指定名(Id)のKey-Valueハッシュテーブルを取得
		/// createNewの指定によっては新規作成する。
		/// 既存はひたすら取得のみ。
		/// </code>
		/// </summary>
		/// <param name="id">対象ID</param>
		/// <param name="createNew">無ければ新規作成</param>
		public Hashtable hashTable_getTable(object id, bool createNew)
		{
			try
			{
				lock (this) { if (_hashs == null) _hashs = new Hashtable(); }
				Hashtable target=null;
				lock(_hashs.SyncRoot)
				{
					try { target = _hashs[id] as Hashtable; }catch{}
				}
				if (target != null) return target;
				if (!createNew) return null;
				target = new Hashtable();
				lock(_hashs.SyncRoot)
				{
					try { _hashs.Add(id, target); }catch{return null;}
				}
				return target;
			}catch{return null;}
		}

		/// <summary>
		/// <code>
		/// [指定ID]ハッシュテーブルに キー-Value 登録
		/// 既存のキーは削除して上書する。
		/// </code>
		/// </summary>
		/// <param name="id">登録先ID</param>
		/// <param name="key">キー</param>
		/// <param name="val">Value</param>
		public bool hashTable_addValue(object id, object key, object val)
		{
			Hashtable tb;
			try
			{
				tb = hashTable_getTable(id, true); if (tb == null) return true;
				lock(tb.SyncRoot)
				{
					if (tb.Contains(key)) tb.Remove(key);
					try { tb.Add(key, val); }catch{return false;}
				}
				return true;
			}catch{return false;}
		}

		/// <summary>
		/// <code>
		/// [指定名(Id)]ハッシュテーブルに [指定内容(Key/Value)]があるか判定
		/// </code>
		/// </summary>
		/// <param name="id">判定するID</param>
		/// <param name="valueMode">true: Value を判定 / false: Key を判定</param>
		/// <param name="key_or_value">判定するKey/Value データ</param>
		/// <returns>存在すれば true 、不存ならば false</returns>
		public bool hashTable_contains(object id, bool valueMode, object key_or_value)
		{
			Hashtable tb;
			try
			{
				tb=hashTable_getTable(id, false);
				if (tb == null) return false;

				lock(tb.SyncRoot)
				{
					if (valueMode)
					{
						if (tb.ContainsValue(key_or_value)) return true;
						
					}else
					{
						try { if (tb.Contains(key_or_value)) return true; }catch{}
					}
					return false;
				}
			}catch{}
			return false;
		}
	}
}
