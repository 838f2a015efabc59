using System;
using System.Runtime.InteropServices;

namespace SecBase {
    /// <summary>CryptoAPI constants used by MsCsp_Key.</summary>
    public class SspiDeclarations {
        public const int PUBLICKEYBLOB      = 0x6;
        public const int PRIVATEKEYBLOB     = 0x7;
        public const int RSA1               = 0x31415352;   // "RSA1"
        public const int ERROR_MORE_DATA    = 234;
    }

    /// <summary>CryptoAPI key and provider handles (advapi32, Windows only).</summary>
    public class SspiProvider {
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static int CryptDestroyKey(int hKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static int CryptGetUserKey(int hProv, int dwKeySpec, ref int phUserKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static int CryptReleaseContext(int hProv, int dwFlags);
    }

    /// <summary>Certificate contexts and stores (crypt32, Windows only).</summary>
    public class Crypt32iop {
        public const int CRYPT_ACQUIRE_SILENT_FLAG = 0x40;
        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static int CryptAcquireCertificatePrivateKey(IntPtr pCert, int dwFlags, IntPtr pvReserved, ref int phCryptProv, ref int pdwKeySpec, ref int pfCallerFreeProv);
        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static int CertFreeCertificateContext(IntPtr pCertContext);
        [DllImport("crypt32.dll", SetLastError = true)]
        public extern static int CertCloseStore(IntPtr hCertStore, int dwFlags);
    }

    /// <summary>CERT_PUBLIC_KEY_INFO: algorithm OID and parameters, then the key bit string.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Cert_pubKeyInf {
        public IntPtr   pszObjId;
        public int      ParamCbData;
        public IntPtr   ParamPbData;
        public int      KeyCbData;
        public IntPtr   KeyPbData;
        public int      KeyUnusedBits;
    }
}
