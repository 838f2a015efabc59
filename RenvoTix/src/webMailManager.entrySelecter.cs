using System;
using TorveNix;

namespace RenvoTix
{
	internal partial class webMailManager
	{
		//=================================
		//	削除・編集・表示用のエントリ一覧を取得する
		//--説明--
		//	ネーム(ユーザ)・"type:user"・説明 の3つ組を返す (deleteEntry_Ev 等が "type:user" を分割する)。
		//---------
		string[] getEntrySelecter(bool wLock)
		{
			string[] nm = null;
			if(_dSet.DataSet==null)	return null;
			if(wLock)	_dSet.mLock();
			try{
				nm = new string[_dSet.RowCount * 3];
				for(int i=0, ii=0; i<_dSet.RowCount; i++, ii+=3)
				{
					string user = _dSet.get_contentsStr(0, i, "user", "???");
					nm[ii] = _dSet.get_contentsStr(0, i, "name", "???") + "  (user=" + user + ")";
					nm[ii + 1] = _dSet.get_contentsInt(0, i, "type", 0) + ":" + user;
					nm[ii + 2] = "アクセス間隔:" + _dSet.get_contentsInt(0, i, "interval", 0) + "[sec]";
				}
			}catch{}
			if(wLock)	_dSet.mUnlock();
			return nm;
		}
	}
}
