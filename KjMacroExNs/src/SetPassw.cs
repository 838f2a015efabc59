using System;
using TorveNix;

namespace KjMacroExNs
{
	/// <summary>
	/// IDとパスワードの記録 (aka Rijndael): the storage part of 005 RenvoTix SetPassw, which derives from this
	/// class, kept here so that both 005 and KjMacroEx reach it.
	/// </summary>
	public class SetPassw
	{
		protected static string encSeed = "<ENCRYPTION_SEED>";

		/// <summary>
		/// ID, PASSWを取得. (static)
		/// </summary>
		public static string[] getPassw( string key, registryFile reg )
		{
			string[] retStrs = new string[2];
			retStrs[0] = null;
			try
			{
				if( key.Length < 1 )
				{
					retStrs[1] =  "NG: key is NOZLS";
					return retStrs;
				}

				string reg_key = "pimento." + EncDec.simpleEncrypt( key );
				KjString ks_reged = new KjString( reg.getString( reg_key, null ) );

				if( ks_reged.NOZLS )
				{
					retStrs[1] =  "NG: Not Registed, reg_key=" + reg_key;
					return retStrs;
				}
				if( !ks_reged.Divide( "☣☣", null ) )
				{
					retStrs[1] =  "NG: Broken? " +ks_reged.String;
					return null;
				}

				retStrs[0] = KjCrypt.RijndaelUtil.simpleDecrypt( encSeed, ks_reged.DivFormer );

				retStrs[1] = KjCrypt.RijndaelUtil.simpleDecrypt( encSeed, ks_reged.DivLatter );
				return retStrs;
			}
			catch( Exception e )
			{
				retStrs[1] =  "NG:" + e.ToString();
			}
			return retStrs;
		}//

		/// <summary>
		/// ID, PASSWの登録. (static)
		/// </summary>
		public static string setPassw( string key, registryFile reg, string id, string passw )
		{
			if( KjString.isNOZLS(key) ) return "NG: key is NOZLS";
			if( KjString.isNOZLS(id) ) return "NG: id is NOZLS";
			if( KjString.isNOZLS(passw) ) return "NG: passw is NOZLS";

			string reg_key = "pimento." + EncDec.simpleEncrypt( key );
	
			string id_reged = KjCrypt.RijndaelUtil.simpleEncrypt( encSeed, id, "UTF-8" );
			string passw_reged = KjCrypt.RijndaelUtil.simpleEncrypt( encSeed, passw, "UTF-8" );

			reg.setString( reg_key, id_reged +"☣☣"+ passw_reged );
			return "OK:";
		}//
	}
}
