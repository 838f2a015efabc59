using System;

namespace SecBase {
    /// <summary>
    /// Protocols a secSocket may speak; None means a plain socket.
    /// 6 (SSL3|TLS1) is the Default. Type_* and SSL3Only are the names the mail clients and the
    /// SSL3 handshaker use for the same protocols.
    /// </summary>
    [Flags]
    public enum SecuProtoFlags {
        None        = 0,
        SSL3        = 2,
        TLS1        = 4,
        Default     = SSL3 | TLS1,
        SSL3Only    = SSL3,
        Type_SSL3   = SSL3,
        Type_TLS    = TLS1,
    }

    /// <summary>
    /// How the server certificate is checked: Auto checks chain and name and asks the Verifier
    /// only when that fails; Manual always lets the Verifier decide; noNeed checks nothing.
    /// </summary>
    public enum CredVerifyMode {
        Auto        = 0,
        Manual      = 1,
        noNeed      = 2,
        IG_server   = noNeed,
        mayBe       = Auto,
    }

    /// <summary>
    /// Cipher suites (RSA key exchange, CBC, SHA-1) and the null compression method; -1 is the
    /// error value.
    /// </summary>
    [Flags]
    public enum CipherFlags {
        NullCompressionMethod   = 0x0001,
        Ssa3_GroA_Rsa_aes128sha = 0x0100,    // TLS_RSA_WITH_AES_128_CBC_SHA     0x002F
        Ssa3_GroA_Rsa_aes256sha = 0x0200,    // TLS_RSA_WITH_AES_256_CBC_SHA     0x0035
        Ssa3_GroA_DSS_aes256sha = 0x0400,    // TLS_DHE_DSS_WITH_AES_256_CBC_SHA 0x0038
    }

    public enum ConnectionEnd {
        Client,
        server,
    }

    public enum SslStatus {
        SSL_COMPLETE,
        SSL_CONTINUE,
        SSL_FAILURE,
        SSL_HANDSHAKE_OVER,
        bytesTobetransferred,
    }

    /// <summary>Record content types (the lower-case names are the RFC's).</summary>
    public enum ContentType : byte {
        change_cipher_spec  = 20,
        alert               = 21,
        handshake           = 22,
        application_data    = 23,
        ChangeCipherSpec    = change_cipher_spec,
        Alert               = alert,
        Handshake           = handshake,
        ApplicationData     = application_data,
    }

    /// <summary>Record protocol version: 3.0 is SSL 3.0, 3.1 is TLS 1.0.</summary>
    public struct ProtocolVersion {
        public byte major;
        public byte minor;
        public ProtocolVersion(byte major, byte minor) {
            this.major = major;
            this.minor = minor;
        }
        public override string ToString() { return major + "." + minor; }
    }
}
