/*
 * Implements macro commands for the Downloader: building a mail from a template file, writing such
 * templates, reading an XMF source (given directly or embedded in a JPEG) to open a form or export
 * its destination addresses, and running script source through ScriptGlobals. Each comm_ method
 * runs in the same order: check that the ExecId is still in the id table (return 3 if not), parse
 * the arguments after ':' (return 2 on failure), resolve output variables, validate inputs, then
 * call a helper. After parsing, a failure is reported as an "NG:" string written to O:result, and
 * the method still returns 0. inpWaitSetResult keeps three index-aligned lists under one lock.
 */
using System;
using System.Text;
using System.Windows.Forms;
using PellaLin;
using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using KjMacroExNs;

namespace RenvoTix
{
	partial class Downloader
	{
		//----------------------------
		// [Ex:mailSend:]
		//	O:result
		//	O:destFile
		//	smtpId
		//	mailDir
		//	target
		//	template
		//	filename  ... for GTkifu
		//	autosend_only
		//	subject
		//	subject_enc
		//----------------------------
		int comm_mailSend(KjMacro mother,KjString comm)
		{
			// The ExecId in the log prefix lets lines from different macro runs be told apart.
			string funcName = "[comm_mailSend][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			// A missing id-table entry for this ExecId counts as a canceled run, so return 3 comes
			// before any argument is read or any variable is written.
			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			// The named arguments follow the ':' in the command and are parsed into pairs that are
			// looked up below with get2ndString_igC.
			if((comm!=null) && comm.useLatter(':'))
			{
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			// Return 2 leaves O:result unwritten, because its variable key has not been resolved
			// yet.
			if(comElmT==null)
			{
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//----

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			// O:result is optional; when it is absent, resultVarHKey stays null with VT_NONE, and
			// every later result write passes those values.
			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//----

			object destFileVarHKey=null;
			KjMacro.varType destFileVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:destFile"))!=null)
			{
				destFileVarHKey=mother.get_varHashkey(str,out destFileVarType);
			}

			//---- "smtpId"

			long smtpId=-1;
			// smtpId stays -1 when it is missing or not a number, and only then is mailDir read
			// and required to be an existing directory. For example, smtpId=2 skips the mailDir
			// check entirely and mailDir stays null.
			string mailDir=null;
			str=comElmT.get2ndString_igC("smtpId");
			if(!mother.getLongValue(str,ref smtpId))
			{
				smtpId=-1;
			}
			if(smtpId==-1)
			{
				//---- "mailDir"

				str=comElmT.get2ndString_igC("mailDir");
				if(!mother.getStringValue(str,ref mailDir))
				{
					mailDir=null;
				}
				if(mailDir != null)
				{
					// The path goes through KjLog.convert_Keywords before the existence check, so
					// the converted form is what gets checked and passed on.
					mailDir=KjLog.convert_Keywords(mailDir);
				}
				if(!KjDir.Exists(mailDir,false))
				{
					// The error text has the form NG_PREFIX + "? 'mailDir', " + the command text;
					// returning 0 lets the macro continue and read the result itself.
					string rslt=KjString.NG_PREFIX+"? '"+"mailDir"+"', "+comm.String;
					mother.uLog(funcName+rslt);
					mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
					return 0;
				}
			}

			//---- "target"

			string target=null;
			str=comElmT.get2ndString_igC("target");
			if(!mother.getStringValue(str,ref target))
			{
				target=null;
			}
			// KjFile.Exists takes target by ref, so whatever value it leaves there is the one
			// handed to templateFile_createMail.
			if(!KjFile.Exists(ref target,true))
			{
				string rslt=KjString.NG_PREFIX+"? '"+"target"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- "template"

			string template=null;
			str=comElmT.get2ndString_igC("template");
			if(!mother.getStringValue(str,ref template))
			{
				template=null;
			}
			if(!KjFile.Exists(ref template,true))
			{
				string rslt=KjString.NG_PREFIX+"? '"+"template"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- "filename"

			string m_filename=null;
			str=comElmT.get2ndString_igC("filename");
			if(!mother.getStringValue(str,ref m_filename))
			{
				m_filename=null;
			}
			// Values that KjString.isNOZLS flags are set to null, so the callee gets either null
			// or a usable value for the optional filename.
			if(KjString.isNOZLS(m_filename))
			{
				m_filename=null;
			}

			//---- "autosend_only"

			bool autoSendOnly=false;
			// autosend_only is a flag argument: its presence, as judged by isFlagged, sets
			// autoSendOnly; it carries no value.
			if(mother.isFlagged(comElmT,"autosend_only"))
			{
				autoSendOnly=true;
			}

			//---- "subject"

			string subject=null;
			str=comElmT.get2ndString_igC("subject");
			if(!mother.getStringValue(str,ref subject))
			{
				subject=null;
			}
			if(KjString.isNOZLS(subject))
			{
				subject=null;
			}

			//---- "subject_enc"

			string subjectEnc=null;
			str=comElmT.get2ndString_igC("subject_enc");
			if(!mother.getStringValue(str,ref subjectEnc))
			{
				subjectEnc=null;
			}
			if(KjString.isNOZLS(subjectEnc))
			{
				subjectEnc=null;
			}

			//----

			str=_f1._SMTP.templateFile_createMail(
				template,target,autoSendOnly,
				m_filename,subject,subjectEnc,
				mailDir,(int)smtpId);
			// templateFile_createMail returns either an "NG:" message, which is passed on with the
			// command text appended, or a success value.
			if(str.StartsWith("NG:"))
			{
				string rslt=str+", "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			// On success the bare returned value goes to O:destFile and the same value prefixed
			// with "OK:" goes to O:result. For example, a return of "X" gives destFile "X" and
			// result "OK:X".
			mother.setValue_fromString(
				str,destFileVarHKey,destFileVarType);
			mother.setValue_fromString(
				"OK:" + str,resultVarHKey,resultVarType);

			//----

			return 0;
		}

		//----------------------------
		// [Ex:mailCreateTemplate:]
		//	O:result
		//	O:destFile
		//	file
		//	cType
		//	time
		//	To.name / To.nameEnc / To.addr
		//	From.name / From.nameEnc / From.addr
		//----------------------------
		int comm_mailCreateTemplate(KjMacro mother,KjString comm)
		{
			string funcName = "[comm_mailCreateTemplate][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			// This is the same cancel check as in comm_mailSend and returns the same code 3.
			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':'))
			{
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null)
			{
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//----

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//----

			object destFileVarHKey=null;
			KjMacro.varType destFileVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:destFile"))!=null)
			{
				destFileVarHKey=mother.get_varHashkey(str,out destFileVarType);
			}

			//---- "file"

			// "file" フラグ名は、既存の mailSend に使われているので注意！
			string srcFile=mother.get_filenameFullpath(comElmT,false);
			// The source file name comes from get_filenameFullpath, called with false here,
			// whereas the JPEG commands pass true; a null result is reported as a bad 'file'
			// argument.
			if(srcFile==null)
			{
				string rslt=KjString.NG_PREFIX+"? '"+"file"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- "cType"

			string cType=null;
			str=comElmT.get2ndString_igC("cType");
			if(!mother.getStringValue(str,ref cType))
			{
				cType=null;
			}
			if(KjString.isNOZLS(cType))
			{
				cType=null;
			}

			//---- "time"

			string time=null;
			str=comElmT.get2ndString_igC("time");
			if(!mother.getStringValue(str,ref time))
			{
				time=null;
			}
			// When isNOZLS flags time, it is replaced by the fixed "+0900" string rather than
			// null, so templateFile_write always receives a time value.
			if(KjString.isNOZLS(time))
			{
				time="+0900";
			}

			//---- "To.Addr"

			string toAddr=null;
			str=comElmT.get2ndString_igC("To.Addr");
			if(!mother.getStringValue(str,ref toAddr))
			{
				toAddr=null;
			}
			// Both To.Addr and From.Addr must give a non-null result from
			// MailAnalyze.isMailAddress. The name and encoding fields are optional and become null
			// when empty.
			if(MailAnalyze.isMailAddress(toAddr)==null)
			{
				string rslt=KjString.NG_PREFIX+"? '"+"To.addr"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- "To.Name"

			string toName=null;
			str=comElmT.get2ndString_igC("To.Name");
			if(!mother.getStringValue(str,ref toName))
			{
				toName=null;
			}
			if(KjString.isNOZLS(toName))
			{
				toName=null;
			}


			//---- "To.NameEnc"

			string toNameEnc=null;
			str=comElmT.get2ndString_igC("To.NameEnc");
			if(!mother.getStringValue(str,ref toNameEnc))
			{
				toNameEnc=null;
			}
			if(KjString.isNOZLS(toNameEnc))
			{
				toNameEnc=null;
			}

			//---- "From.Addr"

			string fromAddr=null;
			str=comElmT.get2ndString_igC("From.Addr");
			if(!mother.getStringValue(str,ref fromAddr))
			{
				fromAddr=null;
			}
			if(MailAnalyze.isMailAddress(fromAddr)==null)
			{
				string rslt=KjString.NG_PREFIX+"? '"+"From.addr"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- "From.Name"

			string fromName=null;
			str=comElmT.get2ndString_igC("From.Name");
			if(!mother.getStringValue(str,ref fromName))
			{
				fromName=null;
			}
			if(KjString.isNOZLS(fromName))
			{
				fromName=null;
			}


			//---- "From.NameEnc"

			string fromNameEnc=null;
			str=comElmT.get2ndString_igC("From.NameEnc");
			if(!mother.getStringValue(str,ref fromNameEnc))
			{
				fromNameEnc=null;
			}
			if(KjString.isNOZLS(fromNameEnc))
			{
				fromNameEnc=null;
			}

			//----

			str=_f1._SMTP.templateFile_write(
				srcFile,cType,time,
				toAddr,toName,toNameEnc,
				fromAddr,fromName,fromNameEnc);
			// Success and failure are handled as in comm_mailSend: an NG result goes to O:result,
			// otherwise the value goes to O:destFile and "OK:"+value goes to O:result.
			if(str.StartsWith("NG:"))
			{
				string rslt=str+", "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			mother.setValue_fromString(
				str,destFileVarHKey,destFileVarType);
			mother.setValue_fromString(
				"OK:" + str,resultVarHKey,resultVarType);

			//----

			return 0;
		}

		//--------
		// * text/proserpine-macro;...

		bool isCapsulatedMacro(KjString label)
		{
try
{
			// Matches the macro label either on its own or followed by ';' and parameters. Any
			// exception thrown during the comparison yields false.
			if(label.StartsWith_igC("text/proserpine-macro;"))
			{
				return true;
			}
			if(label.Equals_igC("text/proserpine-macro"))
			{
				return true;
			}
			return false;
}
catch {}
			return false;
		}

		//--------
		string showForm5_byMailaddressJpeg(
			string jpegFile,string toCcBcc,ref TripleStr toCcBccInf)
		{
			try
			{
			string rc;

			//----

			string[] xNameExt=null;

			// A file ending in .xmf, .xml, .html or .htm (in any case) is used as the XMF source
			// directly. Any other name is treated as a JPEG that must carry an embedded payload.
			bool isNotImg=false;
			if(jpegFile.EndsWith(".xmf",System.StringComparison.OrdinalIgnoreCase))
			{
				isNotImg=true;
			}
			else if(jpegFile.EndsWith(".xml",System.StringComparison.OrdinalIgnoreCase))
			{
				isNotImg=true;
			}
			else if(jpegFile.EndsWith(".html",System.StringComparison.OrdinalIgnoreCase))
			{
				isNotImg=true;
			}
			else if(jpegFile.EndsWith(".htm",System.StringComparison.OrdinalIgnoreCase))
			{
				isNotImg=true;
			}

			string xFile=null;
			if(isNotImg)
			{
xFile = jpegFile;
			}
			else
			{
				//---- フルパスjpegFileをjpgAnalyzer処理して、payloadデータを取り出す
				jpgAnalyzer jpgAna = new jpgAnalyzer(jpegFile);
				// Each extraction step that fails returns its own NG reason, and no file is
				// written before the capsule label has been checked.
				if(!jpgAna.analyze())
				{
					return KjString.NG_PREFIX +" Bad Jpeg, "+jpegFile;
				}

				//---- 画像peyload中に、キャプセル化されたpayloadを発見したらちゃんと取り出す
				byte[] payloadAtail = jpgAna.getConnectedPayload();
				if(payloadAtail==null)
				{
					return KjString.NG_PREFIX +" No Payload";
				}

				//---- キャプセル化, getCapsuleLabel()
				KjString kS=new KjString(jpgAna.getCapsuleLavel(payloadAtail,payloadAtail.Length));

				//---- マクロのキャプセル化は処理しない。
				if(isCapsulatedMacro(kS))
				{
					// A payload labelled as a macro is refused, so only capsules that pass
					// KjImageView.isXmf reach saveCapsule.
					return KjString.NG_PREFIX +" Macro is found";
				}

				if(!KjImageView.isXmf(kS))
				{
					return KjString.NG_PREFIX +" Not XMF";
				}

				//----
				xNameExt = jpgAnalyzer.getNamePart(kS.String);
				if(xNameExt==null)
				{
					return KjString.NG_PREFIX +" ? getNamePart";
				}

				//---- 埋め込み名はファイル名部分のみ使い、作業フォルダの外を指さないこと
				char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
				// Only the file-name part of the embedded name is kept. Names that are empty, "."
				// or "..", or that contain invalid file-name characters, are refused, as is an
				// extension with such characters, so the saved file stays directly in
				// _env.WorkDir. For example, an embedded "a\b\c" becomes "c".
				string xName = System.IO.Path.GetFileName(xNameExt[0]);
				if(KjString.isNOZLS(xName) || xName=="." || xName==".."
					|| xName.IndexOfAny(invalidChars)>=0
					|| (xNameExt[1]!=null && xNameExt[1].IndexOfAny(invalidChars)>=0))
				{
					return KjString.NG_PREFIX +" ? getNamePart";
				}
				xNameExt[0] = xName;

				//---- 取り出したpayloadを元の拡張子、ファイル名で、作業フォルダに保存
				KjLog xmfLog=new KjLog(
						_env.WorkDir,
						xNameExt[0],
						0,					//defaultLevel:0
						xNameExt[1]
					);
				// The KjLog object is used here to form a file name in WorkDir from the name and
				// extension, and truncation makes a rerun overwrite the earlier file.
				xmfLog.setTrunc(true); //埋め込みなので、shared_modeは不要
				// saveCapsule writes the payload bytes to that file, and its NG string is returned
				// unchanged.
				rc=jpgAna.saveCapsule(payloadAtail,payloadAtail.Length,xmfLog.FileName);
				if(rc.StartsWith("NG:"))
				{
					return rc;
				}

				//----
				xFile = xmfLog.FileName;
			}

			//----
			ElvaTo_XMF GTmX=new ElvaTo_XMF(_f1,xFile);
			if(_log!=null)
			{
				GTmX.set_log(_log);
			}

			// The XMF source is analysed whether it came from the argument or from the extracted
			// capsule, and its NG text is wrapped with a fixed prefix.
			rc=GTmX.analyze();
			if(rc.StartsWith("NG:"))
			{
				return KjString.NG_PREFIX +" xmf.analyze error, " + rc;
			}

			//----
			if(toCcBcc!=null)
			{
				// When toCcBcc is given, no form opens: the address info for that kind (index 0)
				// is returned through toCcBccInf, and the result is "OK:".
				toCcBccInf = GTmX.get_address(0,toCcBcc);
				if(toCcBccInf==null)
				{
					return KjString.NG_PREFIX + "["+toCcBcc+"] NoInfo";
				}
				return "OK:";
			}

			//XMF を引数にして画面を起動
			_f1.execDlg_p1(
				new Form1.DLG_p1(_f1.dlg_goForm5_byXmf),
				GTmX
			);
			} catch(Exception ex) {
				// Any exception in the body, including one from the dialog call, comes back as
				// NG_PREFIX plus the exception text, so callers only ever receive a string.
				return KjString.NG_PREFIX+ex.ToString();
			}
			return "OK:";
		}

		//--------
		// [Ex:mailaddressJpeg:file  xmlfile]
		//--------
		int comm_mailaddressJpeg(KjMacro mother,KjString comm)
		{
string funcName = "[comm_mailaddressJpeg][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':')) {
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null) {
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//---- "result"
			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//---- "jpeg"
			string jpegFile=mother.get_filenameFullpath(comElmT,true);
			// A missing file is written to O:result as "NoFile" with return 0, unlike
			// comm_mailaddressJpeg_getDestInf, which returns 2.
			if(jpegFile==null)
			{
				str = KjString.NG_PREFIX + " NoFile, " + comm.String;
				mother.uLogError(funcName+str);
				mother.setValue_fromString(str,resultVarHKey,resultVarType);
				return 0;
			}

			//---- 
			TripleStr responce=null;
			// Passing a null toCcBcc makes the helper open the form, so responce is not used
			// afterwards.
			string rslt=showForm5_byMailaddressJpeg(jpegFile,null,ref responce);

			// An NG result is only logged here; it still reaches O:result, and the End log line is
			// still written.
			if(rslt.StartsWith("NG:")) {
				mother.uLogError(funcName+" showForm5_byMailaddressJpeg() "+rslt);
			}

			mother.setValue_fromString(rslt,resultVarHKey,resultVarType);

			//---- 成功リターン
			mother.uLog(funcName+KjString.str_End);
			return 0;
		}

		//--------
		// [Ex:mailaddressJpeg_getDestInf:...
		//	kind=jpeg|xmf|html ,O:result O:count]]
		//
		// * index.addr.0 / index.name.0 / index.nEnc.0
		//	.addr.1/.name.1/.nEnc.1
		//	:
//--------
		int comm_mailaddressJpeg_getDestInf(KjMacro mother,KjString comm)
		{
string funcName = "[comm_mailaddressJpeg_getDestInf][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':')) {
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null) {
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//---- "jpegFile"

			string jpegFile=mother.get_filenameFullpath(comElmT,true);
			// O:result is resolved only after this point, so a missing file returns 2 without
			// writing any result.
			if(jpegFile==null) {
				mother.uLogError(funcName+" file NotFound");
				return 2;
			}

			//---- "result"

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//---- "kind"

			string kind=null;
			str=comElmT.get2ndString_igC("kind");
			if(!mother.getStringValue(str,ref kind)) {
				kind=null;
			}
			// kind is required, and its value is passed as toCcBcc, which selects the address-only
			// path in showForm5_byMailaddressJpeg.
			if(KjString.isNOZLS(kind)) {
				str=KjString.NG_PREFIX+" ? kind=";
				mother.uLogError(funcName+str);
				mother.setValue_fromString(str,resultVarHKey,resultVarType);
				return 0;
			}

			//---- フルパスjpegFileをjpgAnalyzer処理して、payloadデータを取り出す

			TripleStr responce=null;
			string rslt=showForm5_byMailaddressJpeg(jpegFile,kind,ref responce);

			if(rslt.StartsWith("NG:")) {
				mother.uLogError(funcName+" showForm5_byMailaddressJpeg() "+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			mother.setValue_fromString(rslt,resultVarHKey,resultVarType);

			//------

			int wk_count=0;
			KjMacro.varType wk_varType;
			KjMacro.varKind wk_varKind;
			// The "index" argument gives the output base: an integer slot number when the kind is
			// VK_INT64, and otherwise a string prefix.
			object wk_prefix=mother.get_varPrefix_and_targetType(
				comElmT,"index",out wk_varType,out wk_varKind,true);
			object wk_intool;

			// The outer while runs at most once; its break statements serve as an early exit from
			// the block.
			while(wk_prefix!=null)
			{
				wk_intool=0L;
				if(wk_varKind==KjMacro.varKind.VK_INT64)
				{
					try
					{
						// A prefix that does not unbox to long leaves the block with no entries
						// written, so O:count becomes 0.
						wk_intool=(long)wk_prefix;
					}
					catch
					{
						break;
					}
				}

				while(responce!=null)
				{
					object[] stuff = null;
					// Each entry is read as a three-element array of addr, name and nEnc, and the
					// loop ends only when getTop_nM yields null.
					responce.getTop_nM(ref stuff,true);
					if(stuff==null)
					{
						break;
					}

					string addr=stuff[0] as string;
					if(addr==null)
					{
						addr="";
					}
					string name=stuff[1] as string;
					if(name==null)
					{
						name="";
					}
					string nEnc=stuff[2] as string;
					if(nEnc==null)
					{
						nEnc="";
					}

					//**** "O:index"が VK_INT64 だったら、
					if(wk_varKind==KjMacro.varKind.VK_INT64)
					{
						mother.setValue_fromString(addr,wk_intool,wk_varType);
						wk_intool=(long)wk_intool+1L;

						mother.setValue_fromString(name,wk_intool,wk_varType);
						wk_intool=(long)wk_intool+1L;

						mother.setValue_fromString(nEnc,wk_intool,wk_varType);
						wk_intool=(long)wk_intool+1L;
					}
					//**** "O:index"が VK_STRING だったら、[index.addr.0] 等を作る
					else
					{
						// String prefixes produce names indexed by entry count, e.g. index.addr.0,
						// index.name.0, index.nEnc.0, then the same names ending in .1.
						string str2=wk_prefix as string;
						string idx_addr=str2+".addr."+wk_count;
						string idx_name=str2+".name."+wk_count;
						string idx_nEnc=str2+".nEnc."+wk_count;
						mother.setValue_fromString(addr,idx_addr,wk_varType);
						mother.setValue_fromString(name,idx_name,wk_varType);
						mother.setValue_fromString(nEnc,idx_nEnc,wk_varType);
					}
					// wk_count counts entries, not slots, and is what O:count reports.
					wk_count++;

					mother.uLog(funcName+"["+wk_count+"] "+addr+" "+name+" "+nEnc);
				}
				break;
			}

			//----
			object var_O_count=null;
			KjMacro.varType VO_countVarType=KjMacro.varType.VT_NONE;
			// O:count is written only when it is requested.
			if((str=comElmT.get2ndString_igC("O:count"))!=null)
			{
				var_O_count=mother.get_varHashkey(str,out VO_countVarType);
				mother.setValue_fromLong(wk_count,var_O_count,VO_countVarType);
			}

			return 0;
		}

		//----------------------------
		// [Ex:JScriptEvaluate:int|string:]
		//	O:result
		//	O:out
		//	src
		//	entry
		//	importSys
		//----------------------------
		int comm_JScriptEvaluate(KjMacro mother,KjString comm)
		{
string funcName = "[comm_JScriptEvaluate][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':'))
			{
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null)
			{
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//----

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//---- "src"

			string src=null;
			str=comElmT.get2ndString_igC("src");
			if(!mother.getStringValue(str,ref src))
			{
				src=null;
			}
			// An empty src is replaced by a single space, so Exec always receives a non-empty
			// string.
			if(KjString.isNOZLS(src))
			{
				src=" ";
			}

			//---- "entry"

			string entry="Main()";
			// entry defaults to "Main()" when it is absent, unreadable or flagged by isNOZLS.
			str=comElmT.get2ndString_igC("entry");
			if(!mother.getStringValue(str,ref entry))
			{
				entry="Main()";
			}
			if(KjString.isNOZLS(entry))
			{
				entry="Main()";
			}

			//---- "importSys"

			bool importSys = false;
			str=comElmT.get2ndString_igC("importSys");
			mother.readAsBool(str,ref importSys);
mother.uLog(funcName+" importSys="+importSys);

			//----

			object outVarHKey=null;
			KjMacro.varType outVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:out"))!=null)
			{
				outVarHKey=mother.get_varHashkey(str,out outVarType);
			}

			// The type of O:out selects the path: VT_INT64 or VT_UINT64 uses the int helper, and
			// VT_STR8, VT_STR16 or VT_STR32 uses the string helper. Any other type, including a
			// missing O:out, gets a "Not int -or- string" result and the script is never run.
			if(outVarType==KjMacro.varType.VT_INT64 || outVarType==KjMacro.varType.VT_UINT64)
			{
				int nRslt=0;
				str=jScriptVsaEngine_int(src,entry,importSys,ref nRslt);

				// The status is written to O:result before it is checked, so O:result receives
				// either "OK:" or the NG text, and O:out is left untouched on failure.
				mother.setValue_fromString(str,resultVarHKey,resultVarType);

				if(str.StartsWith("NG:"))
				{
					mother.uLogError(funcName+str);
					return 0;
				}

				mother.setValue_fromLong((long)nRslt,outVarHKey,outVarType);

				return 0;
			}
			else if(outVarType==KjMacro.varType.VT_STR8 || outVarType==KjMacro.varType.VT_STR16 || outVarType==KjMacro.varType.VT_STR32)
			{
				string sRslt="";
				str=jScriptVsaEngine_str(src,entry,importSys,ref sRslt);

				mother.setValue_fromString(str,resultVarHKey,resultVarType);

				if(str.StartsWith("NG:"))
				{
					mother.uLogError(funcName+str);
					return 0;
				}

				mother.setValue_fromString(sRslt,outVarHKey,outVarType);

				return 0;
			}

			mother.setValue_fromString(KjString.NG_PREFIX+" Not int -or- string",resultVarHKey,resultVarType);
			// The End log line is written only on this unsupported-type path.
			log(funcName+KjString.str_End);

			return 0;
		}
//--------
string jScriptVsaEngine_int(string code,string entry,bool importSys,ref int rslt)
{
	ScriptGlobals sG=new ScriptGlobals(_f1);
	string responce=null;
	// Exec returns a status string and hands the script's response back through the ref argument.
	string rc=sG.Exec(code,entry,importSys,ref responce);
	if(rc.StartsWith("NG:"))
	{
		return rc;
	}
		try
		{
			// The response text is converted with Convert.ToInt32. For example, "42" gives 42,
			// while non-numeric text or a value outside int range becomes NG plus the exception
			// text.
			rslt=Convert.ToInt32(responce);
		}
		catch(Exception ex)
		{
			return KjString.NG_PREFIX+ex.ToString();
		}

	return "OK:";
}
string jScriptVsaEngine_str(string code,string entry,bool importSys,ref string rslt)
{
	ScriptGlobals sG=new ScriptGlobals(_f1);
	// Exec's status is returned unchanged, and rslt is filled directly by Exec.
	return sG.Exec(code,entry,importSys,ref rslt);
}

//--------
int inpWaitSetResult(string waitId,string rslt)
{
	// _inpWaitLocker guards the three lists _inpWaitId, _inpWaitRslt and _inpWaitTicks, which must
	// stay index-aligned for one wait id.
	lock(_inpWaitLocker)
	{
		int selfIndex;
		// A null rslt deletes the wait id and the entries at the same index in the other two
		// lists, then returns that index.
		if(rslt == null)
		{
			selfIndex = _inpWaitId.deleteOne_ssC(waitId);
			_inpWaitRslt.delete(selfIndex);
			_inpWaitTicks.delete(selfIndex,true);
			return selfIndex;
		}

		selfIndex=_inpWaitId.getIndex(waitId);
		// An unknown id is appended, and its result is stored at the new index. A known id has its
		// result replaced in place. _inpWaitTicks is not written on either path.
		if(selfIndex==_inpWaitId.NullIndex)
		{
			selfIndex=_inpWaitId.add(waitId);
			_inpWaitRslt.putNS(selfIndex,rslt);
		}
		else
		{
			_inpWaitRslt.replaceOne(selfIndex,rslt);
		}
		return selfIndex;
	}
}
		//--------

	}
}
