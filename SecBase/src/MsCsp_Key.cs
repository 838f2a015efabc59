/*
 * Wraps CryptoAPI key handles: it acquires a certificate's private key through its provider,
 * exports a private key as a PRIVATEKEYBLOB byte array, imports public key info into a provider
 * key handle, and exports a public key as a PUBLICKEYBLOB into unmanaged memory, from which an
 * RSAParameters with big-endian exponent and modulus is built. Native handles and the exported
 * buffer live in fields and are released by the free_ methods, which Dispose calls in turn.
 * get_exportPubKey must succeed before the modulus and exponent getters return meaningful data.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security;
using TorveNix;
namespace SecBase {
    public class MsCsp_Key {
        #region "Access keys"

        #region "DLL methods"
        // ====================================================
        // * Import a public key into the provider.
        //   The key handle is returned through phKey; the return value is 0 on error.
        [DllImport("crypt32.dll", SetLastError = false)]
        public extern static int CryptImportPublicKeyInfoEx(int hCryptProv, int dwCertEncodingType, ref Cert_pubKeyInf pInfo, int aiKeyAlg, int dwFlags, IntPtr pvAuxInfo, ref int phKey);


        // ====================================================
        // * Exports an encrypted or plaintext key from a cryptographic service provider (CSP) into a key 
        //   BLOB.
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static int CryptExportKey(int hKey, int hExpKey, int dwBlobType, int dwFlags, IntPtr pbData, ref int pdwDataLen);

        /// <summary>
        /// Same entry point as above, but the output goes straight into a managed array;
        /// export_privKey uses this overload after sizing the buffer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static int CryptExportKey(int hKey, int hExpKey, int dwBlobType, int dwFlags, byte[] pbData, ref int pdwDataLen);
        #endregion
        public TorveNix.DbgLog Log {
            get { return _log; }
            set { _log = value; } 
        }

        /// <summary>
        /// Logging is a no-op without a log, and any exception thrown by the log itself is
        /// swallowed so logging never disturbs key handling.
        /// </summary>
        private void log(string str) { if (_log == null) return; try { _log.wLog("[MsCsp_Key]" + str); } catch { } }
        private void eLog(string str, Exception ex) { if (_log == null) return; try { _log.wLog("[!][MsCsp_Key]" + str); if(ex != null)_log.wLog(" Exception Inf:" + ex.ToString()); } catch { } }

        private TorveNix.DbgLog   _log;
        /// <summary>
        /// Unmanaged copy of the exported PUBLICKEYBLOB; zero when nothing is exported.
        /// </summary>
        IntPtr                  _expBuff = IntPtr.Zero;
        /// <summary>
        /// Header read from _expBuff; its bitlen sets how many modulus bytes follow it in the
        /// buffer.
        /// </summary>
        Blob_pubKey             _pkb;
        /// <summary>
        /// Handle from importPubKey, destroyed by free_importedPubKeyHandle.
        /// </summary>
        int                     _phKey;
        int                     _privateKey;
        int                     _provider;
        int                     _keySpec;
        /// <summary>
        /// Set when CryptAcquireCertificatePrivateKey reports that the caller owns the provider, so
        /// free_privateKey may release it.
        /// </summary>
        bool                    _mustFreeProv;
        // -------------------------------------------------

        public  MsCsp_Key(TorveNix.DbgLog log){
            _log = log;
        }
        // -------------------------------------------------
        ~MsCsp_Key(){
            Dispose();
        }
        /// <summary>
        /// Called by the finalizer as well; each free_ method resets its field to zero, so a repeat
        /// call does not free the same handle twice.
        /// </summary>
        public void Dispose() {
            free_exportedPubKey();
            free_importedPubKeyHandle();
            free_privateKey(true);
        }
        // ---------------------------------
        //  Exported as Blob, onto _expBuff
        public bool get_exportPubKey(int key) {
            string logPrefix = "[get_exportPubKey][key=" + key + "]";
            if (key < 1) return false;
            try {
                // A previous export is released first so its unmanaged buffer is not lost when
                // _expBuff is overwritten.
                if (_expBuff != IntPtr.Zero) free_exportedPubKey();
                int exportSize = 0;
                // The first call passes a null buffer only to learn the required size in
                // exportSize.
                if (CryptExportKey(key, 0, SspiDeclarations.PUBLICKEYBLOB, 0, IntPtr.Zero, ref exportSize) == 0) {
                    eLog(logPrefix + " CryptExportKey() returned false.", null); 
                    return false;
                }
                                    _expBuff    = Marshal.AllocHGlobal(exportSize);
                if (CryptExportKey(key, 0, SspiDeclarations.PUBLICKEYBLOB, 0, _expBuff, ref exportSize) == 0) {
                    eLog(logPrefix + "CryptExportKey() returned false. size=" + exportSize, null); 
                    free_exportedPubKey();
                    return false;
                }
                                    // The blob starts with the fixed Blob_pubKey header; the
                                    // modulus bytes follow directly after it.
                                    _pkb        = (Blob_pubKey)Marshal.PtrToStructure(_expBuff, typeof(Blob_pubKey));
                // Only an RSA public key blob is accepted, since the modulus reading below assumes
                // that layout.
                if (_pkb.magic != SspiDeclarations.RSA1) {
                    free_exportedPubKey(); 
                    return false;
                }
                return true;
            } catch (Exception ex) { eLog(logPrefix + " Excep!", ex); }
            free_exportedPubKey(); 
            return false;
        }
        public void free_exportedPubKey() {
            lock (this) {
                if (_expBuff != IntPtr.Zero) {
                    Marshal.FreeHGlobal(_expBuff);
                    _expBuff = IntPtr.Zero;
                }
            }
        }
        public byte[] get_exponentInBigEndian() {
            // Uses the exponent saved in _pkb by the last successful get_exportPubKey.
            return KjByte.convIntToBigEndianArray(_pkb.pubexp);
        }
        public byte[] get_modulusInBigEndian() {
            if (_expBuff == IntPtr.Zero) return null;
            // The modulus starts right after the header; Marshal.SizeOf gives the header size from
            // the struct layout.
            IntPtr p    = new IntPtr(_expBuff.ToInt64() + Marshal.SizeOf(typeof(Blob_pubKey)));
            // bitlen is in bits, so a 2048-bit key gives a 256-byte modulus.
            byte[] mod  = new byte[_pkb.bitlen / 8];
            Marshal.Copy(p, mod, 0, mod.Length);
            // The blob stores the modulus little-endian, while RSAParameters expects big-endian,
            // hence the reversal.
            Array.Reverse(mod);
            return mod;
        }
        public RSAParameters create_RSAparam() {
            RSAParameters prm = new RSAParameters();
                          prm.Exponent  = get_exponentInBigEndian();
                          prm.Modulus   = get_modulusInBigEndian();
            return prm;
        }
        public int importPubKey(int keyConHdl, ref Cert_pubKeyInf pki) {
            string logPrefix = "[CspHandle_appKeyContainer][keyConHdl=" + keyConHdl + "]";
            log(logPrefix + " Enter.");
            try {
                _phKey  = 0;
                // The returned handle is also kept in _phKey so free_importedPubKeyHandle can
                // destroy it later.
                if (CryptImportPublicKeyInfoEx(keyConHdl, 65537, ref pki, 0, 0, IntPtr.Zero, ref _phKey) == 0) {
                    eLog(logPrefix + " Excep! CryptImportPublicKeyInfoEx()", null);
                    return 0;
                }
                log(logPrefix + " End.  _phKey=" + _phKey);
                return  _phKey;
            } catch (Exception ex) { eLog(logPrefix + " Excep!", ex); }
            return 0;
        }
        public void free_importedPubKeyHandle() {
            // Checked again inside the lock so two callers cannot both destroy the same handle.
            if(_phKey != 0){
                lock (this) {
                    if (_phKey != 0) SspiProvider.CryptDestroyKey(_phKey);
                    _phKey = 0;
                }
            }
        }
        // -------------------------------------------
        // *  Returns -1 if the handle is invalid.
        // *          -2 if export() returns false.
        // *          size if success.
        public int getSize_privKeyBuffer(int privateKey) {
            string logPrefix = "[alloc_privKeyBuffer]";
            int exportSize   = 0;
            try {
                if (privateKey < 1) return -1;
                // A failure reported as ERROR_MORE_DATA still counts as success here, because only
                // the size is wanted from this call.
                if (CryptExportKey(privateKey, 0, SspiDeclarations.PRIVATEKEYBLOB, 0, IntPtr.Zero, ref exportSize) == 0 && 
                    Marshal.GetLastWin32Error() != SspiDeclarations.ERROR_MORE_DATA) 
                {
                    eLog(logPrefix + " CryptExportKey() returned false", null); 
                    return -2;
                }
            }
            catch (Exception ex) { eLog(logPrefix + " Excep! ", ex); }
            // After an exception this returns whatever exportSize held, usually 0, which
            // export_privKey treats as failure.
            return exportSize;
        }
        // ------------------------------------        
        public byte[] export_privKey(int privateKey) {
            string logPrefix = "[export_privKey]";
            int exportSize   = getSize_privKeyBuffer(privateKey);
            // Both -1 and -2 from the size query, and a zero size, end the export here.
            if (exportSize < 1) return null;
            byte[] expBuff   = new byte [exportSize];
            if (CryptExportKey(privateKey, 0, SspiDeclarations.PRIVATEKEYBLOB, 0, expBuff, ref exportSize) == 0) {
                eLog(logPrefix + " CryptExportKey() returned false", null);
                return null;
            }
            return expBuff;
        }
        public int KeySpec {
            get { return _keySpec; }
        }
        // -------------------------
        // Call before using anything
        //  $rtn private key handle; <1 if error
        public int get_privateKey(IntPtr certHdl) {
            string logPrefix = "[get_privateKey]";
            // Once a provider is held, the cached handle is returned and certHdl is ignored until
            // free_privateKey clears _provider.
            if (_provider != 0) return _privateKey;
            int mastFreeFlag = 0;
            int mustFreeProv = 0;
            _keySpec         = 0;
            _privateKey      = 0;
            _provider        = 0;
            _mustFreeProv    = false;

            // Without an interactive user, the silent flag keeps the provider from showing any UI.
            if (!System.Environment.UserInteractive) mastFreeFlag |= Crypt32iop.CRYPT_ACQUIRE_SILENT_FLAG;
            try {
                if (Crypt32iop.CryptAcquireCertificatePrivateKey(certHdl, mastFreeFlag, IntPtr.Zero, ref _provider, ref _keySpec, ref mustFreeProv) == 0) {
                    eLog(logPrefix + " CryptAcquireCertificatePrivateKey() returned false.", null); 
                    // Negative results tell failures apart: -1 acquisition failed, -2 it threw, -3
                    // the user key could not be opened.
                    return    -1;
                }
            } catch (Exception ex) { eLog(logPrefix + " Excep! ", ex); 
                return      -2; 
            }
            if (mustFreeProv == 1) {
                _mustFreeProv = true;
            }
            // --------------------------------
            // mustFreeProv == 0, _provider should not be freed.
            if(SspiProvider.CryptGetUserKey(_provider, _keySpec, ref _privateKey) == 0) {
                eLog(logPrefix + " CryptGetUserKey() returned false", null); 
                // A provider owned by this object is released right away on failure so it is not
                // held with no key.
                if (_mustFreeProv) free_privateKey(true);
                return -3;
            }
            return _privateKey;
        }
        // ---------------------------------------
        // Call to free up the private key handle.
        public void free_privateKey(bool freeIt) {
            // With freeIt false the handles are only forgotten, not destroyed, leaving them to
            // whoever else owns them.
            if (!freeIt) {
                _mustFreeProv   = false;
                _privateKey     = 0;
                _provider       = 0;
                _keySpec        = 0;
                return;
            }
            if (_privateKey != 0) {
                try { SspiProvider.CryptDestroyKey(_privateKey); }
                catch (Exception ex) { eLog("[free_privateKey] Excep! ", ex); }
            }
            // A provider not owned by this object is never released here; only the fields are
            // cleared.
            if (!_mustFreeProv) {
                _privateKey     = 0;
                _provider       = 0;
                _keySpec        = 0;
                return;
            }
            if (_provider == 0) {
                _mustFreeProv   = false;
                _privateKey     = 0;
                _keySpec        = 0;
                return;
            }
            try {
                // Release happens only when this object owns a nonzero provider, matching the flag
                // set in get_privateKey.
                SspiProvider.CryptReleaseContext(_provider, 0);
            }
            catch (Exception ex) { eLog("[free_privateKey] Excep! ", ex); }
            _mustFreeProv       = false;
            _privateKey         = 0;
            _provider           = 0;
            _keySpec            = 0;
        }
        // -----------------------------------------------
        #region "Public key internal structure"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Blob_pubKey {
            public byte bType;
            public byte bVersion;
            public  short reserved;
            public int aiKeyAlg;
            public int magic;
            public int bitlen;
            public int pubexp;
        }
        #endregion
        #endregion
    }
}
