/*
 * Platform-invoke layer over Windows CryptoAPI, split into three stacked abstract classes.
 * CAPIBase holds the constants, enums and marshalled structures. CAPISafe adds the advapi32 and
 * crypt32 calls for provider, key, hash and signature work. CAPI adds the certificate store, CRL,
 * viewer dialog and LocalAlloc calls. Every import sets SetLastError, so after a false or empty
 * result the reason is read with Marshal.GetLastWin32Error right after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Customs.BravaRia.CryptoAPI
{
    /// <summary>
    /// Константы, перечисления и структуры CryptoAPI.
    /// </summary>
    internal abstract class CAPIBase
    {
        /// <summary>
        /// Acquires a context without a key container, which is enough for hashing and for
        /// verifying with imported public keys. It repeats the enum member of the same name so it
        /// can be passed as a plain uint.
        /// </summary>
        internal const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        /// <summary>
        /// With PP_ENUMCONTAINERS this flag restarts the enumeration at the first container; later
        /// calls pass 0.
        /// </summary>
        internal const uint CRYPT_FIRST = 1;
        /// <summary>
        /// The two encodings are usually combined: X509_ASN_ENCODING | PKCS_7_ASN_ENCODING =
        /// 0x00010001.
        /// </summary>
        internal const uint X509_ASN_ENCODING = 0x00000001;
        internal const uint PKCS_7_ASN_ENCODING = 0x00010000;
        /// <summary>
        /// Property id passed to CertGetCertificateContextProperty to read a certificate's key
        /// identifier.
        /// </summary>
        internal const uint CERT_KEY_IDENTIFIER_PROP_ID = 20;

        /// <summary>
        /// CryptGetHashParam and CryptSetHashParam codes: HP_HASHVAL reads or sets the hash value,
        /// and HP_HASHSIZE gives its length in bytes.
        /// </summary>
        internal enum HashParams : uint
        {
            HP_ALGID = 1,
            HP_HASHVAL = 2,
            HP_HASHSIZE = 4
        }

        /// <summary>
        /// Bit flags for CryptAcquireContext that combine with |; for example, CRYPT_VERIFYCONTEXT
        /// | CRYPT_SILENT = 0xF0000040.
        /// </summary>
        [Flags]
        internal enum CryptProvFlag : uint
        {
            CRYPT_NEWKEYSET = 0x00000008,
            CRYPT_DELETEKEYSET = 0x00000010,
            CRYPT_SILENT = 0x00000040,
            CRYPT_VERIFYCONTEXT = 0xF0000000
        }

        [Flags]
        internal enum CertEncodingType : uint
        {
            X509_ASN_ENCODING = 0x00000001,
            PKCS_7_ASN_ENCODING = 0x00010000
        }

        /// <summary>
        /// Key spec naming which of a container's two key pairs CryptGetUserKey, CryptSignHash and
        /// CryptExportPublicKeyInfo work with.
        /// </summary>
        internal enum AT_ : uint
        {
            AT_KEYEXCHANGE = 1,
            AT_SIGNATURE = 2
        }

        /// <summary>
        /// PP_ENUMCONTAINERS returns one container name per call, and PP_CONTAINER returns the
        /// current container's name.
        /// </summary>
        internal enum PP_ : uint
        {
            PP_ENUMCONTAINERS = 2,
            PP_CONTAINER = 6
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPTOAPI_BLOB
        {
            internal uint cbData;
            /// <summary>
            /// pbData is a raw pointer, so the memory it points to must outlive every use of the
            /// struct.
            /// </summary>
            internal IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// The algorithm OID is marshalled as an ANSI string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            internal string pszObjId;
            internal CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_BIT_BLOB
        {
            internal uint cbData;
            internal IntPtr pbData;
            /// <summary>
            /// Counts the padding bits in the last byte of the bit string.
            /// </summary>
            internal uint cUnusedBits;
        }

        /// <summary>
        /// CryptExportPublicKeyInfo writes this header followed by the data its pointers refer to,
        /// all in one buffer, so that buffer must stay allocated while the struct is read or
        /// imported.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_PUBLIC_KEY_INFO
        {
            internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            internal CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// Declared as a class so it can be passed by pointer through LPStruct; dwSize must be set
        /// to its marshalled size before the call, and its strings marshal as UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class CRYPTUI_VIEWCERTIFICATE_STRUCTW
        {
            internal uint dwSize;
            internal IntPtr hwndParent;
            internal uint dwFlags;
            internal string szTitle;
            internal IntPtr pCertContext;
            internal IntPtr rgszPurposes;
            internal uint cPurposes;
            internal IntPtr pCryptProviderData;
            /// <summary>
            /// bool fields marshal as 4-byte Win32 BOOL by default, matching the native layout.
            /// </summary>
            internal bool fpCryptProviderDataTrustedUsage;
            internal uint idxSigner;
            internal uint idxCert;
            internal bool fCounterSigner;
            internal uint idxCounterSigner;
            internal uint cStores;
            internal IntPtr rghStores;
            internal uint cPropSheetPages;
            internal IntPtr rgPropSheetPages;
            internal uint nStartPage;
        }
    }

    /// <summary>
    /// Функции CryptoAPI (advapi32.dll, crypt32.dll).
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal abstract class CAPISafe : CAPIBase
    {
        /// <summary>
        /// The handle is passed by ref and receives the new provider handle on success; a null
        /// container with CRYPT_VERIFYCONTEXT opens no key container.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptAcquireContext(ref SafeProvHandle hCryptProv, string pwszContainer,
            string pwszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptReleaseContext(IntPtr hCryptProv, uint dwFlags);

        /// <summary>
        /// Two-call pattern: pass IntPtr.Zero as pbData to get the needed size through pdwDataLen,
        /// then allocate that many bytes and call again. pdwDataLen is itself a pointer and must
        /// also point to allocated memory. The same pattern holds for CryptGetHashParam,
        /// CryptSignHash, CryptExportPublicKeyInfo and CertGetCertificateContextProperty.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetProvParam(SafeProvHandle hProv, uint dwParam, IntPtr pbData,
            IntPtr pdwDataLen, uint dwFlags);

        /// <summary>
        /// hKey matters only for keyed hash algorithms; plain hashes take a null key handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptCreateHash(SafeProvHandle hProv, uint Algid, SafeKeyHandle hKey,
            uint dwFlags, ref SafeHashHandle phHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptHashData(SafeHashHandle hHash, IntPtr pbData, uint dwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetHashParam(SafeHashHandle hHash, uint dwParam, IntPtr pbData,
            IntPtr pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptSetHashParam(SafeHashHandle hHash, uint dwParam, IntPtr pbData, uint dwFlags);

        /// <summary>
        /// CryptoAPI returns the signature bytes reversed compared with most other formats.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptSignHashW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptSignHash(SafeHashHandle hHash, uint dwKeySpec, string sDescription,
            uint dwFlags, IntPtr pbSignature, IntPtr pdwSigLen);

        /// <summary>
        /// Expects the signature in the same reversed byte order that CryptSignHash produces.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptVerifySignatureW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptVerifySignature(SafeHashHandle hHash, IntPtr pbSignature, uint dwSigLen,
            SafeKeyHandle hPubKey, string sDescription, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetUserKey(SafeProvHandle hProv, uint dwKeySpec, ref SafeKeyHandle phUserKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptImportKey(SafeProvHandle hProv, IntPtr pbData, uint dwDataLen,
            SafeKeyHandle hPubKey, uint dwFlags, ref SafeKeyHandle phKey);

        /// <summary>
        /// Turns a CERT_PUBLIC_KEY_INFO given by pointer into a public-key handle that
        /// CryptVerifySignature can use.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptImportPublicKeyInfo(SafeProvHandle hCryptProv, uint dwCertEncodingType,
            IntPtr pInfo, ref SafeKeyHandle phKey);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptExportPublicKeyInfo(SafeProvHandle hCryptProv, uint dwKeySpec,
            uint dwCertEncodingType, IntPtr pInfo, IntPtr pcbInfo);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId,
            IntPtr pvData, IntPtr pcbData);

        /// <summary>
        /// pfCallerFreeProv reports whether the caller must release the returned provider, and
        /// pdwKeySpec reports which key pair holds the private key.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CryptAcquireCertificatePrivateKey(SafeCertContextHandle pCert, uint dwFlags,
            IntPtr pvReserved, ref SafeProvHandle phCryptProv, ref uint pdwKeySpec, ref bool pfCallerFreeProv);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertControlStore(SafeCertStoreHandle hCertStore, uint dwFlags, uint dwCtrlType,
            IntPtr pvCtrlPara);

        /// <summary>
        /// Decodes cbCrlEncoded bytes of an encoded CRL held in LocalAlloc memory into a CRL
        /// context.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern SafeCrlContextHandle CertCreateCRLContext(uint dwCertEncodingType,
            SafeLocalAllocHandle pbCrlEncoded, uint cbCrlEncoded);
    }

    /// <summary>
    /// Функции CryptoAPI, работающие с хранилищами, окнами и памятью (crypt32.dll, cryptui.dll, kernel32.dll).
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal abstract class CAPI : CAPISafe
    {
        /// <summary>
        /// The store provider is passed as a pointer so that either a provider name or a predefined
        /// provider number cast to IntPtr can be given.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeCertStoreHandle CertOpenStore(IntPtr lpszStoreProvider, uint dwMsgAndCertEncodingType,
            IntPtr hCryptProv, uint dwFlags, string pvPara);

        /// <summary>
        /// dwAddDisposition decides what happens when an equal CRL is already in the store.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertAddCRLContextToStore(SafeCertStoreHandle hCertStore, SafeCrlContextHandle pCrlContext,
            uint dwAddDisposition, SafeCrlContextHandle ppStoreContext);

        /// <summary>
        /// Returns a new reference to the same certificate context, wrapped in its own handle.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern SafeCertContextHandle CertDuplicateCertificateContext(IntPtr pCertContext);

        /// <summary>
        /// LPStruct passes the class instance as a pointer to its marshalled fields.
        /// </summary>
        [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CryptUIDlgViewCertificateW(
            [In, MarshalAs(UnmanagedType.LPStruct)] CRYPTUI_VIEWCERTIFICATE_STRUCTW ViewInfo, IntPtr pfPropertiesChanged);

        /// <summary>
        /// Allocates unmanaged memory; uFlags selects fixed or zero-initialised memory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeLocalAllocHandle LocalAlloc(uint uFlags, IntPtr sizetdwBytes);
    }
}
