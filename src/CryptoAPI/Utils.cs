/*
 * Combines hex text conversion with helpers over the Windows CryptoAPI. The hex routines turn
 * digit strings into bytes and back, ignoring whitespace, and the "Int" variants reverse the byte
 * order. The native helpers copy between managed arrays and LocalAlloc blocks, and read provider
 * and certificate properties with a size-then-data pair of calls. They also add a CRL to a system
 * store, show the certificate dialog, and reach a certificate's private key and container name.
 * Many native failures are logged and then raised as CryptographicException with the last Win32
 * error, while GetProvParam reports failure by returning false.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;

namespace Customs.BravaRia.CryptoAPI
{
    /// <summary>
    /// Convenient methods to transform String to Byte[] and Byte[] to 
    /// Hex.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Maps one hex digit of either case to its value from 0 to 15, so 'c' gives 12 and 'C'
        /// gives 12. Any other character yields 0xFF.
        /// </summary>
        static internal byte HexToByte(char val)
        {
            if ((val <= '9') && (val >= '0'))
                return (byte)(val - '0');
            else if ((val >= 'a') && (val <= 'f'))
                return (byte)(val - 'a' + 10);
            else if ((val >= 'A') && (val <= 'F'))
                return (byte)(val - 'A' + 10);
            else
                return 0xFF;
        }

        /// <summary>
        /// Strips whitespace, then reads pairs of digits with the high nibble first and keeps text
        /// order, so "0A 1b" becomes {0x0A, 0x1B}. The length is halved with integer division, so a
        /// trailing unpaired digit is never read and an empty string gives an empty array.
        /// </summary>
        static internal byte[] DecodeHexString(string s)
        {

            string realString = DiscardWhiteSpaces(s);

            uint binaryLength = (uint)realString.Length / 2;
            byte[] sArray = new byte[binaryLength];
            int rawIndex = 0;
            for (int index = 0; index < binaryLength; index++)
            {
                // The first character of each pair supplies the upper four bits: 'A' then '3'
                // gives (10 << 4) | 3 = 0xA3.
                sArray[index] = (byte)((HexToByte(realString[rawIndex]) << 4) |
                                        HexToByte(realString[rawIndex + 1]));
                rawIndex += 2;
            }
            return sArray;
        }

        /// <summary>
        /// Pairs digits like DecodeHexString but fills the array from its last slot backwards, so
        /// the first pair of the text lands at the highest index: "0102" becomes {0x02, 0x01}.
        /// EncodeHexStringFromInt turns such an array back into the same text.
        /// </summary>
        static internal byte[] DecodeHexStringToInt(string s)
        {
            string realString = DiscardWhiteSpaces(s);

            uint binaryLength = (uint)realString.Length / 2;
            byte[] sArray = new byte[binaryLength];
            int rawIndex = 0;
            for (int index = (int)binaryLength - 1; index >= 0; index--)
            {
                sArray[index] = (byte)((HexToByte(realString[rawIndex]) << 4) |
                                        HexToByte(realString[rawIndex + 1]));
                rawIndex += 2;
            }
            return sArray;
        }

        /// <summary>
        /// Covers the whole string. A null string throws here when inputBuffer.Length is read.
        /// </summary>
        static internal string DiscardWhiteSpaces(string inputBuffer)
        {
            return DiscardWhiteSpaces(inputBuffer, 0, inputBuffer.Length);
        }

        /// <summary>
        /// Makes two passes over inputCount characters starting at inputOffset. The first pass
        /// counts whitespace so the result buffer can be sized exactly, and the second copies the
        /// other characters in order. Example: "A 1\tF" with offset 0 and count 5 counts 2,
        /// allocates 3 chars and returns "A1F".
        /// </summary>
        static internal string DiscardWhiteSpaces(string inputBuffer, int inputOffset, int inputCount)
        {
            int iCount = 0;
            int iStart = 0;
            for (iStart = 0; iStart < inputCount; iStart++)
            {
                if (Char.IsWhiteSpace(inputBuffer[inputOffset + iStart]) == true)
                    iCount += 1;
            }

            char[] cBuffer = new char[inputCount - iCount];

            // The counter is reused here as the write position for the second pass.
            iCount = 0;
            for (iStart = 0; iStart < inputCount; iStart++)
            {
                if (Char.IsWhiteSpace(inputBuffer[inputOffset + iStart]) == false)
                    cBuffer[iCount++] = inputBuffer[inputOffset + iStart];
            }
            return new string(cBuffer);

        }

        /// <summary>
        /// Upper-case digit table indexed by nibble value, so encoded output always uses 'A' to
        /// 'F'.
        /// </summary>
        private static readonly char[] hexValues = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Returns null for a null array rather than throwing.
        /// </summary>
        static internal string EncodeHexString(byte[] sArray)
        {
            if (sArray == null)
                return null;
            return EncodeHexString(sArray, 0, (uint)sArray.Length);
        }

        /// <summary>
        /// Encodes the bytes from index start up to but not including end, two characters per byte
        /// with the high nibble first: {0x1F, 0xA0} gives "1FA0". When start equals end the result
        /// is the empty string.
        /// </summary>
        static internal string EncodeHexString(byte[] sArray, uint start, uint end)
        {
            if (sArray == null)
                return null;

            char[] hexOrder = new char[(end - start) * 2];

            uint digit;
            // iter reads the input while i tracks the write position in the output, which advances
            // twice per byte.
            for (uint iter = start, i = 0; iter < end; iter++)
            {
                digit = (uint)((sArray[iter] & 0xf0) >> 4);
                hexOrder[i++] = hexValues[digit];
                digit = (uint)(sArray[iter] & 0x0f);
                hexOrder[i++] = hexValues[digit];
            }
            return new string(hexOrder);
        }

        /// <summary>
        /// Encodes the whole array in reversed byte order.
        /// </summary>
        static internal string EncodeHexStringFromInt(byte[] sArray)
        {
            return EncodeHexStringFromInt(sArray, 0, (uint)sArray.Length);
        }

        /// <summary>
        /// Walks from end-1 down to start, so the last byte is written first: {0x01, 0x02} with
        /// start 0 and end 2 gives "0201".
        /// </summary>
        static internal string EncodeHexStringFromInt(byte[] sArray, uint start, uint end)
        {
            if (sArray == null)
                return null;

            char[] hexOrder = new char[(end - start) * 2];

            uint digit;
            // The test iter-- > start compares before decrementing, so the body sees end-1 through
            // start and never needs a uint value below zero.
            for (uint iter = end, i = 0; iter-- > start; )
            {
                digit = (uint)((sArray[iter] & 0xf0) >> 4);
                hexOrder[i++] = hexValues[digit];
                digit = (uint)(sArray[iter] & 0x0f);
                hexOrder[i++] = hexValues[digit];
            }
            return new string(hexOrder);
        }

        /// <summary>
        /// Wraps CAPI.LocalAlloc so that a null or invalid handle becomes an OutOfMemoryException
        /// instead of a returned value. The caller owns the returned handle and must close or
        /// dispose it.
        /// </summary>
        internal static SafeLocalAllocHandle LocalAlloc(uint uFlags, IntPtr sizetdwBytes)
        {
            SafeLocalAllocHandle safeLocalAllocHandle = CAPI.LocalAlloc(uFlags, sizetdwBytes);

            if (safeLocalAllocHandle == null || safeLocalAllocHandle.IsInvalid)
            {
                Logger.Debug(string.Format("LocalAlloc failed. size = {0}", sizetdwBytes));
                throw new OutOfMemoryException();
            }
            Logger.Debug(string.Format("LocalAlloc succeeded. handle = {0}, size = {1}", safeLocalAllocHandle.DangerousGetHandle(), sizetdwBytes));
            return safeLocalAllocHandle;
        }

        /// <summary>
        /// Copies the whole array into a new unmanaged block of the same size. The caller owns the
        /// returned handle.
        /// </summary>
        internal static SafeLocalAllocHandle ByteToPtr(byte[] managed)
        {
            SafeLocalAllocHandle safeLocalAllocHandle = LocalAlloc(0, new IntPtr(managed.Length));
            Marshal.Copy(managed, 0, safeLocalAllocHandle.DangerousGetHandle(), managed.Length);
            return safeLocalAllocHandle;
        }

        /// <summary>
        /// Copies count bytes, starting at offset, into a block of exactly count bytes.
        /// </summary>
        internal static SafeLocalAllocHandle ByteToPtr(byte[] managed, int offset, int count)
        {
            SafeLocalAllocHandle safeLocalAllocHandle = LocalAlloc(0, new IntPtr(count));
            Marshal.Copy(managed, offset, safeLocalAllocHandle.DangerousGetHandle(), count);
            return safeLocalAllocHandle;
        }

        /// <summary>
        /// Copies size bytes from unmanaged memory into a new managed array, so unmanaged must
        /// point to at least that many readable bytes.
        /// </summary>
        internal static byte[] PtrToByte(IntPtr unmanaged, uint size)
        {
            byte[] managedArray = new byte[size];
            Marshal.Copy(unmanaged, managedArray, 0, managedArray.Length);
            return managedArray;
        }

        /// <summary>
        /// Follows the CryptGetProvParam two-call pattern. A first call with a null buffer writes
        /// the needed length into size, then a block of that length is allocated and a second call
        /// fills it. If either call fails it returns false with encodedData left null; otherwise it
        /// returns true with a managed copy of the bytes.
        /// </summary>
        unsafe internal static bool GetProvParam(SafeProvHandle hProv,
                                                 uint dwParam,
                                                 uint dwFlags,
                                                 out byte[] encodedData)
        {
            encodedData = null;

            uint size = 0;
            SafeLocalAllocHandle pvData = SafeLocalAllocHandle.InvalidHandle;

            Logger.Debug("Utils.GetProvParam: CryptGetProvParam");
            // size is passed by address, which is why the method is unsafe, so the native call can
            // write the length back.
            if (CAPISafe.CryptGetProvParam(hProv, dwParam, IntPtr.Zero, new IntPtr(&size), dwFlags) == false)
            {
                Logger.Debug(string.Format("Utils.GetProvParam: CryptGetProvParam failed. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), size));
                return false;
            }
            Logger.Debug(string.Format("Utils.GetProvParam: CryptGetProvParam succeded. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), size));

            Logger.Debug(string.Format("Utils.GetProvParam: LocalAlloc. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), size));
            // The length from the first call sizes the block.
            pvData = LocalAlloc(0, new IntPtr(size));

            try
            {
                Logger.Debug("Utils.GetProvParam: CryptGetProvParam");
                // The second call may update size to the length actually written, and that value
                // is what PtrToByte copies.
                if (CAPISafe.CryptGetProvParam(hProv, dwParam, pvData.DangerousGetHandle(), new IntPtr(&size), dwFlags) == false)
                {
                    Logger.Debug(string.Format("Utils.GetProvParam: CryptGetProvParam failed. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), size));
                    return false;
                }
                Logger.Debug(string.Format("Utils.GetProvParam: CryptGetProvParam succeded. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), size));
                encodedData = PtrToByte(pvData.DangerousGetHandle(), size);
            }
            finally
            {
                // Frees the block both after a successful copy and after the early return on
                // failure.
                if (pvData != null && pvData.IsClosed == false)
                {
                    pvData.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the certificate's key identifier property with the same length-then-data pair of
        /// calls as GetProvParam and returns it as upper-case hex. Failures throw
        /// CryptographicException instead of returning false.
        /// </summary>
        unsafe internal static string GetPublicKeyId(X509Certificate2 certificate)
        {
            SafeLocalAllocHandle pvData = SafeLocalAllocHandle.InvalidHandle;
            uint cbData = 0U;

            Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));
            if (CAPISafe.CertGetCertificateContextProperty(certificate.Handle,
                                                           CAPI.CERT_KEY_IDENTIFIER_PROP_ID,
                                                           IntPtr.Zero, new IntPtr(&cbData)) == false)
            {
                Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty failed. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));

                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty succeded. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));

            pvData = LocalAlloc(0, new IntPtr(cbData));
            try
            {
                Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));
                if (CAPISafe.CertGetCertificateContextProperty(certificate.Handle,
                                                               CAPI.CERT_KEY_IDENTIFIER_PROP_ID,
                                                               pvData.DangerousGetHandle(), new IntPtr(&cbData)) == false)
                {
                    Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty failed. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));

                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Logger.Debug(string.Format("Utils: CertGetCertificateContextProperty succeded. handle = {0}, length = {1}", pvData.DangerousGetHandle(), cbData));
                byte[] managedArray = PtrToByte(pvData.DangerousGetHandle(), cbData);
                return Hex.EncodeHexString(managedArray);
            }
            finally
            {
                // Runs after the hex string is built or after an exception, releasing the
                // LocalAlloc block.
                pvData.Close();
            }
        }

        /// <summary>
        /// Converts the StoreName enum to its system store name string and delegates to the string
        /// overload.
        /// </summary>
        internal static void AddCrlToStore(Byte[] crl, StoreName storeName, StoreLocation storeLocation)
        {
            AddCrlToStore(crl, Utils.GetStoreName(storeName), storeLocation);
        }

        /// <summary>
        /// Opens the named system store at the given location, builds a CRL context from the
        /// encoded bytes, adds it to the store and then disposes the store handle. The
        /// StorePermission assert lets this run even when callers further up the stack lack store
        /// permission.
        /// </summary>
        internal static void AddCrlToStore(Byte[] crl, String storeName, StoreLocation storeLocation)
        {
            new StorePermission(StorePermissionFlags.AllFlags).Assert();
            // storeLocation is shifted into bits 16 and up of the open flags, so CurrentUser (1)
            // becomes 0x10000 and LocalMachine (2) becomes 0x20000.
            SafeCertStoreHandle storeHandle = CAPI.CertOpenStore(new IntPtr(13), CAPI.PKCS_7_ASN_ENCODING | CAPI.X509_ASN_ENCODING, IntPtr.Zero, (uint)storeLocation << 16, storeName);
            if (storeHandle == null || storeHandle.IsInvalid)
            {
                Logger.Debug(string.Format("Utils.AddCrlToStore: CertOpenStore failed. storeName = {0}",
                                           storeName));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("Utils.AddCrlToStore: CertOpenStore succeded. storeName = {0}, storeHandle = {1}",
                                       storeName, storeHandle.DangerousGetHandle()));

            // A failure here is only logged, and the method goes on to add the CRL.
            if (CAPISafe.CertControlStore(storeHandle, 0, 4, IntPtr.Zero) == false)
            {
                Logger.Debug(string.Format("Utils.AddCrlToStore: CertControlStore failed. storeName = {0}, storeHandle = {1}",
                                           storeName, storeHandle.DangerousGetHandle()));
            }
            Logger.Debug(string.Format("Utils.AddCrlToStore: CertControlStore succeded. storeName = {0}, storeHandle = {1}",
                                       storeName, storeHandle.DangerousGetHandle()));


            SafeCrlContextHandle safeHandle = SafeCrlContextHandle.InvalidHandle;

            Logger.Debug(string.Format("Utils.AddCrlToStore: CertCreateCRLContext. storeHandle = {0}, size = {1}",
                                       storeHandle.DangerousGetHandle(), crl.Length));
            // The CRL bytes are copied into unmanaged memory through ByteToPtr and parsed by
            // CertCreateCRLContext. An invalid context throws.
            safeHandle = CAPISafe.CertCreateCRLContext(CAPI.X509_ASN_ENCODING | CAPI.PKCS_7_ASN_ENCODING, Utils.ByteToPtr(crl), (uint)crl.Length);
            if (safeHandle == null || safeHandle.IsInvalid)
            {
                Logger.Debug(string.Format("Utils.AddCrlToStore: CertCreateCRLContext failed. storeHandle = {0}, size = {1}",
                                           storeHandle.DangerousGetHandle(), crl.Length));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("Utils.AddCrlToStore: CertCreateCRLContext succeded. storeHandle = {0}, size = {1}",
                                       storeHandle.DangerousGetHandle(), crl.Length));

            if (CAPI.CertAddCRLContextToStore(storeHandle, safeHandle, 3, SafeCrlContextHandle.InvalidHandle) == false)
            {
                Logger.Debug(string.Format("Utils.AddCrlToStore: CertAddCRLContextToStore failed. storeHandle = {0}, crlContext = {1}",
                                       storeHandle.DangerousGetHandle(), safeHandle.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("Utils.AddCrlToStore: CertAddCRLContextToStore succeded. storeHandle = {0}, crlContext = {1}",
                                       storeHandle.DangerousGetHandle(), safeHandle.DangerousGetHandle()));
            if (storeHandle != null && storeHandle.IsClosed == false)
            {
                storeHandle.Dispose();
            }
        }

        /// <summary>
        /// Maps each listed StoreName member to the system store name used by the native API;
        /// CertificateAuthority becomes "CA". Any other value throws ArgumentException.
        /// </summary>
        private static String GetStoreName(StoreName storeName)
        {
            switch (storeName)
            {
                case StoreName.AddressBook:
                    return "AddressBook";
                case StoreName.AuthRoot:
                    return "AuthRoot";
                case StoreName.CertificateAuthority:
                    return "CA";
                case StoreName.Disallowed:
                    return "Disallowed";
                case StoreName.My:
                    return "My";
                case StoreName.Root:
                    return "Root";
                case StoreName.TrustedPeople:
                    return "TrustedPeople";
                case StoreName.TrustedPublisher:
                    return "TrustedPublisher";
                default:
                    throw new ArgumentException("Arg_EnumIllegalVal", "storeName");
            }
        }

        /// <summary>
        /// Shows the certificate dialog with no owner window. A null certificate throws before any
        /// native call is made.
        /// </summary>
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            Utils.DisplayX509Certificate(Utils.GetCertContext(certificate), IntPtr.Zero);
        }

        /// <summary>
        /// This overload lets the caller pass an owner window, and the link demand requires the
        /// immediate caller to hold unmanaged code permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        [SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            Utils.DisplayX509Certificate(Utils.GetCertContext(certificate), hwndParent);
        }

        /// <summary>
        /// Fills the view structure, sets dwSize from the marshaled size, points it at the given
        /// context and leaves every optional list empty. A successful call, or a failure with error
        /// 1223, returns normally; any other error becomes a CryptographicException.
        /// </summary>
        private static void DisplayX509Certificate(SafeCertContextHandle safeCertContext, IntPtr hwndParent)
        {
            if (safeCertContext.IsInvalid)
            {
                throw new CryptographicException("Cryptography_InvalidHandle", "safeCertContext");
            }

            int error = 0;
            CAPIBase.CRYPTUI_VIEWCERTIFICATE_STRUCTW viewInfo = new CAPIBase.CRYPTUI_VIEWCERTIFICATE_STRUCTW();
            viewInfo.dwSize = (uint)Marshal.SizeOf(viewInfo);
            viewInfo.hwndParent = hwndParent;
            viewInfo.dwFlags = 0x800;

            viewInfo.szTitle = null;
            viewInfo.pCertContext = safeCertContext.DangerousGetHandle();
            viewInfo.rgszPurposes = IntPtr.Zero;
            viewInfo.cPurposes = 0;
            viewInfo.pCryptProviderData = IntPtr.Zero;
            viewInfo.fpCryptProviderDataTrustedUsage = false;
            viewInfo.idxSigner = 0;
            viewInfo.idxCert = 0;
            viewInfo.fCounterSigner = false;
            viewInfo.idxCounterSigner = 0;
            viewInfo.cStores = 0;
            viewInfo.rghStores = IntPtr.Zero;
            viewInfo.cPropSheetPages = 0;
            viewInfo.rgPropSheetPages = IntPtr.Zero;
            viewInfo.nStartPage = 0;

            bool fResult = CAPI.CryptUIDlgViewCertificateW(viewInfo, IntPtr.Zero);
            if (!fResult)
            {
                error = Marshal.GetLastWin32Error();
            }
            switch (error)
            {
                case 0:
                case 1223:
                    return;
            }
            throw new CryptographicException(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Duplicates the native context behind certificate.Handle, so the returned handle holds
        /// its own reference apart from the X509Certificate2 object. GC.KeepAlive keeps certificate
        /// reachable until the duplicate call has finished, so its finalizer cannot release the
        /// handle in the middle of the call.
        /// </summary>
        internal static SafeCertContextHandle GetCertContext(X509Certificate2 certificate)
        {
            SafeCertContextHandle safeCertContext = CAPI.CertDuplicateCertificateContext(certificate.Handle);
            if (safeCertContext == null || safeCertContext == SafeCertContextHandle.InvalidHandle)
            {
                Logger.Debug(string.Format("Utils.GetCertContext: CertDuplicateCertificateContext failed. certHandle = {0}",
                                           certificate.Handle));
            }
            Logger.Debug(string.Format("Utils.GetCertContext: CertDuplicateCertificateContext succeded. certHandle = {0}",
                                       certificate.Handle));

            GC.KeepAlive(certificate);
            return safeCertContext;
        }

        /// <summary>
        /// Gets a provider handle for the certificate's private key through a duplicated context.
        /// keySpec and callerFreeProvOrNCryptKey are filled by the native call but not returned,
        /// and failure throws CryptographicException.
        /// </summary>
        internal static SafeProvHandle GetPrivateKey(X509Certificate2 certificate)
        {
            SafeProvHandle safeCryptProvHandle = SafeProvHandle.InvalidHandle;
            uint keySpec = 0;
            bool callerFreeProvOrNCryptKey = false;
            SafeCertContextHandle safeCertContext = GetCertContext(certificate);
            Logger.Debug(string.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey. certHandle = {0}, safeCryptProvHandle = {1}",
                                       safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));
            if (CAPISafe.CryptAcquireCertificatePrivateKey(safeCertContext,
                                                           6,
                                                           IntPtr.Zero,
                                                           ref safeCryptProvHandle,
                                                           ref keySpec,
                                                           ref callerFreeProvOrNCryptKey) == false)
            {
                Logger.Debug(string.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey failed. certHandle = {0}, safeCryptProvHandle = {1}",
                                           safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey succeded. certHandle = {0}, safeCryptProvHandle = {1}",
                                       safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));
            return safeCryptProvHandle;
        }

        /// <summary>
        /// Asks the provider for PP_ENUMCONTAINERS with CRYPT_FIRST, which yields the first
        /// container name, and decodes the returned bytes with Encoding.Default. If GetProvParam
        /// returns false, the last Win32 error is thrown.
        /// </summary>
        internal static string GetContainerName(SafeProvHandle hProv)
        {
            byte[] encodedData;
            if (GetProvParam(hProv, (uint)CAPIBase.PP_.PP_ENUMCONTAINERS, CAPI.CRYPT_FIRST, out encodedData) == false)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            string s = Encoding.Default.GetString(encodedData);
            Logger.Debug(string.Format("Utils.GetContainerName: {0}", s));
            return s;
        }

    }
}
