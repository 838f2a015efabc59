/*
 * Loads an XML mail-format file and reads the fields of one mail at a time by index. analyze()
 * loads the file, checks that the first child is <mailformat> and sets mailCount. Every getter
 * reads _mailformat, so analyze() must have returned "OK:" before any of them is called. The
 * getters locate the indexed child of <mailformat> and return a fallback (the caller's default,
 * null or "") when the mail or a field is missing. Progress and errors go to the optional DbgLog
 * set through set_log().
 */
using System;
using System.IO;

using TorveNix;

namespace RenvoTix {
public class ElvaTo_XMF
{
	System.Xml.XmlDataDocument _xdoc;
	System.Xml.XmlElement      _xe;
	/// <summary>
	/// Root &lt;mailformat&gt; element found by analyze(); its children are the mails the getters
	/// index.
	/// </summary>
	System.Xml.XmlNode         _mailformat;
	string                     _xmf;

	/// <summary>
	/// Number of children under &lt;mailformat&gt;, set by analyze(); -1 if counting throws, which
	/// analyze() then rejects as below 1.
	/// </summary>
	public	 int	    mailCount;

	TorveNix.DbgLog         _log;

	/// <summary>
	/// Filled by readXmlFile() on a load failure, or with an "NG:" message when the document has no
	/// child.
	/// </summary>
	public string errorCode	= "";

	/// <summary>
	/// Encoding reported by readXmlFile(); stays "?" until a load succeeds.
	/// </summary>
	string _encType	= "?";

	Form1 _f1;

	/// <summary>
	/// Name of the field that holds the address inside an address item. It is read from the first
	/// mail passed to get_address() and then reused for every later call and index, with "address"
	/// as the default.
	/// </summary>
	string _addressKey;

	//-------------------------------------------
	public ElvaTo_XMF(Form1 f1, string xmf) {
		_f1			= f1;
		_xmf		= xmf;
	}
	public void set_log(TorveNix.DbgLog log) {
		_log = log;
	}
	/// <summary>
	/// Logging does nothing until set_log() has supplied a log.
	/// </summary>
	void log(string str) {
		if(_log==null)
			return;

		_log.wLog("[XMF]"+str);
	}
	void eLog(string str, System.Exception ex) {
		if(_log==null)
			return;

		_log.wLog("[!][XMF]"+str);
		if(ex != null) {
			_log.wLog(" Exception Inf:" + ex.ToString());
		}
	}

	public string source {
		get { return _xmf; }
	}

	//-------------------------------------------
	public string analyze() {
		string f_n	= "[analyze]";
		string ret;

		if(!NodeCreator.readXmlFile( _xmf,
											out _xdoc, out _encType,
											out errorCode )) {
			ret = "NG: readXmlFile() error, "+errorCode;
			eLog(f_n+ret, null);
			return ret;
		}
		log(f_n+" _xmf ("+_xmf+", "+_encType+") is loaded in _xdoc");
		int childcount = NodeCreator.get_childCount( _xdoc, ref _xe);
		if(childcount<1) {			// File NotFound, Garbage data, etc.
			errorCode = "NG: empty (XML has no child)";
			ret = "NG: get_childCount() error, "+errorCode;
			eLog(f_n+ret, null);
			return ret;
		}
		log(f_n+" child count="+childcount);

		_mailformat = NodeCreator.get_childNode(_xdoc, ref _xe, 0);
		if(_mailformat==null) {			// File NotFound, Garbage data, etc.
			ret = "NG: XmlNode NotFound, "+_xdoc.OuterXml;
			eLog(f_n+ret, null);
			return ret;
		}
		if(!_mailformat.Name.Equals("mailformat")) {
			ret = "NG: XmlNode exists, but NOT <mailformat>, "+_xdoc.OuterXml;
			eLog(f_n+ret, null);
			return ret;
		}
		// Preset to -1 so that a throw while counting still fails the check below.
		mailCount = -1;
		try {
			mailCount = _mailformat.ChildNodes.Count;
		} catch {} 
		if(mailCount<1) {
			ret = "NG: <mail> is NOT found, Is it XMF? "+_xdoc.OuterXml;
			eLog(f_n+ret, null);
			return ret;
		}

		return "OK:";
	}
	/// <summary>
	/// Returns def when the mail or its subject is missing. enc is overwritten only when
	/// subject-encode exists, so the value passed in acts as the default.
	/// </summary>
	public string get_subject(int index, string def, ref string enc) {
		string f_n	= "[get_subject][idx="+index+"]";

		System.Xml.XmlNode node	= null;
		try {
			node = _mailformat.ChildNodes[index];
		} catch {}
		if(node==null) {
			eLog(f_n+" node mailformat["+index+"] is NOT found."+_mailformat.OuterXml, null);
			return def;
		}
		string ret;
		ret = NodeCreator.get_nodeValue( node, "subject");
		if(ret==null) {
			ret = def;
		}
		string buf = NodeCreator.get_nodeValue( node, "subject-encode");
		if(buf!=null) {
			enc = buf;
		}
		log(f_n+" index="+index+", subj=\""+ret+"\" enc=\""+enc+"\"");

		return ret;
	}

	public StringUtil get_headers(int index) {
		string f_n	= "[get_headers][idx="+index+"]";

		StringUtil	ret	= new StringUtil((StringUtil)null, 0);
		int hn=0;

		System.Xml.XmlNode node	= null;
		try {
			node = _mailformat.ChildNodes[index];
		} catch {}
		if(node==null) {
			eLog(f_n+" node mailformat["+index+"] is NOT found."+_mailformat.OuterXml, null);
		}

		SSSutil sSSutil = NodeCreator.collect_nodeValue(node,
								"x-header", new string[] {"key","value"});
		if(sSSutil==null) {
			return null;
		}

		string[]  pair;
		// The outer loop takes and deletes one remaining entry found by the "*" lookup. Its first
		// element becomes the group tag, and the inner loop removes and reads every entry found
		// under that tag.
		while(true) {
			pair	= null;
			int i=sSSutil.get_byV1_nM("*", out pair);

			if(i<0 || pair==null) {
				break;
			}
			sSSutil.delete_nM(i);
			string tag = pair[0];
			// Defaults used when a group lacks a key or a value, so that case yields "X-Key:
			// NO-VALUE".
			string xkey = "X-Key";
			string xvalue ="NO-VALUE";

			while(true) {
				i=sSSutil.get_byV0_nM(tag, ref pair);
				if(i<0 || pair==null) {
					break;
				}
				sSSutil.delete_nM(i);
				if(pair[1].Equals("key")){
					xkey = pair[2];				// X-Key:
				}
				if(pair[1].Equals("value")){
					xvalue = pair[2];
				}
			}
			// Only {{ClientNumber}} is substituted. With client number 42, "id-{{ClientNumber}}"
			// becomes "id-42", and any other {{...}} text stays as written.
			if(xvalue.IndexOf("{{")>=0) {
				xvalue = xvalue.Replace("{{ClientNumber}}", _f1.Util.ClientNumber.ToString());
			}
			ret.put(xkey+": "+xvalue);
			hn++;
		}
		// Returns null rather than an empty collection when no header was built.
		if(hn<1)
			return null;
		return ret;
	}

	public TripleStr get_To(int index) {
		return get_address(index, "to");
	}
	public TripleStr get_Cc(int index) {
		return get_address(index, "cc");
	}
	public TripleStr get_Bcc(int index) {
		return get_address(index, "bcc");
	}
	public TripleStr get_ReplyTo(int index) {
		return get_address(index, "replyto");
	}

	public TripleStr get_address(int index, string toCcBcc) {
		return get_address(index, toCcBcc, null);
	}

	/// <summary>
	/// Returns one {address, name, sub-info} triple per item under the given tag. It returns null
	/// when the mail, the tag or every address is missing.
	/// </summary>
	public TripleStr get_address(int index, string toCcBcc, string subInfoKey) {
		string f_n	= "[get_address]["+toCcBcc+"]";
		TripleStr ret	= new TripleStr(0);
		if(subInfoKey==null) {
			subInfoKey = "name-encode";
		}

		System.Xml.XmlNode node	= null;
		try {
			node = _mailformat.ChildNodes[index];
		} catch {}
		if(node==null) {
			eLog(f_n+" node mailformat["+index+"] is NOT found."+_mailformat.OuterXml, null);
			return null;
		}

		if(_addressKey==null) {
			_addressKey = NodeCreator.get_nodeValue( node, "address");
			if(_addressKey==null) {
				_addressKey = "address";
			}
		}

		System.Xml.XmlNode cc = NodeCreator.get_childNode( node, toCcBcc);
		if(cc==null) {
			log(f_n+" no "+toCcBcc+" tag in XMF. (1)");
			return null;
		}

		SSSutil sSSutil = NodeCreator.collect_nodeValue( cc,
									toCcBcc+"-item", new string[] {_addressKey,"name",subInfoKey});
		if(sSSutil==null) {
			log(f_n+" no "+toCcBcc+" tag in XMF. (2)");
			return null;
		}

		string[]  pair;
		while(true) {
			pair	= null;
			int i=sSSutil.get_byV1_nM("*", out pair);
			if(i<0 || pair==null) {
				break;
			}
			string targ = pair[0];
			sSSutil.delete_nM(i);

			string address, name, encodesub;
			// These are reset for each group, so a missing name or sub-info field is stored as
			// null.
			address = name = encodesub = null;

			while(true) {
				i=sSSutil.get_byV0_nM(targ, ref pair);
				if(i<0 || pair==null) {
					break;
				}
				sSSutil.delete_nM(i);
				log(f_n+"[DEBUG!] [0]="+pair[0]+" [1]="+pair[1]+" [2]="+pair[2]);
				if(pair[1].Equals(this._addressKey)){
					address = pair[2];
				}
				if(pair[1].Equals("name")){
					name = pair[2];
				}
				if(pair[1].Equals(subInfoKey)) {
					encodesub = pair[2];
				}
			}
			if(KjString.isNOZLS(address))
				continue;

			// 2008-10-31..: NameOfEmail may be "" for Anonymous sender, so NO BLANK LINE --> "To: "; is NO NEED.

			KjString kjstr = new KjString(address);
			// The address is passed through decodeBase64() before it is stored, while name and
			// sub-info are stored as read.
			kjstr.decodeBase64();
			ret.add_nM(new string[] { kjstr.String, name, encodesub });
		}
		if(ret.Length<1)
			return null;
		return ret;
	}

	/// <summary>
	/// Returns "" when there is no body. enc changes only if body-encode exists.
	/// </summary>
	public string get_body(int index, ref string enc) {
		string f_n	= "[get_body][idx="+index+"]";

		System.Xml.XmlNode node	= null;
		try {
			node = _mailformat.ChildNodes[index];
		} catch {}
		if(node==null) {
			eLog(f_n+" node mailformat["+index+"] is NOT found."+_mailformat.OuterXml, null);
		}
		string buf = NodeCreator.get_nodeValue( node, "body-encode");
		if(buf!=null) {
			enc = buf;
		}
		string ret;
		ret = NodeCreator.get_nodeValue( node, "body");
		if(ret==null) {
			return "";
		}
		// Escape handling runs only when a backslash is present. \r\n is replaced first so it
		// becomes one CRLF and is not also matched by the \n and \r steps.
		if(ret.IndexOf('\\')>=0) {
			KjString kjString = new KjString(ret);
			kjString.Replace(@"\r\n", "\r\n", true);
			kjString.Replace(@"\n", "\r\n", true);
			kjString.Replace(@"\r", "\r\n", true);
			kjString.Replace( "\\t", "\t", true);
			kjString.Replace( "\\\\", "\\", true);
			ret = kjString.String;
		}
		// Entity decoding comes after escape handling. A body of "a &lt;b&gt;" becomes "a <b>".
		ret = ret.Replace("&gt;", ">");
		ret = ret.Replace("&lt;", "<");
		return ret;
	}

	/// <summary>
	/// Reads the base64 text under &lt;x509certificate&gt; of the mail and converts it. Any missing
	/// node or exception gives null, and the local errorCode leaves the field of the same name
	/// untouched.
	/// </summary>
	public System.Security.Cryptography.X509Certificates.X509Certificate2 X509cert(int index,
												ref string saveAsFile_path) {
		string f_n	= "[X509cert][idx="+index+"]";

		try {
			System.Xml.XmlNode node	= null;
			try {
				node = _mailformat.ChildNodes[index];
			} catch {}
			if(node==null) {
				return null;
			}
			System.Xml.XmlNode nd	= TorveNix.NodeCreator.get_childNode( node, "x509certificate");
			if(nd==null) {
				return null;
			}
			string base64		= TorveNix.NodeCreator.get_nodeValue( nd, "base64");
			string errorCode;
			System.Security.Cryptography.X509Certificates.X509Certificate2
				ret = KjTcpIp.SecMail_Pkcs.convX509cert_fromBase64( base64,
													ref saveAsFile_path,
													out errorCode);
			return ret;
		} catch {}
		return null;
	}
}
}
