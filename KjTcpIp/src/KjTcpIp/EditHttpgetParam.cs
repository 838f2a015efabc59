using System;
using TorveNix;

namespace KjTcpIp {
	/// <summary>
	/// HTTPゲットメソシドのURL文字刷を編集する
	/// </summary>
	public class EditHttpgetParam {
		private string _proto;
		private string _host;
		private string _path;
		private string _params;
		private string _url_orig;
		/// <summary>
		/// _error starts true, so a constructor that returns early or throws leaves the object
		/// unparsed; remove and replace then return the NG result, and get_Url returns the original
		/// text unchanged.
		/// </summary>
		private bool _error=true;
	///	HTTP GETメソッドのURL文字刷を編集する
	///	
	///	url文字刷を分解する。
		public EditHttpgetParam( string url ){
		try{
			_url_orig=url;
			KjString svurl=new KjString( url );
			// Text without "://" is left unparsed.
			if( !svurl.Divide( "://","" ) ){
				return;
			}
			_proto=svurl.DivFormer;
			svurl.useLatter();
			if( !svurl.Divide( "/","" ) ){
				if( svurl.Divide( "?","" ) ){
					_host=svurl.DivFormer;
					_path="";
					_params=svurl.DivLatter;
					_error=false;
					return;
				}
				_host=svurl.String;
				_path="";
				_params="";
				_error=false;
				return;
			}
			_host=svurl.DivFormer;
			svurl.useLatter();
			if( svurl.Divide( "?","" ) ){
				_path=svurl.DivFormer;
				_params=svurl.DivLatter;
			}
			else{
				_path=svurl.String;
			}
			_error=false;
		}catch{}
		}
	///	HTTPゲットメソシドの文字URL文字刷からパラメータを削除する
	///	＊成功したらKjString.OK_PREFIXに連結して返す
		public string remove( string param_name ){
		try{
			if( _error ){ return KjString.NG_PREFIX+"ERROR:"; }
			// An empty query counts as success: the result has the OK prefix plus "NOZLS:", and
			// nothing is changed.
			if( string.IsNullOrEmpty( _params ) ){
				return KjString.OK_PREFIX+"NOZLS:";
			}
			KjString wparams;
			// The first parameter has no "&" before it, so it is matched as a prefix including
			// "=", which keeps name "a" from matching "ab=1".
			if( _params.StartsWith( param_name+"=", StringComparison.Ordinal ) ){
				wparams=new KjString( _params );
				if( !wparams.Divide( "&","" ) ){
					_params="";
					return KjString.OK_PREFIX;
				}
				_params=wparams.DivLatter;
				return KjString.OK_PREFIX;
			}
			// Every later parameter is matched by "&" plus name plus "=", using an ordinal,
			// case-sensitive search.
			if( _params.IndexOf( "&"+param_name+"=", StringComparison.Ordinal )<0 ){
				return KjString.NG_PREFIX+"NotFound:";
			}
			wparams=new KjString( _params );
			if( !wparams.Divide( "&"+param_name+"=","" ) ){
				return KjString.NG_PREFIX;
			}
			// mhd keeps the parameters before the matched one, without the joining "&".
			string mhd=wparams.DivFormer;
			wparams.useLatter();
			// Example: removing b from "a=1&b=2&c=3" leaves mhd "a=1" and the remainder "c=3", so
			// _params becomes "a=1&c=3".
			if( wparams.Divide( "&","" ) ){
				if( string.IsNullOrEmpty( mhd ) ){
					_params=wparams.DivLatter;
					return KjString.OK_PREFIX;
				}
				if( string.IsNullOrEmpty( wparams.DivLatter ) ){
					_params=mhd;
					return KjString.OK_PREFIX;
				}
				_params=mhd+"&"+wparams.DivLatter;
				return KjString.OK_PREFIX;
			}
			// No "&" after the match means it was the last parameter, so only the earlier ones are
			// kept.
			if( string.IsNullOrEmpty( mhd ) ){
				_params="";
			}
			else{
				_params=mhd;
			}
			return KjString.OK_PREFIX;
		}catch( Exception ex ){
			return KjString.NG_PREFIX+ex.ToString();
		}

		}
	///	HTTPゲットメソシドの文字URL文字刷に含まれるパラメータ値を置換える
	///	＊成功したらKjString.OK_PREFIXを返す
		public string replace( string param_name, string new_value ){
		try{
			if( _error ){ return KjString.NG_PREFIX+"ERROR:"; }
			if( string.IsNullOrEmpty( _params ) ){
				return KjString.OK_PREFIX+"NOZLS:";
			}
			KjString wparams;
			string mms;
			// replace rebuilds the query from the pieces around the match, putting
			// param_name=new_value in the same place.
			if( _params.StartsWith( param_name+"=", StringComparison.Ordinal ) ){
				wparams=new KjString( _params );
				if( !wparams.Divide( "&","" ) ){
					_params=param_name+"="+new_value;
					return KjString.OK_PREFIX;
				}
				if( string.IsNullOrEmpty( wparams.DivLatter ) ){
					_params=param_name+"="+new_value;
				}
				else{
					_params=param_name+"="+new_value+"&"+wparams.DivLatter;
				}
				return KjString.OK_PREFIX;
			}
			if( _params.IndexOf( "&"+param_name+"=", StringComparison.Ordinal )<0 ){
				return KjString.NG_PREFIX+"NotFound:";
			}
			wparams=new KjString( _params );
			if( !wparams.Divide( "&"+param_name+"=","" ) ){
				return KjString.NG_PREFIX;
			}
			mms=wparams.DivFormer;
			wparams.useLatter();
			if( wparams.Divide( "&","" ) ){
				if( string.IsNullOrEmpty( mms ) ){
					if( string.IsNullOrEmpty( wparams.DivLatter ) ){
						_params=param_name+"="+new_value;
					}
					else{
						_params=param_name+"="+new_value+"&"+wparams.DivLatter;
					}
					return KjString.OK_PREFIX;
				}
				if( string.IsNullOrEmpty( wparams.DivLatter ) ){
					_params=mms+"&"+param_name+"="+new_value;
					return KjString.OK_PREFIX;
				}
				// Example: replacing b with 9 in "a=1&b=2&c=3" gives "a=1&b=9&c=3".
				_params=mms+"&"+param_name+"="+new_value+"&"+wparams.DivLatter;
				return KjString.OK_PREFIX;
			}
			if( string.IsNullOrEmpty( mms ) ){
				_params=param_name+"="+new_value;
			}
			else{
				_params=mms+"&"+param_name+"="+new_value;
			}
			return KjString.OK_PREFIX;
		}catch( Exception ex ){
			return KjString.NG_PREFIX+ex.ToString();
		}

		}
	///	解析が済んだ文字URLを取得する
		public string get_Url(){
			if( _error ){ return _url_orig; }
			if( string.IsNullOrEmpty( _path ) ){
				if( string.IsNullOrEmpty( _params ) ){
					return _proto+"://"+_host+"/";
				}
				return _proto+"://"+_host+"/?"+_params;
			}
			if( string.IsNullOrEmpty( _params ) ){
				return _proto+"://"+_host+"/"+_path;
			}
			return _proto+"://"+_host+"/"+_path+"?"+_params;
		}
	}
}
