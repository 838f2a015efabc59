/*
 * Keeps triples of sent Message-Id, related file name and disposition-notification reply id in a
 * TorveNix.TripleStr. They are loaded from sendId.txt under the form's CtrlDir at construction,
 * trimmed to mail.sendId.max entries (2500 by default), and written back by save_sendIdInfo.
 * Lookups and changes each take _info's mLock and release it with mUnlock on every return path.
 * save_sendIdInfo drains the list and sets _info to null, so it has to be the last call on an
 * instance.
 */
using System;
using System.Text;
using System.Windows.Forms;

using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// DispositionIdの対応保存 および 配送状態通知要求の送信管理処理。
	/// </summary>
	/// mail.sendId.max により最大、保持エントリ数を制限できます。
	public class ElvaTo_DispoNotif{

		private TorveNix.TripleStr	_info	= new TorveNix.TripleStr(0);

		private Form1		_form1;

		/// <summary>Class constructor with parameters.</summary>
		/// <param name="f1"></param>
		public ElvaTo_DispoNotif(Form1 f1)
		{
			_form1	= f1;

			load_sendIdInfo();
		}

		/// <summary>To load the sendId info.</summary>
		private void load_sendIdInfo()
		{
			string	str;

			string	path	= _form1.CtrlDir + "\\sendId.txt";
			TorveNix.KjLog	log	= new TorveNix.KjLog(path, false);

			StringUtil	sw	= log.readFile_flags(
									TorveNix.KjLog.rMode.SKIP_EMPTY_LINES
									| TorveNix.KjLog.rMode.ONLY_USE_LF,
									0);
			if(sw == null)	return;

			_info.mLock();
			// Each non-empty line splits on ",::;" into Message-Id, file name and reply id, in
			// that order.
			for(; (str = sw.getTop(true)) != null; ){
				StringUtil	sw2	= new StringUtil(null, 0);
				sw2.split_byString(str, ",::;", true, null);
				_info.add_nM(sw2.get_Item(0), sw2.get_Item(1), sw2.get_Item(2));
			}

			StringUtil	cfg	= _form1.get_cfg();
			int			maxNum;

			maxNum	= cfg.getValue_asInt("mail.sendId.max", 2500);
			// Deletes from the top until within the limit: 2600 loaded lines with a max of 2500
			// drops the first 100.
			while(_info.Length > maxNum){
				_info.deleteTop();
			}
			_info.mUnlock();
		}

		/// <summary>To save the sendId info.</summary>
		public void save_sendIdInfo()
		{
			lock(this){
				if(_info == null)	return;

				string	path	= _form1.CtrlDir + "\\sendId.txt";

				TorveNix.KjFile.changeExtension(path, "bak");
				TorveNix.KjLog	log	= new TorveNix.KjLog(path, true);
				log.writeText_openAfresh("UTF-8", true);

				for(; ; ){
					object[]		sa			= null;

					// Loops until getTop_nM returns NullIndex, writing each triple in the order it
					// was stored.
					if(_info.getTop_nM(ref sa, true) == _info.NullIndex)	break;

					System.Text.StringBuilder	sb	= new System.Text.StringBuilder(512);
					sb.Append(sa[0] as string);
					sb.Append(",::;");
					sb.Append(sa[1] as string);
					sb.Append(",::;");
					sb.Append(sa[2] as string);
					// The trailing separator matches the format load_sendIdInfo splits.
					sb.Append(",::;");

					log.writeText_one(sb.ToString());
				}
				log.Close();

				_info	= null;
			}
		}

		/// <summary>メール送信元 sendId に対する 配送状態通知要求の返信先(dnMailId)を記録します。</summary>
		/// <param name="sendId">保存されている Message-Id と合っていることを前提とします。</param>
		/// <returns></returns>
		public bool setDispoNotif(string sendId, string dnMailId)
		{
			_info.mLock();
			object[]	ar	= null;
			int			idx	= _info.getIndexAndMembers_byTypeA(sendId, ref ar);
			if(idx == _info.NullIndex){
				// Message-Idが見つからなかった。
				_info.mUnlock();
				return false;
			}

			// A missing reply id is filled in; an equal one needs no write, and a different one is
			// overwritten.
			if((ar[2] as string) == null){
				// Message-Idはあったが、dnMailIdは未登録。
				bool	result	= _info.replaceOne_nM(idx, 2, dnMailId);
				_info.mUnlock();
				return result;
			}

			if((ar[2] as string).Equals(dnMailId)){
				// dnMailIdも同じだった。
				_info.mUnlock();
				return true;
			}else{
				// 上書き新規登録
				bool	result	= _info.replaceOne_nM(idx, 2, dnMailId);
				_info.mUnlock();
				return result;
			}
		}

		/// <summary>メール送信の元Message-Idと関連ファイル名を紐付けて保存します。</summary>
		/// <param name="messageId"></param>
		/// <param name="fname"></param>
		public void setSendId(string messageId, string fname)
		{
			_info.mLock();
			_info.addAtLast(messageId, fname);
			_info.mUnlock();
		}

		/// <summary>相対配送指定ファイル名 fnameOld を fnameNew に変更登録します。</summary>
		/// <param name="oldName"></param>
		/// <param name="newName"></param>
		public bool changeFilename(string oldName, string newName)
		{
			_info.mLock();
		
			object[]	ar	= null;
			// Matches oldName against item 1, the file name, and replaces only the first match
			// found.
			int	idx	= _info.getIndexAndMembers_byTypeB(oldName, 1, ref ar);
			if(idx == _info.NullIndex){
				_info.mUnlock();
				return false;
			}

			bool	ret	= _info.replaceOne_nM(idx, 1, newName);
			_info.mUnlock();
			return ret;
		}

		/// <summary>指定Message-Idのメールを送信したか否か判定。</summary>
		/// <param name="messageId">判定アイテム</param>
		/// <returns></returns>
		public string isExists(string messageId)
		{
			object[]	ar	= null;

			if(KjString.isNOZLS(messageId))	return null;

			// Ids are stored with angle brackets, so "abc@host" is looked up as "<abc@host>".
			if(messageId[0] != '<'){
				messageId	= "<" + messageId + ">";
			}

			_info.mLock();
			if(_info.getIndexAndMembers_byTypeA(messageId, ref ar) == _info.NullIndex){
				ar	= null;
			}
			_info.mUnlock();

			if(ar == null)	return null;

			// Returns the file name tied to the Message-Id, or null when it is not found or the id
			// is empty.
			return ar[1] as string;
		}

		/// <summary>取得時の返答メール用情報の登録件数を返します。main.logを参考に調整してください。</summary>
		public int Count
		{
			get{
				return _info.Length;
			}
		}
	}
}
