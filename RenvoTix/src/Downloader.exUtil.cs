/*
 * Implements macro commands that search and edit HTML-like text and fetch an FTP directory
 * listing. Each command reads named arguments from the command's element list, resolves them
 * through the running macro (mother), does its work, and writes results into macro variables.
 * tagFindGetIndex stores its match information in the shared field _tagFindInfo, and
 * tagFindGetValue reads that field, so GetIndex must run first on the same Downloader.
 * deleteElement repeatedly finds matching start tags and cuts either the whole element or only the
 * start tag. ftpList connects, may create a remote directory, lists sizes into a macro hash table
 * and reports OK/NG text.
 */
using System;

namespace RenvoTix
{
	partial class Downloader
	{
		/// <summary>
		/// コマンド書式 : Ex:Util.tagFindGetIndex ( src=VAR, tag=VAR, ...
		/// </summary>
		int comm_tagFindGetIndex(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			// wh is prepended to every log line so messages can be traced to this command and its
			// execution id.
			string wh = "[comm_tagFindGetIndex][Id=" + mother.ExecId + "]";
			mother.uLog(wh + TorveNix.KjString.str_Enter);

			// キャンセルされていないか？
			if (read_IdTable(mother.ExecId) == null)
			{
				// A missing id table entry is treated as cancellation; 3 keeps it apart from
				// argument errors, which return 2.
				mother.uLogError(wh + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string lcv;
			TorveNix.TripleStr comm_element = null;
			// The argument list is parsed only when comm is non-null and useLatter(':') succeeds;
			// otherwise comm_element stays null and the command ends with 2.
			if(comm != null && comm.useLatter(':')){
				comm_element = comm.get_elementValue_bsEsc(true);
			}
			if(comm_element == null){
				mother.uLogError(wh + " ? " + comm.String);
				return 2;
			}

			// Clearing the field first means any argument failure below leaves it null, so a later
			// tagFindGetValue fails with "_tagFindInfo is null" instead of reading an older match.
			_tagFindInfo = null;

			// src=%somevar%
			string src = null;
			lcv = "src";
			// get2ndString_igC gives the raw argument text for the key, or null when absent;
			// getStringValue resolves it through the macro, and because src is required, a failure
			// returns 2.
			lcv = comm_element.get2ndString_igC(lcv);
			if (!mother.getStringValue(lcv, ref src))
			{
				mother.uLogError(wh + " ? src " + comm.String);
				return 2;
			}

			// tag=%somevar%
			string tagName = null;
			lcv = "tag";
			lcv = comm_element.get2ndString_igC(lcv);
			if (!mother.getStringValue(lcv, ref tagName))
			{
				mother.uLogError(wh + " ? tag " + comm.String);
				return 2;
			}
			// The search text becomes a start-tag opening, e.g. tag "input" becomes "<input";
			// Substring(1) recovers the bare name for getTagInner.
			tagName = '<' + tagName;

			// [sPos=%varName%]
			long sPos = 0;
			lcv = "sPos";
			lcv = comm_element.get2ndString_igC(lcv);
			// sPos is optional; when absent it stays 0 and the search starts at the beginning of
			// src.
			if (lcv != null) {
				if (!mother.getLongValue(lcv, ref sPos))
				{
					mother.uLogError(wh + " ? sPos " + comm.String);
					return 2;
				}
			}

			// [name=%somevar%]
			string aName = null;
			lcv = "name";
			lcv = comm_element.get2ndString_igC(lcv);
			if (lcv != null) {
				if (!mother.getStringValue(lcv, ref aName))
				{
					mother.uLogError(wh + " ? name " + comm.String);
					return 2;
				}
				if (aName != null) {
					aName = aName.ToLower();	// to Key name for hash searching
					if (aName.Length < 1) {		// Just in case
						aName = null;
					}
				}
			}

			// [value=%somevar%]
			string aValue = null;
			lcv = "value";
			lcv = comm_element.get2ndString_igC(lcv);
			if (lcv != null) {
				if (!mother.getStringValue(lcv, ref aValue))
				{
					mother.uLogError(wh + " ? value " + comm.String);
					return 2;
				}
			}

			// [igC] なら、大文字小文字比較をしない。
			// [mode=] : "start" or "end" or "equ" or "inc"
			TorveNix.StringUtil.cmpMode cMode = TorveNix.StringUtil.cmpMode.NONE;
			// The igC flag adds the case-insensitive bit, which is combined with exactly one match
			// bit chosen below.
			if(mother.isFlagged(comm_element, "igC"))
				cMode |= TorveNix.StringUtil.cmpMode.igC;

			string mode = null;
			lcv = "mode";
			lcv = comm_element.get2ndString_igC(lcv);
			// With no mode argument the match is exact (EE), and an empty mode string also falls
			// back to "equ". Only the first three characters are checked, ignoring case, so
			// "start", "STArt" and "equal" are all accepted; e.g. "include" gives SW. Any other
			// text returns 2.
			if(lcv == null){
				cMode |= TorveNix.StringUtil.cmpMode.EE;
			}
			else
			{
				if (!mother.getStringValue(lcv, ref mode))
				{
					mother.uLogError(wh + " ? mode " + comm.String);
					return 2;
				}

				if (TorveNix.KjString.isNOZLS(mode))
				{
					mode = "equ";
				}

				if (mode.StartsWith("equ", StringComparison.OrdinalIgnoreCase))
				{
					cMode |= TorveNix.StringUtil.cmpMode.EE;
				}
				else if (mode.StartsWith("sta", StringComparison.OrdinalIgnoreCase))
				{
					cMode |= TorveNix.StringUtil.cmpMode.SE;
				}
				else if (mode.StartsWith("end", StringComparison.OrdinalIgnoreCase))
				{
					cMode |= TorveNix.StringUtil.cmpMode.EW;
				}
				else if (mode.StartsWith("inc", StringComparison.OrdinalIgnoreCase))
				{
					cMode |= TorveNix.StringUtil.cmpMode.SW;
				}
				else
				{
					mother.uLogError(wh + " ? mode " + comm.String);
					return 2;
				}
			}

			mother.uLog(wh + " cMode=" + cMode);

			// findTagByAttribute
			int pos;
			// pos is the index where the matching tag starts, negative when none is found; the
			// match information goes into _tagFindInfo for tagFindGetValue.
			pos = KjTcpIp.webPageFormParams.findTagByAttribute(src, (int)sPos, tagName, aName, aValue, cMode, out _tagFindInfo);

			// %varName%=(int)pos
			object oIndex = null;
			PellaLin.KjMacro.varType tpIndex = PellaLin.KjMacro.varType.unknown;
			// O:index is optional and receives pos even when it is negative, so the macro can test
			// for not-found.
			lcv = "O:index";
			lcv = comm_element.get2ndString_igC(lcv);
			if (lcv != null)
			{
				oIndex = mother.get_varHashkey(lcv, out tpIndex);
			}
			if (oIndex != null)
			{
				mother.setValue_fromLong(pos, oIndex, tpIndex);
			}

			// A not-found result still returns 0; only O:index tells the macro that nothing
			// matched.
			if (pos < 0)
			{
				mother.uLog(wh + " NotFound, sPos=" + sPos + " tagName=" + tagName + " aName=" + aName + " aValue=" + aValue);
			}
			else
			{
				// src から指定タグの内部文字列を抜き出す
				int cPos, ePos;
				string tagInner;
				// cPos and ePos from getTagInner drive the O:outerPrev and O:outerNext outputs
				// below.
				tagInner = KjTcpIp.webPageFormParams.getTagInner(src, pos, tagName.Substring(1), out cPos, out ePos);
				if (tagInner == null)
				{
					// A null inner text becomes "" so O:inner always receives a string.
					tagInner = "";
				}

				// end '>' positon of sTag
				int next = src.IndexOf('>', pos);
				if (next >= 0)
				{
					// positon of tagInner
					next++;
					if (next >= src.Length) {
						next = -1;
					}
				}

				// %varName%=(string)セグメント文字列
				if ((lcv = comm_element.get2ndString_igC("O:sTag")) != null)
				{
					PellaLin.KjMacro.varType tpSTag = PellaLin.KjMacro.varType.unknown;
					object oSTag = mother.get_varHashkey(lcv, out tpSTag);
					string src2 = "";
					// O:sTag gets src from pos up to next, e.g. "<a href=x>"; when next is -1 it
					// gets "".
					if(next > pos){
						src2 = src.Substring(pos, next - pos);
					}
					mother.setValue_fromString(src2, oSTag, tpSTag);
				}

				// O:sTag.NextPos
				if ((lcv = comm_element.get2ndString_igC("O:sTag.NextPos")) != null)
				{
					PellaLin.KjMacro.varType tpSTagNP = PellaLin.KjMacro.varType.unknown;
					object oSTagNP = mother.get_varHashkey(lcv, out tpSTagNP);
					// O:sTag.NextPos receives next as computed above, so it can be -1.
					mother.setValue_fromLong((long)next, oSTagNP, tpSTagNP);
				}

				// %varName%=(string)tagInner
				object oInner = null;
				PellaLin.KjMacro.varType tpInner = PellaLin.KjMacro.varType.unknown;
				lcv = "O:inner";
				lcv = comm_element.get2ndString_igC(lcv);
				if (lcv != null)
				{
					oInner = mother.get_varHashkey(lcv, out tpInner);
				}
				if (oInner != null)
				{
					mother.setValue_fromString(tagInner, oInner, tpInner);
				}

				// O:outerPrev
				object oOuterP = null;
				PellaLin.KjMacro.varType tpOuterP = PellaLin.KjMacro.varType.unknown;
				lcv = "O:outerPrev";
				if ((lcv = comm_element.get2ndString_igC(lcv)) != null)
				{
					oOuterP = mother.get_varHashkey(lcv, out tpOuterP);
				}
				if (oOuterP != null)
				{
					// cPos is moved back to the last '<' before it, and all text before that point
					// is output; a position of 0 or less gives "".
					if (cPos > 0) {
						cPos = src.LastIndexOf('<', cPos - 1);
					}
					if (cPos > 0) {
						lcv = src.Substring(0, cPos);
					}
					else {
						lcv = "";
					}
					mother.setValue_fromString(lcv, oOuterP, tpOuterP);
				}

				// O:outerNext
				object oOuterN = null;
				PellaLin.KjMacro.varType tpOuterN = PellaLin.KjMacro.varType.unknown;
				lcv = "O:outerNext";
				if ((lcv = comm_element.get2ndString_igC(lcv)) != null)
				{
					oOuterN = mother.get_varHashkey(lcv, out tpOuterN);
				}
				if (oOuterN != null)
				{
					// O:outerNext gets all text from ePos to the end; an ePos of 0 or less gives
					// "".
					if (ePos > 0)
					{
						lcv = src.Substring(ePos);
					}
					else
					{
						lcv = "";
					}
					mother.setValue_fromString(lcv, oOuterN, tpOuterN);
				}

				// %varName%=(int)ePos
				object oNextPos = null;
				PellaLin.KjMacro.varType tpNextPos = PellaLin.KjMacro.varType.unknown;
				lcv = "O:nextPos";
				if ((lcv = comm_element.get2ndString_igC(lcv)) != null)
				{
					oNextPos = mother.get_varHashkey(lcv, out tpNextPos);
				}
				if (oNextPos != null)
				{
					// O:nextPos receives ePos exactly as getTagInner reported it.
					mother.setValue_fromLong((long)ePos, oNextPos, tpNextPos);
				}

				mother.uLog(wh + " Got index; " + pos);
			}

			log(wh + TorveNix.KjString.str_End);

			return 0;
		}

		/// <summary>
		/// コマンド書式 : Ex:Util.tagFindGetValue ( name=VAR, O:value=(string) )
		/// </summary>
		int comm_tagFindGetValue(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			string wh = "[comm_tagFindGetValue][Id=" + mother.ExecId + "]";

			mother.uLog(wh + TorveNix.KjString.str_Enter);

			// キャンセルされていないか？
			if (read_IdTable(mother.ExecId) == null)
			{
				mother.uLogError(wh + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string lcv;
			TorveNix.TripleStr comm_element = null;
			if (comm != null && comm.useLatter(':')){
				comm_element = comm.get_elementValue_bsEsc(true);
			}
			if(comm_element == null){
				mother.uLogError(wh + " ? " + comm.String);
				return 2;
			}

			// This command only reads the match kept by the last tagFindGetIndex; without one it
			// returns 2.
			if (_tagFindInfo == null)
			{
				mother.uLogError(wh + " _tagFindInfo is null");
				return 2;
			}

			// name=%somevar%
			string name = null;
			lcv = "name";
			lcv = comm_element.get2ndString_igC(lcv);
			// An unresolvable name becomes null, and the null-or-empty check below then rejects it
			// with 2.
			if (!mother.getStringValue(lcv, ref name))
			{
				name = null;
			}
			if (TorveNix.KjString.isNOZLS(name))
			{
				mother.uLogError(wh + " ? name " + comm.String);
				return 2;
			}
			// Lowercased the same way as the name argument of tagFindGetIndex, so both sides use
			// the same key form.
			name = name.ToLower();

			// [O:value=(Out)%somevar%]
			object oValue = null;
			PellaLin.KjMacro.varType tpValue = PellaLin.KjMacro.varType.unknown;
			lcv = "O:value";
			lcv = comm_element.get2ndString_igC(lcv);
			if (lcv != null)
			{
				oValue = mother.get_varHashkey(lcv, out tpValue);
			}
			// O:value is required because the looked-up value has nowhere else to go.
			if (oValue == null)
			{
				mother.uLogError(wh + " ? O:value");
				return 2;
			}

			// Reads the value stored under name in the match information kept by tagFindGetIndex.
			string gotValue = _tagFindInfo.getV1_nMssC(name, "");
			mother.uLog(wh + " Got aValue; " + gotValue);

			// Output
			bool rslt = mother.setValue_fromString(gotValue, oValue, tpValue);

			// The setValue result only changes the log text; the command returns 0 either way.
			if (rslt) {
				lcv = "OK:";
			}
			else {
				lcv = "NG:";
			}
			log(wh + lcv);

			return 0;
		}

		#region Ex:Util.delElement, Ex:Util.delElement.Single

		/// <summary>
		/// コマンド書式 : Ex:Util.delElement ( src=VAR, tag=VAR, ...
		/// </summary>
		int comm_deleteElement(PellaLin.KjMacro mother, TorveNix.KjString comm, bool singleMode)
		{
			string wh = "[comm_deleteElement][Id=" + mother.ExecId + "]";

			try
			{
				mother.uLog(wh + " Enter, singleMode=" + singleMode);

				string lcv;
				TorveNix.TripleStr comm_element;
				object oRslt = null;
				PellaLin.KjMacro.varType tpRslt = PellaLin.KjMacro.varType.unknown;
				// get_hkey_rslt supplies comm_element and the result variable; any nonzero code it
				// returns ends the command with that code.
				int rslt = get_hkey_rslt(mother, comm, wh, out comm_element, out oRslt, out tpRslt);
				if (rslt != 0)
				{
					return rslt;
				}

				// Args:

				// src=%somevar%
				string src = null;
				lcv = "src";
				lcv = comm_element.get2ndString_igC(lcv);
				if (!mother.getStringValue(lcv, ref src))
				{
					mother.uLogError(wh + " ? src " + comm.String);
					return 2;
				}

				// tag=%somevar%
				string tagName = null;
				lcv = "tag";
				lcv = comm_element.get2ndString_igC(lcv);
				// tag is kept bare here; "<" is added for each search and the same name forms the
				// closing tag "</tag>".
				if (!mother.getStringValue(lcv, ref tagName))
				{
					mother.uLogError(wh + " ? tag " + comm.String);
					return 2;
				}

				// [sPos=%varName%]
				long sPos = 0;
				lcv = "sPos";
				lcv = comm_element.get2ndString_igC(lcv);
				if (lcv != null)
				{
					if (!mother.getLongValue(lcv, ref sPos))
					{
						mother.uLogError(wh + " ? sPos " + comm.String);
						return 2;
					}
				}

				// [name=%somevar%]
				string aName = null;
				lcv = "name";
				lcv = comm_element.get2ndString_igC(lcv);
				if (lcv != null)
				{
					if (!mother.getStringValue(lcv, ref aName))
					{
						mother.uLogError(wh + " ? name " + comm.String);
						return 2;
					}
					if (aName != null)
					{
						aName = aName.ToLower();
						if (aName.Length < 1)
						{
							aName = null;
						}
					}
				}

				// [value=%somevar%]
				string aValue = null;
				lcv = "value";
				lcv = comm_element.get2ndString_igC(lcv);
				if (lcv != null)
				{
					if (!mother.getStringValue(lcv, ref aValue))
					{
						mother.uLogError(wh + " ? value " + comm.String);
						return 2;
					}
				}

				// [igC] なら、大文字小文字比較をしない。
				// [mode=] : "start" or "end" or "equ" or "inc"
				TorveNix.StringUtil.cmpMode cMode = TorveNix.StringUtil.cmpMode.NONE;
				// The igC and mode rules are the same as in tagFindGetIndex: no mode means exact
				// match, unknown mode returns 2.
				if(mother.isFlagged(comm_element, "igC"))
					cMode |= TorveNix.StringUtil.cmpMode.igC;

				string mode = null;
				lcv = "mode";
				lcv = comm_element.get2ndString_igC(lcv);
				if(lcv == null){
					cMode |= TorveNix.StringUtil.cmpMode.EE;
				}
				else
				{
					if (!mother.getStringValue(lcv, ref mode))
					{
						mother.uLogError(wh + " ? mode " + comm.String);
						return 2;
					}

					if (TorveNix.KjString.isNOZLS(mode))
					{
						mode = "equ";
					}

					if (mode.StartsWith("equ", StringComparison.OrdinalIgnoreCase))
					{
						cMode |= TorveNix.StringUtil.cmpMode.EE;
					}
					else if (mode.StartsWith("sta", StringComparison.OrdinalIgnoreCase))
					{
						cMode |= TorveNix.StringUtil.cmpMode.SE;
					}
					else if (mode.StartsWith("end", StringComparison.OrdinalIgnoreCase))
					{
						cMode |= TorveNix.StringUtil.cmpMode.EW;
					}
					else if (mode.StartsWith("inc", StringComparison.OrdinalIgnoreCase))
					{
						cMode |= TorveNix.StringUtil.cmpMode.SW;
					}
					else
					{
						mother.uLogError(wh + " ? mode " + comm.String);
						return 2;
					}
				}

				mother.uLog(wh + " cMode=" + cMode);

				bool once = false;
				// With Once, processing stops after the first deletion instead of deleting every
				// match.
				if (mother.isFlagged(comm_element, "Once"))
				{
					once = true;
				}

				object oText = null;
				PellaLin.KjMacro.varType tpText = PellaLin.KjMacro.varType.unknown;
				lcv = "O:text";
				lcv = comm_element.get2ndString_igC( lcv);
				if (lcv != null)
				{
					oText = mother.get_varHashkey(lcv, out tpText);
				}
				// O:text is required; it receives the edited src on every normal exit, but not on
				// argument errors or exceptions.
				if (oText == null)
				{
					mother.uLogError(wh + " ? O:text=");
					return 2;
				}

				int pos, eTag_next;
				TorveNix.SSSutil tagFindInfo;

				// singleMode false cuts whole elements from the start tag through the closing tag;
				// singleMode true cuts only start tags.
				if (!singleMode)
				{
					for (;;)
					{
						// findTagByAttribute
						tagFindInfo = null;
						// Each search starts again from the unchanged sPos on the shortened src,
						// so text that shifts back into place after a cut is searched again; the
						// loop ends only when nothing matches or an early exit is taken.
						pos = KjTcpIp.webPageFormParams.findTagByAttribute(src, (int)sPos, "<" + tagName, aName, aValue, cMode, out tagFindInfo);
						if (pos < 0)
						{
							// 指定属性を持つタグがaName/aValueで見つからないので終了
							mother.uLog(wh + " All sTag Deleted, sPos=" + sPos + " tagName=" + tagName + " aName=" + aName + " aValue=" + aValue);
							mother.setValue_fromString(src, oText, tpText);	// done
							mother.uLog(wh + TorveNix.KjString.str_End);
							return 0;
						}

						// end '>' positon of sTag
						eTag_next = src.IndexOf('>', pos);
						if (eTag_next < 0)
						{
							// Just in case
							mother.uLogError(wh + " sTag's '>' NotFound, sPos=" + sPos + " tagName=" + tagName + " aName=" + aName + " aValue=" + aValue);
							mother.setValue_fromString(src, oText, tpText);	// done
							log(wh + TorveNix.KjString.str_End);
							return 0;
						}

						// positon of tagInner
						eTag_next++;
						// A start tag that ends the text leaves no room for a closing tag, so src
						// is returned as it is.
						if (eTag_next >= src.Length)
						{
							// Just in case
							mother.uLogError(wh + " eTag NotFound (1)");
							mother.setValue_fromString(src, oText, tpText);	// done
							log(wh + TorveNix.KjString.str_End);
							return 0;
						}

						// scan for eTag
						string eTag = "</" + tagName + ">";
						// The first "</tag>" after the start tag is taken, ignoring case; with
						// nested same-name tags, e.g. "<div a><div></div></div>", the cut ends at
						// the first "</div>".
						int eTag_st = src.IndexOf(eTag, eTag_next, StringComparison.OrdinalIgnoreCase);
						if (eTag_st < 0)
						{
							// Just in case
							mother.uLogError(wh + " eTag NotFound (2)");
							mother.setValue_fromString(src, oText, tpText);	// done
							log(wh + TorveNix.KjString.str_End);
							return 0;
						}
						// eTag_next now points just past the closing tag.
						eTag_next = eTag_st + eTag.Length;

						// src's tail
						string tail;
						if (eTag_next < src.Length)
						{
							tail = src.Substring(eTag_next);
						}
						else
						{
							tail = "";
						}

						// src's element cut
						src = src.Substring(0, pos) + tail;

						// log
						mother.uLog(wh + " Delete Element, " + pos + "～" + (eTag_next - 1));

						if (once)
						{
							// result output
							mother.setValue_fromString(src, oText, tpText);
							mother.uLog(wh + TorveNix.KjString.str_End);
							return 0;
						}
					}
				}

				// single mode
				for(;;)
				{
					// aName/aValue に該当する sTag があったら、その sTag だけを削除する。
					tagFindInfo = null;
					// Same search as above, but only the start tag is removed and the element's
					// content stays.
					pos = KjTcpIp.webPageFormParams.findTagByAttribute(src, (int)sPos, "<" + tagName, aName, aValue, cMode, out tagFindInfo);
					if (pos < 0)
					{
						// 指定属性を持つタグがaName/aValueで見つからないので復帰
						mother.uLog(wh + " All sTag Deleted, sPos=" + sPos + " tagName=" + tagName + " aName=" + aName + " aValue=" + aValue);
						mother.setValue_fromString(src, oText, tpText);	// done
						mother.uLog(wh + TorveNix.KjString.str_End);
						return 0;
					}

					eTag_next = src.IndexOf('>', pos);
					if (eTag_next < 0)
					{
						// Just in case
						mother.uLogError(wh + " sTag's '>' NotFound, sPos=" + sPos + " tagName=" + tagName + " aName=" + aName + " aValue=" + aValue);
						mother.setValue_fromString(src, oText, tpText);	// done
						log(wh + TorveNix.KjString.str_End);
						return 0;
					}
					eTag_next++;
					// When the start tag ends the text, src is just cut off at pos and returned.
					if (eTag_next >= src.Length)
					{
						src = src.Substring(0, pos);
						mother.setValue_fromString(src, oText, tpText);	// done
						mother.uLog(wh + TorveNix.KjString.str_End);
						return 0;
					}
					string tail = src.Substring(eTag_next);
					// Example: src "a<br x>b" with pos 1 finds '>' at 6, eTag_next is 7, and src
					// becomes "ab".
					src = src.Substring(0, pos) + tail;
					mother.uLog(wh + " Delete Single Tag, " + pos + "～" + (eTag_next - 1));

					if (once)
					{
						// result output
						mother.setValue_fromString(src, oText, tpText);
						mother.uLog(wh + TorveNix.KjString.str_End);
						return 0;
					}
				}
			}
			catch (Exception err)
			{
				// Any exception is logged and returns 2 without writing O:text.
				mother.uLogError(wh + err.ToString());
				return 2;
			}
		}
		#endregion Ex:Util.delElement, Ex:Util.delElement.Single

		#region Ex:Util.ftpList

		int comm_ftpList(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			string wh = "[comm_ftpList][Id=" + mother.ExecId + "]";

			try
			{
				mother.uLog(wh + TorveNix.KjString.str_Enter);

				string lcv;
				TorveNix.TripleStr comm_element;
				object oRslt = null;
				PellaLin.KjMacro.varType tpRslt = PellaLin.KjMacro.varType.unknown;
				int rslt = get_hkey_rslt(mother, comm, wh, out comm_element, out oRslt, out tpRslt);
				if (rslt != 0)
				{
					return rslt;
				}

				// Args:
				// "server"
				string server = null;
				lcv = "server";
				lcv = comm_element.get2ndString_igC(lcv);
				// server, user and passw are all required; each missing one returns 2.
				if (!mother.getStringValue(lcv, ref server))
				{
					mother.uLogError(wh + " ? server " + comm.String);
					return 2;
				}

				// "user"
				string user = null;
				lcv = "user";
				lcv = comm_element.get2ndString_igC(lcv);
				if (!mother.getStringValue(lcv, ref user))
				{
					mother.uLogError(wh + " ? user " + comm.String);
					return 2;
				}

				// "passw"
				string passw = null;
				lcv = "passw";
				lcv = comm_element.get2ndString_igC(lcv);
				if (!mother.getStringValue(lcv, ref passw))
				{
					mother.uLogError(wh + " ? passw " + comm.String);
					return 2;
				}

				// "enc"
				string enc = mother.getStrValue(comm_element, "enc");
				// An empty or missing enc falls back to "UTF-8" before being passed to the Ftp
				// object.
				if (TorveNix.KjString.isNOZLS(enc))
				{
					enc = "UTF-8";
				}

				// "HashTable Id"
				PellaLin.KjMacro.varKind tpHashTableId;
				// hashTable.Id is required; hashTable_dispose is called on it before any FTP work,
				// and on success the listing is added with hashTable_addTable.
				object oHashTableId = mother.getObjectValue(comm_element, "hashTable.Id", out tpHashTableId);
				if (oHashTableId == null)
				{
					mother.uLogError(wh + " ? hashTable.Id , " + comm.String);
					return 2;
				}
				mother.hashTable_dispose(oHashTableId);

				// "hashTable.regex"
				string hashTableRegex = mother.getStrValue(comm_element, "hashTable.regex");

				// "rDir"
				string rDir = mother.getStrValue(comm_element, "rDir");

				// "rDir base directory"
				string rDir_base = mother.getStrValue(comm_element, "rDir.base");

				// "size column position & len"
				long pos_size = 4;
				lcv = "pos.size";
				lcv = comm_element.get2ndString_igC(lcv);
				// pos.size and pos.filename fall back to 4 and 0 when missing or unresolvable;
				// both are passed to getSizeList as column positions.
				if (!mother.getLongValue(lcv, ref pos_size))
				{
					pos_size = 4;
				}

				// "file name" Column position
				long pos_filename = 0;
				lcv = "pos.filename";
				lcv = comm_element.get2ndString_igC(lcv);
				if (!mother.getLongValue(lcv, ref pos_filename))
				{
					pos_filename = 0;
				}

				bool useShortName = false;
				if (mother.isFlagged(comm_element, "hashTable.shortName"))
				{
					useShortName = true;
				}

				// Passive mode is used unless the no-pasv flag is given.
				bool usePasvMode = true;
				if (mother.isFlagged(comm_element, "no-pasv"))
				{
					usePasvMode = false;
				}

				// FTP Object
				KjTcpIp.Ftp ftpObj = new KjTcpIp.Ftp(
					mother.ExecId, server, user, passw, enc
				);
				ftpObj.log = _log;
				ftpObj.NoticeDLG = new KjTcpIp.Ftp.NoticeStateDelegate(dlg_FtpTxNotice);
				ftpObj.SizeByList = true;

				// Connect
				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:Ftp.List", "Connecting... server=" + server + ", user=" + user);
				int ra;
				// A negative Connect code is reported through the result variable as NG text and
				// the command still returns 0; FTP failures never use the return code.
				if ((ra = ftpObj.Connect()) < 0)
				{
					lcv = "NG: ftp.Connect() returned " + ra;
					mother.uLogError(
						wh + lcv
					);
					ftpObj.Disconnect();
					lcv = TorveNix.KjString.NG_PREFIX
						+ " FTPサーバに接続できません (Code=" + ra + ")。Host=" + server + " User=" + user;
					mother.setValue_fromString(lcv, oRslt, tpRslt);	// done
					return 0;
				}

				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:Ftp.List", "Connected. server=" + server + ", user=" + user);
				// Command "TYPE I"
				lcv = ftpObj.setBinMode();
				// setBinMode returns reply text, and text starting with NG_PREFIX means failure.
				if (lcv.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					ftpObj.Disconnect();
					lcv = TorveNix.KjString.NG_PREFIX
						+ "TypeI: FTPサーバ「" + server + "」に接続できましたが、コマンド送信ができません。"
						+ lcv;
					mother.uLogError(wh + lcv);
					mother.setValue_fromString(lcv, oRslt, tpRslt);	// done
					return 0;
				}

				// Core:
				// Command "XPWD" and check XPWD
				string xpwd_ = null;
				lcv = ftpObj.Xpwd();
				// The XPWD reply is stored in O:Xpwd. Each of the while loops here runs at most
				// once, with break as an early exit; the path is the text between the first two
				// double quotes, e.g. a reply containing "\"/pub\"" gives /pub.
				mother.setValue_fromString(comm_element, "O:Xpwd", lcv);
				while (lcv.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal))
				{
					TorveNix.KjString k = new TorveNix.KjString(lcv);
					if (!k.Divide("\"", null)) {
						break;
					}
					k.useLatter();
					if (!k.Divide("\"", null))
					{
						break;
					}
					k.useFormer();
					xpwd_ = k.String;
					break;
				}
				mother.uLog(wh + " XPWD is: \"" + xpwd_ + "\"");

				// rDir.base "(XPWD)" is replaced by the parsed directory, or by null when none was
				// parsed or it is "/"; any other base is kept as given.
				while (rDir_base != null)
				{
					if (!rDir_base.Equals("(XPWD)", StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
					if (xpwd_ == null)
					{
						rDir_base = null;
						break;
					}
					if (xpwd_.Equals("/", StringComparison.Ordinal))
					{
						rDir_base = null;
						break;
					}
					rDir_base = xpwd_;
					break;
				}

				if (rDir != null)
				{
					char[] sepA = { '/' };
					// rDir is split on '/' with empty parts dropped, e.g. "/a//b/" gives "a" and
					// "b", which createDir creates under rDir_base.
					string[] rDir_names = rDir.Split(sepA, StringSplitOptions.RemoveEmptyEntries);
					lcv = ftpObj.createDir(rDir_base, rDir_names);
					if (lcv.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						ftpObj.Disconnect();
						lcv = "NG:MKD: FTPサーバ「" + server + "」に接続できましたが、\""
							+ rDir + "\" を作成できません。"
							+ lcv;
						mother.uLogError(wh + lcv);
						mother.setValue_fromString(lcv, oRslt, tpRslt);	// done
						return 0;
					}
				}

				// connectName_DirDir joins base and rDir into the directory that is listed.
				string rDirFull = ftpObj.connectName_DirDir(rDir_base, rDir);

				string reply;
				string errorInfo;
				// getSizeList returns null on failure and describes the reason in errorInfo.
				System.Collections.Hashtable ht = ftpObj.getSizeList(
					usePasvMode,
					rDirFull,
					useShortName,
					hashTableRegex,
					40,
					out reply,
					out errorInfo,
					(int)pos_size,
					(int)pos_filename
				);

				// The connection is closed right after listing, before any results are written to
				// the macro.
				ftpObj.Disconnect();

				// LIST 結果
				mother.uLog(wh + " LIST reply:\r\n" + reply);
				mother.setValue_fromString(comm_element, "O:reply", reply);

				// 一覧取得失敗
				if (ht == null)
				{
					// errorInfoが nullか""ならば
					if (TorveNix.KjString.isNOZLS(errorInfo))
					{
						// An empty errorInfo is replaced with NG_PREFIX so the logged and returned
						// NG text is never blank.
						errorInfo = TorveNix.KjString.NG_PREFIX;
					}
					mother.uLogError(wh + " getSizeList() returned null, errorInfo=" + errorInfo);
				}

				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:Ftp.List", "Closed. server=" + server + ", user=" + user);

				// "hashTable Register OK/NG"
				lcv = "LIST: server=\"" + server + "\", user=\"" + user + "\", dir=" + rDirFull;
				// The result starts with OK only when a table was returned and hashTable_addTable
				// accepted it.
				if (ht != null)
				{
					if (!mother.hashTable_addTable(oHashTableId, ht))
					{
						lcv = TorveNix.KjString.NG_PREFIX + lcv + " , hashTable_addTable() returned false";
					}
					else
					{
						lcv = TorveNix.KjString.OK_PREFIX + lcv;
					}
				}
				else
				{
					lcv = TorveNix.KjString.NG_PREFIX + lcv + " , " + errorInfo;
				}

				mother.setValue_fromString(lcv, oRslt, tpRslt);	// 処理結果

				return 0;
			}
			catch (Exception err)
			{
				// Exceptions are logged with eLog and return 2, and no result text is written.
				eLog(wh + err.ToString());
				return 2;
			}
		}
		#endregion Ex:Util.ftpList
	}
}
