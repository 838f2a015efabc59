/*
 * Owns a CSP handle, a certificate store, a certificate context and a key handle, and releases
 * each through native crypto calls. Each setter frees the handle it replaces before storing the
 * new value. Dispose frees whatever remains, whether it is called directly or from the finalizer,
 * and ignores errors from each release.
 */
using System;
using SecBase;
using TorveNix;

namespace SecCert
{
	// This class will free certificate handles

	public class CertHdl {
		bool _disposed;
		nint _storeHdl = IntPtr.Zero;
		nint _certContext = IntPtr.Zero;
		int _cspHdl;
		int _hCryptKey;

		/// <summary>
		/// The CSP handle is set only here and is released by Dispose.
		/// </summary>
		public CertHdl(int cspHdl)
		{
			_cspHdl = cspHdl;
		}

		public int Csp
		{
			get
			{
				return _cspHdl;
			}
		}

		public nint Context
		{
			set {
				if (_certContext != IntPtr.Zero) {
					try {
						Crypt32iop.CertFreeCertificateContext(_certContext);
					} catch {};
				}

				_certContext = value;
			}
			get
			{
				return _certContext;
			}
		}

		public nint Store
		{
			set {
				if (_storeHdl != IntPtr.Zero) {
					try {
						Crypt32iop.CertCloseStore(_storeHdl, 0);
					} catch {};
				}

				_storeHdl = value;
			}
			get
			{
				return _storeHdl;
			}
		}

		public int CryptKey
		{
			set {
				if (_hCryptKey != 0) {
					try {
						SspiProvider.CryptDestroyKey(_hCryptKey);
					} catch {};
				}

				_hCryptKey = value;
			}
			get
			{
				return _hCryptKey;
			}
		}

		// Destructor
		~CertHdl()
		{
			Dispose();
		}

		/// <summary>
		/// Dispose class properties.
		/// </summary>
		public void Dispose()
		{
			// The flag is checked and set under a lock, so only the first call releases the
			// handles.
			lock (this) {
				if (_disposed)
					return;

				_disposed = true;
			}

			if (_certContext != IntPtr.Zero) {
				try {
					Crypt32iop.CertFreeCertificateContext(_certContext);
				} catch {};

				_certContext = IntPtr.Zero;
			}

			// Unlike the other handles, zero passes this test and is released too.
			if (_cspHdl >= 0) {
				try {
					SspiProvider.CryptReleaseContext(_cspHdl, 0);
				} catch {};

				_cspHdl = 0;
			}

			if (_storeHdl != IntPtr.Zero) {
				try {
					Crypt32iop.CertCloseStore(_storeHdl,
									0);} catch {};
				_storeHdl = IntPtr.Zero;
			}
			if (_hCryptKey != 0) {
				try {
					SspiProvider.CryptDestroyKey(_hCryptKey);
				} catch {};
				_hCryptKey = 0;
			}
		}
	}
}
