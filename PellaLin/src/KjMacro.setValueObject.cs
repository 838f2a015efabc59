/*
 * Stores a value of any runtime type into a macro variable. setValue_fromObject resolves the
 * attribute to a hash key and destination type flags, then picks a setter by the object's exact
 * runtime type: string, long or binary. Binary input ends in setValue_fromBinary(KjByte), which
 * checks the destination flags. It stores the bytes in a local or global binary table, decodes
 * them as a UTF-8 string, or reads a little-endian 64-bit integer from offset 0. Every path
 * reports success as a bool and turns exceptions into false.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Globalization;
using TorveNix;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;

namespace PellaLin {
    public partial class KjMacro {

        //======================================================
        //            KjByte version of setValue
        //======================================================

        /// <summary>
        /// KjMacro setValue via an untyped object.  This simplifies the process of
        /// KjMacro support for dynamic object types at the expense of run-time efficiency.  This
        /// version will convert the obj into one of the old setValue types and run those.
        /// </summary>
        public bool setValue_fromObject(TripleStr tStr, string O_attrib, object obj) {
            object key = null;

            try {
                varType Otype; // type of assignment = type of destination = RW
                // A null key means the attribute did not resolve to a variable; Otype carries the
                // destination's flags used by every setter below.
                key = get_varHashkey(tStr, O_attrib, out Otype);
                if (key == null) {
                    // "O:rslt" and "O:result" act as aliases: when one spelling fails to resolve,
                    // the other is tried, ignoring case, before giving up.
                    if ((O_attrib.Equals("O:rslt", StringComparison.OrdinalIgnoreCase))) {
                        key = get_varHashkey(tStr, "O:result", out Otype);
                    } else if (O_attrib.Equals("O:result", StringComparison.OrdinalIgnoreCase)) {
                        key = get_varHashkey(tStr, "O:rslt", out Otype);
                    }
                         
                    if (key == null) {
                        return false;
                    }
                }

                // Matching is by exact type, so int, double, subclasses or other types fall
                // through and the method returns false. A null obj throws here and ends in the
                // catch below.
                Type t = obj.GetType();
                if (t == typeof(string)) {
                    string str = obj as string;
                    if (str == null) {
                        str = "";
                    }
                    return setValue_fromString(str,key,Otype);
                }
                if (t == typeof(Int64)) {
                    long lv = (long)obj;
                    return setValue_fromLong(lv, key, Otype);
                }
                if (t == typeof(bool)) {
                    bool bv = (bool)obj;
                    // Booleans are stored as the lowercase text "true" or "false", made
                    // culture-independent so the result does not vary by locale.
                    string str = bv.ToString().ToLower(CultureInfo.InvariantCulture);
                    return setValue_fromString(str, key, Otype);
                }
                if (t == typeof(byte[])) {
                    byte[] bin = obj as byte[];
                    // A raw byte array is wrapped into a KjByte by the overload below; a KjByte is
                    // passed straight through.
                    return setValue_fromBinary( Otype, key, bin);
                }
                if (t == typeof(KjByte)) {
                    KjByte kjb = obj as KjByte;
                    return setValue_fromBinary( Otype, key, kjb);
                }
            } catch ( Exception e ) {
                // Any exception is logged with its full text, and the method then falls through to
                // return false.
                uLogError("[setValue_fromObject]" + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Wraps the array in a KjByte covering its full length; a null array becomes an empty
        /// KjByte of length 0, so it is still stored rather than rejected.
        /// </summary>
        public bool setValue_fromBinary(varType type, object key, byte[] bin) {
            try {
                KjByte kjb = null;
                if ( key == null ) {
                    return false;
                }

                if ( bin == null ) {
                    kjb = new KjByte(null, 0);
                } else {
                    kjb = new KjByte(bin, bin.Length);
                }
                return setValue_fromBinary(type, key, kjb);
            } catch {
            }
            return false;
        }

        /// <summary>
        /// The flags are tested in the order binary, string, long, and the first set bit decides
        /// the store. A type carrying several of these bits is therefore treated as binary. If none
        /// is set, the method returns false.
        /// </summary>
        public bool setValue_fromBinary(varType type, object key, KjByte kjb) {
            try {
                if (key == null) {
                    return false;
                }

                if ( kjb == null ) {
                    return false;
                }
			
                // binary version

                if ((type & varType.bit_isBinary) == varType.bit_isBinary) { // this is a binary store, castable to type byte[]
                    try {
                        // Hash can only store once per key, so rm then save 

                        // save the byte as local or global scope

                        if ((type & varType.bit_isLocal) == varType.bit_isLocal) {
                            if (_binl.ContainsKey(key) == true) {
                                _binl.Remove(key);
                            }

                            _binl[key] = kjb;
                        } else {

                            if (_bin.ContainsKey(key) == true) {
                                _bin.Remove(key);
                            }

                            _bin[key] = kjb;
                        }
                    } catch {
                        return false;
                    }
                    return true;
                }

                // string version (binary as char array)

                if ((type & varType.bit_isString) == varType.bit_isString) {
                    try {
                        // The bytes are decoded as UTF-8 text, and a null decode result is stored
                        // as an empty string.
                        string estr = kjb.getAs("UTF-8"); 
                        if ( estr == null ) {
                            estr = "";
                        }

                        if ((type & varType.bit_isLocal) == varType.bit_isLocal) {
                            setString_strl(key, estr);
                        } else {
                            setString_str(key, estr);
                        }
                    } catch {
                        return false;
                    }
                    return true;
                }

                // binary to integer version

                if ((type & varType.bit_isLong) == varType.bit_isLong) {
                    try {
                        Int64 ei = (Int64)0L;
                        // Reads eight bytes at offset 0 in little-endian order; for example, bytes
                        // 01 00 00 00 00 00 00 00 give 1. When the read reports failure, nothing
                        // is stored.
                        if ( kjb.read_8byteIntLittleEnd(0,ref ei) == false ) {
                            return false;
                        }
                        if ((type & varType.bit_isLocal) == varType.bit_isLocal) {
                            setLong_intl(key, ei);
                        } else {
                            setLong_int(key, ei);
                        }
                    } catch {
                        return false;
                    }
                    return true;
                }
            } catch {
            }

            // Reached when no type flag matched or an exception escaped the outer try.
            return false;
        }
    }
}
