/*
 * Builds numeric algorithm identifiers by OR-ing three bit fields: a class in bits 13 to 15, a
 * type in bits 9 to 12, and a sub-identifier (SID) in the low bits. CryptAlgClass, CryptAlgType
 * and CryptAlgSID hold the pieces already shifted into place, and each CryptAlg member combines
 * one of each. Every piece is cast to uint before the OR because C# does not allow a bitwise OR
 * between values of different enum types. The same SID number is reused across classes and types,
 * so only the full combined value tells two algorithms apart.
 */
namespace PMS105CL
{
    /// <summary>
    /// Each member's value is class | type | SID; for example CALG_MD5 is 4&lt;&lt;13 (32768) | 0 |
    /// 3, which gives 32771, or 0x8003.
    /// </summary>
    public enum CryptAlg : uint
    {
    CALG_MD2 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_MD2),
    CALG_MD4 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_MD4),
    CALG_MD5 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_MD5),
    CALG_SHA = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SHA),
    /// <summary>
    /// CALG_SHA1 has the same value as CALG_SHA because ALG_SID_SHA and ALG_SID_SHA1 are both 4, so
    /// Enum.ToString on that value may return either name.
    /// </summary>
    CALG_SHA1 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SHA1),
    CALG_MAC = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_MAC),

    // Algid
    CALG_RSA_SIGN = ((uint)CryptAlgClass.ALG_CLASS_SIGNATURE | (uint)CryptAlgType.ALG_TYPE_RSA | (uint)CryptAlgSID.ALG_SID_RSA_ANY),
    CALG_DSS_SIGN = ((uint)CryptAlgClass.ALG_CLASS_SIGNATURE | (uint)CryptAlgType.ALG_TYPE_DSS | (uint)CryptAlgSID.ALG_SID_DSS_ANY),
    /// <summary>
    /// With both type and SID at zero, CALG_NO_SIGN is just the signature class bit, 8192 (0x2000).
    /// </summary>
    CALG_NO_SIGN = ((uint)CryptAlgClass.ALG_CLASS_SIGNATURE | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_ANY),

    /// <summary>
    /// CALG_RSA_KEYX differs from CALG_RSA_SIGN only in its class bits: 5&lt;&lt;13 instead of
    /// 1&lt;&lt;13.
    /// </summary>
    CALG_RSA_KEYX = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_RSA | (uint)CryptAlgSID.ALG_SID_RSA_ANY),

    CALG_DES = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_DES),

    CALG_3DES_112 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_3DES_112),
    CALG_3DES = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_3DES),

    CALG_DESX = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_DESX),

    CALG_RC2 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_RC2),
    /// <summary>
    /// RC4 uses the stream type (4&lt;&lt;9) instead of block, so its value is 24576 | 2048 | 1 =
    /// 26625 (0x6801).
    /// </summary>
    CALG_RC4 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_STREAM | (uint)CryptAlgSID.ALG_SID_RC4),

    CALG_SEAL = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_STREAM | (uint)CryptAlgSID.ALG_SID_SEAL),

    CALG_DH_SF = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_DH | (uint)CryptAlgSID.ALG_SID_DH_SANDF),
    CALG_DH_EPHEM = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_DH | (uint)CryptAlgSID.ALG_SID_DH_EPHEM),
    CALG_AGREEDKEY_ANY = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_DH | (uint)CryptAlgSID.ALG_SID_AGREED_KEY_ANY),
    CALG_KEA_KEYX = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_DH | (uint)CryptAlgSID.ALG_SID_KEA),
    /// <summary>
    /// CALG_HUGHES_MD5 reuses the MD5 SID under the key-exchange class, so it is 40960 | 3 = 40963,
    /// while CALG_MD5 is 32771.
    /// </summary>
    CALG_HUGHES_MD5 = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_MD5),
    CALG_SKIPJACK = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_SKIPJACK),
    CALG_TEK = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_TEK),

    CALG_CYLINK_MEK = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_CYLINK_MEK),
    CALG_SSL3_SHAMD5 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SSL3SHAMD5),

    /// <summary>
    /// The secure-channel members all share the message-encrypt class (2&lt;&lt;13) and the
    /// secure-channel type (6&lt;&lt;9) and differ only by SID; SSL3 master is 16384 | 3072 | 1 =
    /// 19457 (0x4C01).
    /// </summary>
    CALG_SSL3_MASTER = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_SSL3_MASTER),
    CALG_SCHANNEL_MASTER_HASH = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_SCHANNEL_MASTER_HASH),
    CALG_SCHANNEL_MAC_KEY = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_SCHANNEL_MAC_KEY),
    CALG_SCHANNEL_ENC_KEY = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_SCHANNEL_ENC_KEY),
    CALG_PCT1_MASTER = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_PCT1_MASTER),
    CALG_SSL2_MASTER = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_SSL2_MASTER),
    CALG_TLS1_MASTER = ((uint)CryptAlgClass.ALG_CLASS_MSG_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_SECURECHANNEL | (uint)CryptAlgSID.ALG_SID_TLS1_MASTER),
    CALG_RC5 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_RC5),

    CALG_HMAC = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_HMAC),
    CALG_TLS1PRF = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_TLS1PRF),
    CALG_HASH_REPLACE_OWF = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_HASH_REPLACE_OWF),

    /// <summary>
    /// The AES members take SIDs 14 to 17 in the block data-encrypt space; CALG_AES_256 is 24576 |
    /// 1536 | 16 = 26128 (0x6610).
    /// </summary>
    CALG_AES_128 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_AES_128),
    CALG_AES_192 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_AES_192),
    CALG_AES_256 = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_AES_256),
    CALG_AES = ((uint)CryptAlgClass.ALG_CLASS_DATA_ENCRYPT | (uint)CryptAlgType.ALG_TYPE_BLOCK | (uint)CryptAlgSID.ALG_SID_AES),


    /// <summary>
    /// The SHA-2 hashes sit in the hash class with SIDs 12 to 14, so CALG_SHA_256 is 32768 | 12 =
    /// 32780 (0x800C).
    /// </summary>
    CALG_SHA_256 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SHA_256),
    CALG_SHA_384 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SHA_384),
    CALG_SHA_512 = ((uint)CryptAlgClass.ALG_CLASS_HASH | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_SHA_512),

    CALG_ECDH = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_DH | (uint)CryptAlgSID.ALG_SID_ECDH),
    /// <summary>
    /// CALG_ECMQV uses type ANY rather than DH, so with SID 1 its value is 40960 | 1 = 40961.
    /// </summary>
    CALG_ECMQV = ((uint)CryptAlgClass.ALG_CLASS_KEY_EXCHANGE | (uint)CryptAlgType.ALG_TYPE_ANY | (uint)CryptAlgSID.ALG_SID_ECMQV),

    /// <summary>
    /// ECDSA shares the DSS type with CALG_DSS_SIGN, and SID 3 is the only thing that sets it
    /// apart.
    /// </summary>
    CALG_ECDSA = ((uint)CryptAlgClass.ALG_CLASS_SIGNATURE | (uint)CryptAlgType.ALG_TYPE_DSS | (uint)CryptAlgSID.ALG_SID_ECDSA),
}

    /// <summary>
    /// Class values are 0 to 7 shifted left by 13, so they fill bits 13 to 15 and never overlap the
    /// type or SID fields.
    /// </summary>
    public enum CryptAlgClass : uint
    {
        ALG_CLASS_ANY = (0),
        ALG_CLASS_SIGNATURE = (1 << 13),
        ALG_CLASS_MSG_ENCRYPT = (2 << 13),
        ALG_CLASS_DATA_ENCRYPT = (3 << 13),
        ALG_CLASS_HASH = (4 << 13),
        ALG_CLASS_KEY_EXCHANGE = (5 << 13),
        /// <summary>
        /// ALG_CLASS_ALL sets all three class bits, so (uint)alg &amp;
        /// (uint)CryptAlgClass.ALG_CLASS_ALL extracts the class from any CryptAlg value.
        /// </summary>
        ALG_CLASS_ALL = (7 << 13)
    }

    /// <summary>
    /// SID numbers restart for each family, so several names share one value (0 for ALG_SID_ANY,
    /// RSA_ANY and DSS_ANY; 4 for SHA and SHA1). Converting a SID value back to a name therefore
    /// cannot tell which family was meant.
    /// </summary>
    public enum CryptAlgSID : uint
    {
        ALG_SID_ANY = (0),

        // Some SIDs can be used in multiple Algids
        ALG_SID_RSA_ANY = 0,
        ALG_SID_RSA_PKCS = 1,
        ALG_SID_RSA_MSATWORK = 2,
        ALG_SID_RSA_ENTRUST = 3,
        ALG_SID_RSA_PGP = 4,

        ALG_SID_DSS_ANY = 0,
        ALG_SID_DSS_PKCS = 1,
        ALG_SID_DSS_DMS = 2,
        /// <summary>
        /// ALG_SID_ECDSA is 3, as are ALG_SID_3DES, ALG_SID_MD5 and others, so only the class and
        /// type bits around it pick out ECDSA.
        /// </summary>
        ALG_SID_ECDSA = 3,
        // Block Cipher Sub ALG_IDs
        ALG_SID_DES = 1,
        ALG_SID_3DES = 3,
        ALG_SID_DESX = 4,
        ALG_SID_IDEA = 5,
        ALG_SID_CAST = 6,
        ALG_SID_SAFERSK64 = 7,
        ALG_SID_SAFERSK128 = 8,
        ALG_SID_3DES_112 = 9,
        ALG_SID_CYLINK_MEK = 12,
        ALG_SID_RC5 = 13,

        ALG_SID_AES_128 = 14,
        ALG_SID_AES_192 = 15,
        ALG_SID_AES_256 = 16,
        ALG_SID_AES = 17,

        ALG_SID_SKIPJACK = 10,
        ALG_SID_TEK = 11,

        /// <summary>
        /// RC2 (2), RC4 (1) and SEAL (2) are told apart by the block or stream type bits, not by
        /// SID alone.
        /// </summary>
        ALG_SID_RC2 = 2,

        ALG_SID_RC4 = 1,

        ALG_SID_SEAL = 2,

        // Diffie-Hellman Sub ALG_IDs


        ALG_SID_DH_SANDF = 1,
        ALG_SID_DH_EPHEM = 2,
        ALG_SID_AGREED_KEY_ANY = 3,
        ALG_SID_KEA = 4,

        ALG_SID_ECDH = 5,

        ALG_SID_MD2 = 1,
        ALG_SID_MD4 = 2,
        ALG_SID_MD5 = 3,
        ALG_SID_SHA = 4,
        ALG_SID_SHA1 = 4,
        ALG_SID_MAC = 5,
        ALG_SID_RIPEMD = 6,
        ALG_SID_RIPEMD160 = 7,
        ALG_SID_SSL3SHAMD5 = 8,
        ALG_SID_HMAC = 9,
        ALG_SID_TLS1PRF = 10,
        ALG_SID_HASH_REPLACE_OWF = 11,
        ALG_SID_SHA_256 = 12,
        ALG_SID_SHA_384 = 13,
        ALG_SID_SHA_512 = 14,

        ALG_SID_SSL3_MASTER = 1,
        ALG_SID_SCHANNEL_MASTER_HASH = 2,
        ALG_SID_SCHANNEL_MAC_KEY = 3,
        ALG_SID_PCT1_MASTER = 4,
        ALG_SID_SSL2_MASTER = 5,
        ALG_SID_TLS1_MASTER = 6,
        ALG_SID_SCHANNEL_ENC_KEY = 7,

        ALG_SID_ECMQV = 1
    }

    /// <summary>
    /// Type values are 0 to 6 shifted left by 9, so they sit in bits 9 to 12, between the SID bits
    /// below and the class bits above. The SIDs here are at most 17 and stay under 512
    /// (1&lt;&lt;9).
    /// </summary>
    public enum CryptAlgType : uint
    {
        ALG_TYPE_ANY = (0),
        ALG_TYPE_DSS = (1 << 9),
        ALG_TYPE_RSA = (2 << 9),
        ALG_TYPE_BLOCK = (3 << 9),
        ALG_TYPE_STREAM = (4 << 9),
        ALG_TYPE_DH = (5 << 9),
        ALG_TYPE_SECURECHANNEL = (6 << 9)
    }
}
