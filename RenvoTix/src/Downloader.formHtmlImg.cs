/*
 * Macro commands that parse a command's tag list, read inputs from the calling macro's variables
 * and write results back into output variables named by "O:" tags. Most commands first check that
 * the macro's ExecId is still in the id table and return 3 if it is not, treating the run as
 * canceled. Return code 2 means missing or bad parameters, or in the image commands a caught
 * exception. Return code 0 means the command ran, and its outcome is reported as an OK: or NG:
 * string in the result variable when one is given. The form commands depend on the shared field
 * _fp being set, and the image commands read files through KjGraphics and System.Drawing.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using PellaLin;
using KjTcpIp;

namespace RenvoTix
{
	internal partial class Downloader
	{
		/// <summary>
		/// Builds a multipart/form-data body from _fp and stores it in the binary variable named by
		/// O:PostData. The content type goes to O:cType and the outcome string goes to O:result.
		/// </summary>
		private int comm_formAnalyserGetMultipartFormData(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_formAnalyserGetMultipartFormData][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			// An ExecId missing from the id table means the run was canceled, so the command stops
			// with 3 before touching any variables.
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			// Tags are parsed only when the command has a ':' part; a command without one ends
			// with return 2 below.
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			string valuename;
			string encType = null;
			// The encType tag is resolved through command_set_var, so it may name a variable or
			// give a literal; only its string output is used.
			string encTypeStr = tags.get2ndString_igC("encType");
			if (encTypeStr != null) {
				long iL;
				byte[] baU;
				mother.command_set_var(encTypeStr, out iL, out encType, out baU);
			}
			// An empty encType is turned into null, so _fp receives null rather than an empty
			// string.
			if (encType != null && encType.Length < 1) encType = null;
			
			// The mask starts as int.MinValue and keeps that value when the O: tag is absent,
			// because get_varHashkey is then never called.
			KjMacro.varType o_postData_mask = unchecked((KjMacro.varType)int.MinValue);
			object o_postData = null;
			if ((valuename = tags.get2ndString_igC("O:PostData")) != null) {
				o_postData = mother.get_varHashkey(valuename, out o_postData_mask);
			}
			if (o_postData == null) {
				mother.uLogError(prefix + " ? O:PostData");
				return(2);
			}
			// Every bit of vt_Bin must be present in the variable's type, so a string or numeric
			// output variable is rejected with 2.
			if (((uint)o_postData_mask & (uint)KjMacro.varType.vt_Bin) != (uint)KjMacro.varType.vt_Bin) {
				mother.uLogError(prefix + " ?  Not bin[] nor binl[], O:PostData");
				return(2);
			}
			object o_result = null;
			KjMacro.varType o_result_mask = unchecked((KjMacro.varType)int.MinValue);
			if ((valuename = tags.get2ndString_igC("O:result")) != null) {
				o_result = mother.get_varHashkey(valuename, out o_result_mask);
			}
			object o_cType = null;
			KjMacro.varType o_cType_mask = unchecked((KjMacro.varType)int.MinValue);
			if ((valuename = tags.get2ndString_igC("O:cType")) != null) {
				o_cType = mother.get_varHashkey(valuename, out o_cType_mask);
			}
			
			// A missing _fp is reported through O:result and returns 0, not 2, because the
			// parameters themselves were valid.
			if (_fp == null) {
				mother.setValue_fromString("NG: Null Instance", o_result, o_result_mask);
				mother.uLogError(prefix + " _fp is null");
				return(0);
			}
			
			string cType;
			KjByte postData = _fp.get_postData_multipartFormData(encType, out cType);
			
			// An empty body counts as a failure, and the NG text is written both to O:result and
			// to the error log.
			if (postData.Length < 1) {
				valuename = KjString.NG_PREFIX + " empty";
				mother.setValue_fromString(valuename, o_result, o_result_mask);
				mother.uLogError(prefix + valuename);
				return(0);
			}
			mother.uLog(prefix + " Got multipart/form-data; " + postData.Length + "[bytes], cType=" + cType);
			
			// A failure to store the content type is only logged; the body is still stored and can
			// still report OK:.
			if (!mother.setValue_fromString(cType, o_cType, o_cType_mask)) {
				mother.uLogError(prefix + " cType couldnot be set, ctype_typ=" + o_cType_mask.ToString());
			}
			
			// The OK:/NG: result depends only on whether the binary store into O:PostData
			// succeeded.
			if (mother.setValue_fromBinary(o_postData_mask, o_postData, postData.Byte)) {
				valuename = "OK:";
			} else {
				valuename = "NG:";
			}
			
			mother.setValue_fromString(valuename, o_result, o_result_mask);
			log(prefix + valuename);
			
			return(0);
		}
		
		/// <summary>
		/// Joins the "base" and "next" URLs with HttpAccess.createURL and stores the combined URL
		/// in O:url if that tag is given. A null or empty base or next returns 2 without an error
		/// log line.
		/// </summary>
		private int comm_urlCombine(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_urlCombine][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			string base_url = mother.getStrValue(tags, "base");
			if (KjString.isNOZLS(base_url)) return(2);
			
			string next_url = mother.getStrValue(tags, "next");
			if (KjString.isNOZLS(next_url)) return(2);
			
			log(prefix + " base=" + base_url + " next=" + next_url);
			string url = HttpAccess.createURL(base_url, next_url);
			
			string valueName;
			
			if ((valueName = tags.get2ndString_igC("O:url")) != null) {
				KjMacro.varType o_mask = unchecked((KjMacro.varType)int.MinValue);
				object o = mother.get_varHashkey(valueName, out o_mask);
				mother.setValue_fromString(url, o, o_mask);
			}
			
			return(0);
		}

		/// <summary>
		/// Looks up the stored id and password for "key" via SetPassw.getPassw and writes them to
		/// O:id and O:passw. The lookup's outcome shows only in those values and the log, because
		/// the command returns 0 once the key is valid.
		/// </summary>
		private int comm_readPassw(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_readPassw][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			string key= mother.getStrValue(tags, "key");
			if (KjString.isNOZLS(key)) return(2);
			
			// Only the key is logged, not the values that are read.
			log(prefix + " key=" + key);
			
			string[] ret2 = SetPassw.getPassw(key, _env.Reg);
			
			// A null id means getPassw failed and element 1 holds its error text. That text is
			// logged and then blanked, so it never lands in O:passw.
			if (ret2[0] == null) {
				mother.uLogError(prefix + " getPassw() error, " + ret2[1]);
				ret2[1] = "";
			}
			
			string valueName;
			if ((valueName = tags.get2ndString_igC("O:id")) != null) {
				KjMacro.varType o_mask = unchecked((KjMacro.varType)int.MinValue);
				object o = mother.get_varHashkey(valueName, out o_mask);
				mother.setValue_fromString(ret2[0], o, o_mask);
			}
			
			if ((valueName = tags.get2ndString_igC("O:passw")) != null) {
				KjMacro.varType o_mask = unchecked((KjMacro.varType)int.MinValue);
				object o = mother.get_varHashkey(valueName, out o_mask);
				mother.setValue_fromString(ret2[1], o, o_mask);
			}
			
			return(0);
		}

		/// <summary>
		/// Stores an id and password under "key" via SetPassw.setPassw. All three values must be
		/// non-empty or the command returns 2.
		/// </summary>
		private int comm_setPassw(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_setPassw][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			string key= mother.getStrValue(tags, "key");
			if (KjString.isNOZLS(key)) return(2);
			string id = mother.getStrValue(tags, "id");
			if (KjString.isNOZLS(id)) return(2);
			string passw = mother.getStrValue(tags, "passw");
			if (KjString.isNOZLS(passw)) return(2);

			// The password is left out of the log line.
			log(prefix + " key=" + key + " id=" + id);
			
			string ret2 = SetPassw.setPassw(key, _env.Reg, id, passw);
			// setPassw reports failure as a string starting with "NG:", which is turned into
			// return 2.
			if (ret2.StartsWith("NG:")) {
				mother.uLogError(prefix + " setPassw() error, " + ret2);
				return(2);
			}
			
			return(0);
		}
		
		/// <summary>
		/// Finds the index of a form in the HTML source "src" whose attribute "name" has "value",
		/// and stores that index as a long in O:index. Here the OK:/NG: outcome is only logged,
		/// since this command has no O:result.
		/// </summary>
		private int comm_formAnalyserFindFormByAttribute(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_formAnalyserFindFormByAttribute][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}

			string valueName;
			
			string html_src = null;
			valueName = tags.get2ndString_igC("src");
			// getStringValue returning false ends the command with 2. The same rule applies to
			// name and value below.
			if (!mother.getStringValue(valueName, ref html_src)) {
				mother.uLogError(prefix + " ? src " + comm.String);
				return(2);
			}
			
			string attribName = null;
			valueName = tags.get2ndString_igC("name");
			if (!mother.getStringValue(valueName, ref attribName)) {
				mother.uLogError(prefix + " ? name " + comm.String);
				return(2);
			}
			if (attribName != null) {
				// The attribute name is lower-cased before the search; the value keeps its case.
				attribName = attribName.ToLower();
			}
			
			string attrib_value = null;
			valueName = tags.get2ndString_igC("value");
			if (!mother.getStringValue(valueName, ref attrib_value)) {
				mother.uLogError(prefix + " ? value " + comm.String);
				return(2);
			}
			
			object o_index = null;
			KjMacro.varType o_index_mask = unchecked((KjMacro.varType)int.MinValue);
			if ((valueName = tags.get2ndString_igC("O:index")) != null) {
				o_index = mother.get_varHashkey(valueName, out o_index_mask);
			}
			// O:index is required, unlike the optional outputs of other commands, because the
			// index is this command's only output.
			if (o_index == null) {
				mother.uLogError(prefix + " ? O:index");
				return(2);
			}
			
			int find_index = webPageFormParams.findFormByAttribute(html_src, attribName, attrib_value);
			
			mother.uLog(prefix + " Got index; " + find_index);
			
			if (mother.setValue_fromLong(find_index, o_index, o_index_mask)) {
				valueName = "OK:";
			} else {
				valueName = "NG:";
			}
			
			log(prefix + valueName);
			return(0);
		}
		
		/// <summary>
		/// Asks _fp for the form's URL with its parameters URL-encoded, as for a GET submission,
		/// and stores it in the required O:url. The outcome goes to the optional O:result.
		/// </summary>
		private int comm_formAnalyserGetGetMethodUrl(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_formAnalyserGetGetMethodUrl][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			
			string encType = mother.getStrValue(tags, "encType");
			// An empty encType is passed to _fp as null, as in the multipart command.
			if (encType != null && encType.Length < 1) encType = null;
			
			string valueName;
			
			object o_url = null;
			KjMacro.varType o_url_mask = unchecked((KjMacro.varType)int.MinValue);
			if ((valueName = tags.get2ndString_igC("O:url")) != null) {
				o_url = mother.get_varHashkey(valueName, out o_url_mask);
			}
			if (o_url == null) {
				mother.uLogError(prefix + " ? O:url");
				return(2);
			}
			
			object o_result = null;
			KjMacro.varType o_result_mask = unchecked((KjMacro.varType)int.MinValue);
			if ((valueName = tags.get2ndString_igC("O:result")) != null) {
				o_result = mother.get_varHashkey(valueName, out o_result_mask);
			}
			
			if (_fp == null) {
				mother.setValue_fromString("NG: Null Instance", o_result, o_result_mask);
				mother.uLogError(prefix + " _fp is null");
				return(0);
			}
			
			valueName = _fp.getUrl_withUrlencodedParams(encType);
			
			// A null or empty URL from _fp is reported as NG through O:result with return 0.
			if (KjString.isNOZLS(valueName)) {
				valueName = "NG: empty";
				mother.setValue_fromString(valueName, o_result, o_result_mask);
				mother.uLogError(prefix + valueName);
				return(0);
			}
			
			mother.uLog(prefix + " Got Url-Encoded; " + valueName);
			if (mother.setValue_fromString(valueName, o_url, o_url_mask)) {
				valueName = "OK:";
			} else {
				// When storing into O:url fails, the result string carries the URL after the NG
				// prefix so that it is not lost.
				valueName = KjString.NG_PREFIX + valueName;
			}
			mother.setValue_fromString(valueName, o_result, o_result_mask);
			log(prefix + valueName);
			
			return(0);
		}
		
		
		/// <summary>
		/// Removes HTML tags from the string in "src" with KjMacroEx.clearHtmlTags and writes the
		/// text to O:text if given. A missing or empty src returns 2 without logging.
		/// </summary>
		private int comm_clearHtmlTags(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_clearHtmlTags][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			
			string valueName;
			
			valueName = tags.get2ndString_igC("src");
			string src = null;
			if (!mother.getStringValue(valueName, ref src)) {
				return(2);
			}
			if (KjString.isNOZLS(src)) return(2);
			src = KjMacroExNs.KjMacroEx.clearHtmlTags(src);
			
			if ((valueName = tags.get2ndString_igC("O:text")) != null) {
				KjMacro.varType o_text_mask = unchecked((KjMacro.varType)int.MinValue);
				object o_text = mother.get_varHashkey(valueName, out o_text_mask);
				mother.setValue_fromString(src, o_text, o_text_mask);
			}
			
			return(0);
		}
		
		
		/// <summary>
		/// Converts HTML meta sequences in "src" with HttpAccess.convHtmlmetaToString. When the
		/// "entity" flag is set, it applies webPageFormParams.convFromHtmlMetaToChar as a second
		/// pass, then writes the text to O:text.
		/// </summary>
		private int comm_html_convMetaToString(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_html_convMetaToString][Id=" + mother.ExecId + "]";
			mother.uLog(prefix + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
				return(3);
			}
			TripleStr tags = null;
			if (comm != null && comm.useLatter(':')) {
				tags = comm.get_elementValue_bsEsc(true);
			}
			if (tags == null) {
				mother.uLogError(prefix + " ? " + comm.String);
				return(2);
			}
			
			string valueName;
			
			valueName = tags.get2ndString_igC("src");
			string src = null;
			if (!mother.getStringValue(valueName, ref src)) {
				return(2);
			}
			if (KjString.isNOZLS(src)) {
				return(2);
			}
			
			// This logs the tag's variable name, not the source text; the converted text is logged
			// below.
			mother.uLog(prefix + " src=" + valueName);
			
			src = HttpAccess.convHtmlmetaToString(src);
			
			// The entity pass runs after the first conversion, so it sees text already changed by
			// convHtmlmetaToString.
			if (mother.isFlagged(tags, "entity")) {
				src = webPageFormParams.convFromHtmlMetaToChar(src);
			}
			mother.uLog(prefix + " converted=" + src);
			
			if ((valueName = tags.get2ndString_igC("O:text")) != null) {
				KjMacro.varType o_text_mask = unchecked((KjMacro.varType)int.MinValue);
				object o_text = mother.get_varHashkey(valueName, out o_text_mask);
				mother.setValue_fromString(src, o_text, o_text_mask);
			}
			return(0);
		}
		
		/// <summary>
		/// Detects the character encoding of HTML source in "src" and writes the encoding string to
		/// O:encType. Parsing, cancel checks and the O:result lookup are left to get_hkey_rslt.
		/// </summary>
		private int comm_html_getEncTypeString(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_html_getEncTypeString][Id=" + mother.ExecId + "]";
			string valueName;
			TripleStr tags = null;
			object hkey_rslt = null;
			KjMacro.varType mask_rslt = unchecked((KjMacro.varType)int.MinValue);
			
			try {

				mother.uLog(prefix + KjString.str_Enter);
				
				// Any nonzero code from get_hkey_rslt is passed back unchanged, and in that case
				// no result string is written here.
				int retCd = get_hkey_rslt(mother, comm, prefix, out tags, out hkey_rslt, out mask_rslt);
				if (retCd != 0) {
					return(retCd);
				}
				string srcStr = null; // html src code
				valueName = tags.get2ndString_igC("src");
				// The return value is ignored; a missing variable leaves srcStr null and is caught
				// by the empty check below.
				mother.getStringValue(valueName, ref srcStr);
				if (KjString.isNOZLS(srcStr)) {
					mother.setValue_fromString(KjString.NG_PREFIX + " src= empty", hkey_rslt, mask_rslt);
					return(0);
				}
				
				int cp;
				// srcStr is passed by ref, and its content after the call is what gets stored in
				// O:encType; cp receives the code page.
				TorveNix.TextEnc.getEncodeInt(ref srcStr, out cp, false);
				mother.uLog(prefix + " CodePage値=" + cp);
				
				// A negative code page means detection failed, so the string falls back to "UTF-8"
				// with code page 65001. cp is not used after this point.
				if (cp < 0) {
					srcStr = "UTF-8";
					cp = 65001;
				}
				
				mother.setValue_fromString(tags, "O:encType", srcStr);
				mother.setValue_fromString(KjString.OK_PREFIX, hkey_rslt, mask_rslt);
				
				return(0);
				
			} catch (Exception eee) {
				mother.setValue_fromString(KjString.NG_PREFIX + eee.ToString(), hkey_rslt, mask_rslt);
				return(0);
			}
		}
		
		/// <summary>
		/// Reads the width and height of an image file and stores them as longs in O:width and
		/// O:height, each only if its tag is given. Errors go to O:result as NG strings; a caught
		/// exception returns 2.
		/// </summary>
		private int comm_imgInfo(KjMacro mother, KjString comm)
		{
			string prefix = "[comm_imgInfo][Id=" + mother.ExecId + "]";
			string valueName;
			TripleStr tags = null;
			object hkey_rslt = null;
			KjMacro.varType mask_rslt = unchecked((KjMacro.varType)int.MinValue);
			
			try {

				mother.uLog(prefix + KjString.str_Enter);
				
				int retCd = get_hkey_rslt(mother, comm, prefix, out tags, out hkey_rslt, out mask_rslt);
				if (retCd != 0) {
					return(retCd);
				}
				
				string src = null;
				valueName = tags.get2ndString_igC("src");
				if (!mother.getStringValue(valueName, ref src)) {
					mother.uLogError(prefix + " ? src " + comm.String);
					mother.setValue_fromString(KjString.NG_PREFIX + "PARAM:? src=", hkey_rslt, mask_rslt);
					return(0);
				}
				
				// A missing file is reported in the result with the file name and returns 0.
				if (!KjFile.Exists(src, true)) {
					mother.setValue_fromString(KjString.NG_PREFIX + "NoFile:" + src, hkey_rslt, mask_rslt);
					return(0);
				}
				
				KjGraphics kjg = new KjGraphics();
				int[] wh = null;
				KjMacro.varType prm_typ;
				object obj = mother.get_varHashkey(tags, "O:width", out prm_typ);
				// Each while loop runs at most once because of the break, so it acts as an if
				// block that still allows an early return. wh is filled on first use, so the file
				// is measured once even when both outputs are requested.
				while (obj != null) {
					if (wh == null) {
						// get_imageSize returning null means the file could not be read as an
						// image, which is reported as BadFile.
						wh = kjg.get_imageSize(src);
						if (wh == null) {
							mother.setValue_fromString(KjString.NG_PREFIX + "BadFile:" + src, hkey_rslt, mask_rslt);
							return(0);
						}
					}
					mother.setValue_fromLong(wh[0], obj, prm_typ);
					break;
				}
				obj = mother.get_varHashkey(tags, "O:height", out prm_typ);
				while (obj != null) {
					if (wh == null) {
						wh = kjg.get_imageSize(src);
						if (wh == null) {
							mother.setValue_fromString(KjString.NG_PREFIX + "BadFile:" + src, hkey_rslt, mask_rslt);
							return(0);
						}
					}
					mother.setValue_fromLong(wh[1], obj, prm_typ);
					break;
				}
				
				// On success nothing is written to O:result; only the end of the command is
				// logged.
				mother.uLog(prefix + KjString.str_End);
				return(0);
				
			} catch (Exception eee) {
				mother.uLogError(prefix + KjString.NGEX_PREFIX + eee.ToString());
			}
			return(2);
		}
		
		/// <summary>
		/// Joins several image files into one image and saves it, with the layout set by sideMode.
		/// For example, with 100x50 and 80x70 images, sideMode gives a 180x70 canvas with the
		/// second image at (100,0). Stacked mode gives 100x120 with the second image at (0,50).
		/// </summary>
		private int comm_imgConnect(KjMacro mother, KjString comm, bool sideMode)
		{
			string prefix = "[comm_imgConnect]";
			string valueName;
			TripleStr tags;
			object hkey_rslt;
			KjMacro.varType mask_rslt;
			
			try {
				
				if (read_IdTable(mother.ExecId) == null) {
					mother.uLogError(prefix + " Canceled. ExecId=" + mother.ExecId);
					return(3);
				}
				tags = null;
				if (comm != null && comm.useLatter(':')) {
					tags = comm.get_elementValue_bsEsc(true);
				}
				if (tags == null) {
					mother.uLogError(prefix + " ? " + comm.String);
					return(2);
				}
				
				hkey_rslt = null;
				mask_rslt = unchecked((KjMacro.varType)int.MinValue);
				if ((valueName = tags.get2ndString_igC("O:result")) != null) {
					hkey_rslt = mother.get_varHashkey(valueName, out mask_rslt);
				}
				
				object pIdx_hkey;
				KjMacro.varType pIdx_vType;
				KjMacro.varKind pIdx_kind;
				// The file list comes from "files.Index", else from "index". With neither tag it
				// falls back to the long value 0 in the target plane, and each file name is then
				// read by position i.
				pIdx_hkey = mother.get_varPrefix_and_targetType(tags, "files.Index", out pIdx_vType, out pIdx_kind, true);
				if (pIdx_hkey == null) {
					pIdx_hkey = mother.get_varPrefix_and_targetType(tags, "index", out pIdx_vType, out pIdx_kind, true);
					if (pIdx_hkey == null) {
						pIdx_hkey = (long)0;
						pIdx_vType = KjMacro.varType.vt_long;
						pIdx_kind = KjMacro.varKind.vkt_targetPlane;
					}
				}
				
				long cnt = 0;
				valueName = tags.get2ndString_igC("files.Count");
				// files.Count must be at least 1. A missing count leaves cnt at 0 and is reported
				// as NG.
				mother.getLongValue(valueName, ref cnt);
				
				if (cnt < 1) {
					valueName = KjString.NG_PREFIX + "? count=, " + comm.String;
					mother.uLogError(prefix + valueName);
					mother.setValue_fromString(valueName, hkey_rslt, mask_rslt);
					return(0);
				}
				
				string[] files = new string[cnt];
				for (int i=0; i < cnt; i++) {
					// Only long-typed index sources are logged per item, to show which stored
					// value each name comes from.
					if ((pIdx_vType & KjMacro.varType.vt_long) == KjMacro.varType.vt_long) {
						mother.uLog(prefix + " pIdx_vType=" + pIdx_vType + " imgidxKind=" + pIdx_kind
						            + " hkey_imgIndex=" + pIdx_hkey + ", i=" + i);
					}
					files[i] = mother.getStoredValue_asString(pIdx_vType, pIdx_kind, pIdx_hkey, i);
				}


				long qty = 80;
				valueName = tags.get2ndString_igC("quality");
				// A missing or non-numeric quality falls back to 80.
				if (!mother.getLongValue(valueName, ref qty)) {
					qty = 80;
				}
				
				string[] save = null;
				valueName = tags.get2ndString_igC("dest");
				
				string dest = null;
				if (!mother.getStringValue(valueName, ref dest)) {
					dest = "";
				}
				// dest is split by KjFile.get_fInfStrings into three parts, used as folder, name
				// and extension. Any other result falls back to the work folder, a name built from
				// the prefix and the current time, and jpg.
				if (KjString.notNOZLS(dest)) {
					save = KjFile.get_fInfStrings(dest);
				}
				if (save == null || save.Length != 3) {
					save = new string[3];
					save[0] = _f1.WorkDir;
					save[1] = prefix + KjTime.Now;
					save[2] = "jpg";
				}
				
				int maxWid = 0, maxHei = 0, wid_sum = 0, hei_sum = 0;
				int[] wh;
				KjGraphics kjg = new KjGraphics();
				// The first pass measures every file before anything is drawn, so one unreadable
				// image aborts the whole join with an NG result.
				for (int i=0; i < files.Length; i++) {
					wh = kjg.get_imageSize(files[i]);
					if (wh != null) {
						if (wh[0] > maxWid) maxWid = wh[0];
						if (wh[1] > maxHei) maxHei = wh[1];
						if (sideMode) {
							wid_sum += wh[0];
						} else {
							hei_sum += wh[1];
						}
					} else {
						dest = "NG: files[" + i + "] is BAD Imagefile, " + files[i];
						mother.uLogError(prefix + dest);
						mother.setValue_fromString(dest, hkey_rslt, mask_rslt);
						return(0);
					}
				}
				// A zero maximum width or height means no usable pixels were found, and it is
				// reported as NG.
				if (maxWid <1 || maxHei <1) {
					dest = KjString.NG_PREFIX + "? Bad image file, " + comm.String;
					mother.uLogError(prefix + dest);
					mother.setValue_fromString(dest, hkey_rslt, mask_rslt);
					return(0);
				}
				// The non-joined dimension of the canvas is the largest image's size in that
				// direction; smaller images leave blank space there.
				if (sideMode) {
					hei_sum = maxHei;
				} else {
					wid_sum = maxWid;
				}
				
				mother.uLog(prefix + " BaseImage is w=" + wid_sum + ", h=" + hei_sum);
				
				// The canvas and its Graphics are disposed by using blocks, and each source bitmap
				// is disposed as soon as it has been drawn.
				using (System.Drawing.Bitmap bimg = new System.Drawing.Bitmap(wid_sum, hei_sum)) {
					using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bimg)) {
						int wid_xx=0, hei_xx = 0;
						for (int i=0; i < files.Length; i++) {
							using (System.Drawing.Bitmap img = new System.Drawing.Bitmap(files[i])) {
								// Each image is drawn at its own size at the running offset, which
								// then advances by that image's width or height.
								wh = kjg.get_imageSize(files[i]);
								System.Drawing.Rectangle rect = new System.Drawing.Rectangle(wid_xx, hei_xx, wh[0], wh[1]);
								// A failed draw is ignored, which leaves that area blank while the
								// offset still moves on.
								try {
									g.DrawImage(img, rect, 0, 0, wh[0], wh[1], System.Drawing.GraphicsUnit.Pixel);
								} catch {}
							}
							if (sideMode) {
								wid_xx += wh[0];
							} else {
								hei_xx += wh[1];
							}
						}
					}
					
					// saveImage writes the canvas using the quality value. The name it returns is
					// stored after "OK: ", before the canvas is disposed on leaving the using
					// block.
					string joint_img = KjFormCls.saveImage(bimg, save[0], save[1], save[2], qty);
					mother.setValue_fromString("OK: " + joint_img, hkey_rslt, mask_rslt);
					return(0);
				}
				
			} catch (Exception eee) {
				mother.uLogError(prefix + eee.ToString());
			}
			return(2);
		}
	}
}
