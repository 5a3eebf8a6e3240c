/*
 * Wraps a Windows CryptoAPI provider context and its signature key as an AsymmetricAlgorithm, so
 * callers can sign a precomputed hash, verify a signature against one, and get an identifier for
 * the public key. Instances come from a key container or from a certificate's public key. The
 * public constructors ask the shared verify-only context in AvCSP.StaticProv for a container name,
 * open that container and fetch its AT_SIGNATURE key. Create imports a certificate's public key
 * into a new verify-only context. Signing and verifying both create a CALG_BELT_HASH object and
 * load the caller's hash into it with HP_HASHVAL, then pass it to CryptSignHash or
 * CryptVerifySignature. Each instance holds its provider and key handles and releases them in
 * Dispose.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Avest
{
    public sealed class Bign_AvCSP : AsymmetricAlgorithm
    {
        /// <summary>
        /// Provider context that the key handle was obtained from. It is released in Dispose after
        /// the key handle.
        /// </summary>
        SafeProvHandle _safeProvHandle;
        /// <summary>
        /// Either the container's AT_SIGNATURE key or, for instances built by Create, an imported
        /// public key. Signing works through the provider handle and does not touch this field;
        /// verifying passes it to CryptVerifySignature.
        /// </summary>
        SafeKeyHandle _safeKeyHandle;

        internal SafeProvHandle ProvHandle
        {
            get { return _safeProvHandle; }
        }

        internal SafeKeyHandle KeyHandle
        {
            get { return _safeKeyHandle; }
        }

        /// <summary>
        /// Takes both handles as they are, with no further calls. Only Create uses it, after it has
        /// acquired the context and imported the key.
        /// </summary>
        private Bign_AvCSP(SafeProvHandle hProv, SafeKeyHandle hKey)
        {
            _safeProvHandle = hProv;
            _safeKeyHandle = hKey;
        }

        /// <summary>
        /// Opens the named container with flags 0 rather than CRYPT_VERIFYCONTEXT, because only a
        /// context opened on a container can return a key pair through CryptGetUserKey.
        /// </summary>
        public Bign_AvCSP()
        {
            Logger.Info("Bign_AvCSP");

            // создание объекта CSP
            String pwszContainerName = CryptoAPI.Utils.GetContainerName(AvCSP.StaticProv);
            // The handle goes into a local and is copied to the field only after the acquire
            // succeeds.
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            Logger.Debug("Bign_AvCSP: CryptAcquireContext");
            if (!CAPISafe.CryptAcquireContext(ref safeProvHandle, pwszContainerName, AvCSP.AVCSP_PROV_AVEST_BEL_PRO_TYPE_NAME, AvCSP.PROV_AVEST_BEL_PRO, 0))
            {
                Logger.Debug("Bign_AvCSP: CryptAcquireContext failed.");
                // The exception carries the Win32 error code left by the failed acquire.
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            _safeProvHandle = safeProvHandle;
            Logger.Debug(String.Format("Bign_AvCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));

            // получение секретного ключа
            try
            {
                // _GetKey throws when the container has no signature key, and that exception ends
                // the constructor.
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            catch
            {
                // No instance will exist to dispose, so the context is closed here before the
                // exception is rethrown; otherwise it would stay open until the handle is
                // finalized.
                _safeProvHandle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Performs the same acquire-then-get-key steps as the parameterless constructor, with the
        /// same cleanup on failure.
        /// </summary>
        public Bign_AvCSP(string serialNumber)
        {
            Logger.Info(string.Format("Bign_AvCSP: serialNumber = {0}", serialNumber));

            // создание объекта CSP
            String pwszContainerName = CryptoAPI.Utils.GetContainerName(AvCSP.StaticProv);
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            Logger.Debug("Bign_AvCSP: CryptAcquireContext");
            if (!CAPISafe.CryptAcquireContext(ref safeProvHandle, pwszContainerName, AvCSP.AVCSP_PROV_AVEST_BEL_PRO_TYPE_NAME, AvCSP.PROV_AVEST_BEL_PRO, 0))
            {
                Logger.Debug("Bign_AvCSP: CryptAcquireContext failed.");
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            _safeProvHandle = safeProvHandle;
            Logger.Debug(String.Format("Bign_AvCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));

            // получение секретного ключа
            try
            {
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            catch
            {
                _safeProvHandle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The provider handle passed in becomes owned by this instance and is closed in Dispose,
        /// or here when it holds no signature key.
        /// </summary>
        internal Bign_AvCSP(SafeProvHandle provHandle)
        {
            _safeProvHandle = provHandle;
            try
            {
                // The key comes from whatever container provHandle was opened on.
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            catch
            {
                _safeProvHandle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds an instance from a certificate's public key. A CRYPT_VERIFYCONTEXT context has no
        /// container, so the key is imported from the OID, the encoded parameters and the encoded
        /// key value instead of coming from CryptGetUserKey. VerifySignature later hands the
        /// resulting key handle to CryptVerifySignature.
        /// </summary>
        public static Bign_AvCSP Create(PublicKey pubKey)
        {
            SafeProvHandle safeProvHandle = SafeProvHandle.InvalidHandle;
            Logger.Debug("Bign_AvCSP: CryptAcquireContext");
            // Unlike the constructors, this call names no container (null) and asks for a
            // verify-only context, which needs no key container to exist.
            if (!CAPISafe.CryptAcquireContext(ref safeProvHandle, null, AvCSP.AVCSP_PROV_AVEST_BEL_PRO_TYPE_NAME, AvCSP.PROV_AVEST_BEL_PRO, CAPIBase.CRYPT_VERIFYCONTEXT))
            {
                Logger.Debug("Bign_AvCSP.Create: CryptAcquireContext failed.");
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            Logger.Debug(String.Format("Bign_AvCSP.Create: CryptAcquireContext succeeded. provHandle = {0}",
                safeProvHandle.DangerousGetHandle()));

            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;

            try
            {
                // Oid, EncodedParameters and EncodedKeyValue are read directly. If any is null, a
                // NullReferenceException is raised inside the try, and the catch still disposes
                // the context.
                hKey = _ImportPublicKeyInfo(safeProvHandle, pubKey.Oid.Value, pubKey.EncodedParameters.RawData,
                    pubKey.EncodedKeyValue.RawData);
            }
            catch
            {
                safeProvHandle.Dispose();
                throw;
            }

            // From here the new instance holds both handles, and nothing else in this method frees
            // them.
            return new Bign_AvCSP(safeProvHandle, hKey);
        }

        /// <summary>
        /// Rebuilds a CERT_PUBLIC_KEY_INFO in unmanaged memory from managed parts and passes it to
        /// CryptImportPublicKeyInfo, which returns a key handle on provHandle. The structure holds
        /// only pointers to the parameter and key bytes. Those bytes are first copied into
        /// unmanaged buffers, which must stay allocated until the import returns, so they are
        /// closed in the outer finally.
        /// </summary>
        static unsafe SafeKeyHandle _ImportPublicKeyInfo(SafeProvHandle provHandle, string pszObjId,
            byte[] parameters, byte[] publicKey)
        {
            SafeLocalAllocHandle paramsPtr = Utils.ByteToPtr(parameters);
            SafeLocalAllocHandle pubKeyPtr = Utils.ByteToPtr(publicKey);

            try
            {
                CAPIBase.CERT_PUBLIC_KEY_INFO pubInfo = new CAPIBase.CERT_PUBLIC_KEY_INFO();
                pubInfo.Algorithm =
                    new CAPIBase.CRYPT_ALGORITHM_IDENTIFIER();
                pubInfo.Algorithm.pszObjId = pszObjId;
                pubInfo.Algorithm.Parameters = new CAPIBase.CRYPTOAPI_BLOB();
                pubInfo.Algorithm.Parameters.pbData = paramsPtr.DangerousGetHandle();
                // Each length is taken from the same managed array that ByteToPtr copied, so
                // pointer and count describe the same bytes.
                pubInfo.Algorithm.Parameters.cbData = (UInt32) parameters.Length;
                pubInfo.PublicKey = new CAPIBase.CRYPT_BIT_BLOB();
                pubInfo.PublicKey.pbData = pubKeyPtr.DangerousGetHandle();
                pubInfo.PublicKey.cbData = (UInt32) publicKey.Length;
                // Zero unused bits marks the key bit string as whole bytes.
                pubInfo.PublicKey.cUnusedBits = 0;

                // Size of the marshaled form, in which the managed OID string becomes a pointer to
                // a native copy.
                UInt32 pbDataPubInfoLen = (UInt32) System.Runtime.InteropServices.Marshal.SizeOf(typeof (CAPIBase.CERT_PUBLIC_KEY_INFO));
                var pbDataPubInfoPtr = Utils.LocalAlloc(0, new IntPtr(pbDataPubInfoLen));
                // fDeleteOld is false because the new block holds no earlier structure whose
                // strings would need freeing.
                System.Runtime.InteropServices.Marshal.StructureToPtr(pubInfo, pbDataPubInfoPtr.DangerousGetHandle(), false);
                try
                {
                    var hKey = SafeKeyHandle.InvalidHandle;
                    Logger.Debug("Bign_AvCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo");
                    // The structure is passed by pointer with both ASN encoding flags set, the
                    // same pair that _GetPublicKeyId uses when exporting.
                    if (!CAPISafe.CryptImportPublicKeyInfo(provHandle, CAPIBase.X509_ASN_ENCODING | CAPIBase.PKCS_7_ASN_ENCODING, pbDataPubInfoPtr.DangerousGetHandle(), ref hKey))
                    {
                        Logger.Debug(String.Format("Bign_AvCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo failed. provHandle = {0}",
                            provHandle.DangerousGetHandle()));
                        throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    Logger.Debug(String.Format("Bign_AvCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo succeeded. provHandle = {0}, keyHandle = {1}",
                        provHandle.DangerousGetHandle(), hKey.DangerousGetHandle()));

                    return hKey;
                }
                finally
                {
                    // Frees the OID string that StructureToPtr copied, then the structure itself.
                    System.Runtime.InteropServices.Marshal.DestroyStructure(pbDataPubInfoPtr.DangerousGetHandle(), typeof (CAPIBase.CERT_PUBLIC_KEY_INFO));
                    // The structure block is closed last, after DestroyStructure has read the
                    // pointers stored in it.
                    pbDataPubInfoPtr.Close();
                }
            }
            finally
            {
                // Both input buffers are closed whether or not the import succeeded. By this point
                // the import has returned, so the structure no longer needs them.
                paramsPtr.Close();
                pubKeyPtr.Close();
            }
        }

        /// <summary>
        /// The key handle is disposed before the provider context it was obtained from. The
        /// IsClosed checks make a repeated Dispose call do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_safeKeyHandle != null && !_safeKeyHandle.IsClosed)
            {
                _safeKeyHandle.Dispose();
            }
            if (_safeProvHandle != null && !_safeProvHandle.IsClosed)
            {
                _safeProvHandle.Dispose();
            }
        }

        public override void FromXmlString(string xmlString)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string KeyExchangeAlgorithm
        {
            // No key-exchange algorithm is reported; the class offers only signing and
            // verification.
            get { return null; }
        }

        public override string SignatureAlgorithm
        {
            // Fixed label. The actual algorithms are set by the provider's signature key and
            // CALG_BELT_HASH.
            get { return "СТБ 34.101.45/34.101.31"; }
        }

        public override string ToXmlString(bool includePrivateParameters)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// rgbHash must be a hash the caller has already computed, not the data itself. The
        /// provider's AT_SIGNATURE key signs it through the provider handle.
        /// </summary>
        public byte[] CreateSignature(byte[] rgbHash)
        {
            return _SignHash(_safeProvHandle, rgbHash);
        }

        /// <summary>
        /// Signs a precomputed hash in four CryptoAPI steps. It creates a CALG_BELT_HASH object on
        /// hProv and replaces its value with rgbHash through HP_HASHVAL. CryptSignHash is then
        /// called once with no buffer to learn the length, and again into a LocalAlloc buffer of
        /// that size. The signature is copied into a managed array. The finally releases the hash
        /// object and the unmanaged copy of rgbHash on every path.
        /// </summary>
        static unsafe byte[] _SignHash(SafeProvHandle hProv, byte[] rgbHash)
        {
            SafeHashHandle hashHandle = SafeHashHandle.InvalidHandle;
            // Allocated before the try, so the finally only runs once this buffer exists.
            SafeLocalAllocHandle ptrToHashParam = Utils.ByteToPtr(rgbHash);
            try
            {
                // создание объекта хэширования
                Logger.Debug("Bign_AvCSP._SignHash: CryptCreateHash");
                if (
                    !CAPISafe.CryptCreateHash(hProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref hashHandle))
                {
                    Logger.Debug(String.Format("Bign_AvCSP._SignHash: CryptCreateHash failed. provHandle = {0}",
                        hProv.DangerousGetHandle()));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(String.Format(
                    "Bign_AvCSP._SignHash: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}",
                    hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));

                // передача хэш-значения в объект хэширования
                Logger.Debug("Bign_AvCSP._SignHash: CryptSetHashParam");
                // The hash value is set directly, so rgbHash must have
                // the length that the belt hash algorithm expects.
                if (!CAPISafe.CryptSetHashParam(hashHandle, (uint)CAPIBase.HashParams.HP_HASHVAL, ptrToHashParam.DangerousGetHandle(), 0))
                {
                    Logger.Debug(String.Format(
                        "Bign_AvCSP._SignHash: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(
                    String.Format(
                        "Bign_AvCSP._SignHash: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));

                // вычислим длину буфера
                UInt32 pdwDataLen = 0;
                Logger.Debug("Bign_AvCSP._SignHash: CryptSignHash");
                // A null buffer asks the provider only for the required length in pdwDataLen.
                if (!CAPISafe.CryptSignHash(hashHandle, (uint)CAPIBase.AT_.AT_SIGNATURE, null, 0, IntPtr.Zero,
                    new IntPtr(&pdwDataLen)))
                {
                    Logger.Debug(String.Format(
                        "Bign_AvCSP._SignHash: CryptSignHash failed. provHandle = {0}, hashHandle = {1}, length = {2}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), pdwDataLen));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(
                    String.Format(
                        "Bign_AvCSP._SignHash: CryptSignHash succeeded. provHandle = {0}, hashHandle = {1}, length = {2}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), pdwDataLen));

                // подпись
                Logger.Debug(
                    String.Format(
                        "Bign_AvCSP._SignHash: LocalAlloc. provHandle = {0}, hashHandle = {1}, length = {2}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), pdwDataLen));
                // pdwDataLen now holds the size the provider reported, and this buffer receives
                // the signature.
                var signBuffer = Utils.LocalAlloc(0, new IntPtr(pdwDataLen));
                try
                {
                    Logger.Debug("Bign_AvCSP._SignHash: CryptSignHash");
                    // On success this call sets pdwDataLen to the number of bytes actually
                    // written, which may be fewer than requested. PtrToByte copies exactly that
                    // count.
                    if (!CAPISafe.CryptSignHash(hashHandle, (uint)CAPIBase.AT_.AT_SIGNATURE, null, 0, signBuffer.DangerousGetHandle(),
                        new IntPtr(&pdwDataLen)))
                    {
                        Logger.Debug(String.Format(
                            "Bign_AvCSP._SignHash: CryptSignHash failed. provHandle = {0}, hashHandle = {1}, length = {2}",
                            hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), pdwDataLen));
                        throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    Logger.Debug(
                        String.Format(
                            "Bign_AvCSP._SignHash: CryptSignHash succeeded. provHandle = {0}, hashHandle = {1}, length = {2}",
                            hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), pdwDataLen));

                    // The bytes are copied into managed memory before the finally frees
                    // signBuffer.
                    return Utils.PtrToByte(signBuffer.DangerousGetHandle(), pdwDataLen);
                }
                finally
                {
                    // The signature buffer is freed on success and on failure of the second
                    // CryptSignHash call.
                    signBuffer.Close();
                }
            }
            finally
            {
                if (ptrToHashParam != null && !ptrToHashParam.IsClosed)
                {
                    ptrToHashParam.Close();
                }
                if (hashHandle != null && !hashHandle.IsClosed)
                {
                    hashHandle.Dispose();
                }
            }
        }

        public bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            // If the stored key handle is invalid, the container's signature key is fetched and
            // kept in the field for later calls.
            if (_safeKeyHandle.IsInvalid)
                _safeKeyHandle = _GetKey(_safeProvHandle);
            // Returns the boolean from _VerifyHash. Setup failures throw, while a signature that
            // does not check out gives false.
            return _VerifyHash(_safeProvHandle, _safeKeyHandle, rgbHash, rgbSignature);
        }

        /// <summary>
        /// Gets the AT_SIGNATURE key pair of the open container; this fails on a
        /// verify-only context that has no keys.
        /// </summary>
        static SafeKeyHandle _GetKey(SafeProvHandle hProv)
        {
            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;
            Logger.Debug("Bign_AvCSP._GetKey: CryptGetUserKey");
            // On success hKey is a new handle that the caller must dispose. Every caller in this
            // class stores it in _safeKeyHandle, which Dispose frees.
            if (!CAPISafe.CryptGetUserKey(hProv, (uint)CAPIBase.AT_.AT_SIGNATURE, ref hKey))
            {
                Logger.Debug(String.Format("Bign_AvCSP._GetKey: CryptGetUserKey failed. provHandle = {0}",
                    hProv.DangerousGetHandle()));
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            Logger.Debug(String.Format("Bign_AvCSP._GetKey: CryptGetUserKey succeeded. provHandle = {0}, keyHandle = {1}",
                hProv.DangerousGetHandle(), hKey.DangerousGetHandle()));
            return hKey;
        }

        /// <summary>
        /// Imports a key blob as given, with no wrapping key and flags 0. The blob must already be
        /// in the layout CryptImportKey expects for this provider.
        /// </summary>
        static SafeKeyHandle _ImportKey(SafeProvHandle hProv, byte[] pubKeyBlob)
        {
            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;

            // конвертация публичного ключа из байтового буфера в структуру для последующей передачи в неуправл. область памяти
            SafeLocalAllocHandle ptrPubKeyBlob = Utils.ByteToPtr(pubKeyBlob);
            try
            {
                // передача структуры в неуправл. область и импорт ключа
                Logger.Debug("Bign_AvCSP._ImportKey: CryptImportKey");
                if (
                    !CAPISafe.CryptImportKey(hProv, ptrPubKeyBlob.DangerousGetHandle(), (UInt32) pubKeyBlob.Length,
                        SafeKeyHandle.InvalidHandle, 0, ref hKey))
                {
                    Logger.Debug(String.Format("Bign_AvCSP._ImportKey: CryptImportKey failed. provHandle = {0}",
                        hProv.DangerousGetHandle()));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(String.Format("Bign_AvCSP._ImportKey: CryptImportKey succeeded. provHandle = {0}, keyHandle = {1}",
                    hProv.DangerousGetHandle(), hKey.DangerousGetHandle()));
                // на выходе получаем дескриптор используемого ключа
            }
            finally
            {
                // The unmanaged copy of the blob is freed once CryptImportKey has returned; the
                // key handle is returned afterwards.
                ptrPubKeyBlob.Close();
            }

            return hKey;
        }

        /// <summary>
        /// Repeats the first two steps of _SignHash, then asks CryptVerifySignature to check
        /// rgbSignature against the hash value with hKey. Failures while creating or loading the
        /// hash throw. The verify call's own result is returned as is, so false covers both a
        /// mismatched signature and any other failure of that call.
        /// </summary>
        static bool _VerifyHash(SafeProvHandle hProv, SafeKeyHandle hKey, byte[] rgbHash, byte[] rgbSignature)
        {
            var hashHandle = SafeHashHandle.InvalidHandle;
            Logger.Debug("Bign_AvCSP._VerifyHash: CryptCreateHash");
            // создание объекта хэширования
            if (!CAPISafe.CryptCreateHash(hProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref hashHandle))
            {
                Logger.Debug(String.Format("Bign_AvCSP._VerifyHash: CryptCreateHash failed. provHandle = {0}",
                    hProv.DangerousGetHandle()));
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            Logger.Debug(String.Format("Bign_AvCSP._VerifyHash: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", 
                hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));

            var ptrToHashParam = Utils.ByteToPtr(rgbHash);
            var ptrSignature = Utils.ByteToPtr(rgbSignature);
            try
            {
                // подписываемые данные в объект хэширования
                Logger.Debug("Bign_AvCSP._VerifyHash: CryptSetHashParam");
                // Replaces the empty hash value with the caller's bytes, the same way _SignHash
                // does, so a signature made there verifies here for the same rgbHash.
                if (!CAPISafe.CryptSetHashParam(hashHandle, (uint)CAPIBase.HashParams.HP_HASHVAL, ptrToHashParam.DangerousGetHandle(), 0))
                {
                    Logger.Debug(String.Format("Bign_AvCSP._VerifyHash: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}",
                        hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(String.Format("Bign_AvCSP._VerifyHash: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}",
                    hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle()));

                // проверка подписи
                Logger.Debug("Bign_AvCSP._VerifyHash: CryptVerifySignature");
                // No description string and flags 0 are passed.
                var result = CAPISafe.CryptVerifySignature(hashHandle, ptrSignature.DangerousGetHandle(),
                    (UInt32) rgbSignature.Length, hKey, null, 0);
                Logger.Debug(String.Format("Bign_AvCSP._VerifyHash: CryptVerifySignature succeeded. provHandle = {0}, hashHandle = {1}, result = {2}",
                    hProv.DangerousGetHandle(), hashHandle.DangerousGetHandle(), result));

                return result;
            }
            finally
            {
                // All three are released in the finally, including when CryptSetHashParam throws.
                hashHandle.Dispose();
                ptrSignature.Close();
                ptrToHashParam.Close();
            }
        }

        /// <summary>
        /// Identifies the provider's signature key by a hex-encoded SHA-1 digest of its public key
        /// bits, so instances opened on the same container return the same string.
        /// </summary>
        public string GetPublicKeyId()
        {
            return _GetPublicKeyId(_safeProvHandle);
        }

        /// <summary>
        /// Exports the AT_SIGNATURE public key as a CERT_PUBLIC_KEY_INFO. The first call passes a
        /// null buffer so CryptExportPublicKeyInfo only fills in dwDataLen; the second fills a
        /// LocalAlloc buffer of that size. Only the PublicKey bit string is hashed, not the
        /// algorithm OID or parameters, so keys with equal bits but different parameters get the
        /// same id.
        /// </summary>
        static unsafe string _GetPublicKeyId(SafeProvHandle hProv)
        {
            var pbData = SafeLocalAllocHandle.InvalidHandle;
            uint dwDataLen = 0;

            Logger.Debug("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo");

            if (!CAPISafe.CryptExportPublicKeyInfo(hProv, (uint)CAPIBase.AT_.AT_SIGNATURE, CAPIBase.X509_ASN_ENCODING | CAPIBase.PKCS_7_ASN_ENCODING, IntPtr.Zero, new IntPtr(&dwDataLen)))
            {
                Logger.Debug(String.Format("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo failed. hProv = {0}, length = {1}",
                    hProv.DangerousGetHandle(), dwDataLen));
                throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            Logger.Debug(String.Format("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo succeeded. hProv = {0}, length = {1}",
                hProv.DangerousGetHandle(), dwDataLen));

            try
            {
                Logger.Debug(String.Format("Bign_AvCSP._GetPublicKeyId: LocalAlloc. hProv = {0}, length = {1}",
                    hProv.DangerousGetHandle(), dwDataLen));
                // One block of dwDataLen bytes holds both the structure and the data its pointers
                // refer to. Those pointers stay valid until pbData is closed.
                pbData = Utils.LocalAlloc(0, new IntPtr(dwDataLen));
                Logger.Debug("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo");

                if (!CAPISafe.CryptExportPublicKeyInfo(hProv, (uint)CAPIBase.AT_.AT_SIGNATURE, CAPIBase.X509_ASN_ENCODING | CAPIBase.PKCS_7_ASN_ENCODING,
                    pbData.DangerousGetHandle(), new IntPtr(&dwDataLen)))
                {
                    Logger.Debug(String.Format("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo failed. hProv = {0}, length = {1}",
                        hProv.DangerousGetHandle(), dwDataLen));
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                Logger.Debug(String.Format("Bign_AvCSP._GetPublicKeyId: CryptExportPublicKeyInfo succeeded. hProv = {0}, length = {1}",
                    hProv.DangerousGetHandle(), dwDataLen));

                // PtrToStructure copies only the fields. pubInfo.PublicKey.pbData still points
                // into pbData, so the key bytes must be read before the finally frees the block.
                var pubInfo = (CAPIBase.CERT_PUBLIC_KEY_INFO) System.Runtime.InteropServices.Marshal.PtrToStructure(pbData.DangerousGetHandle(), typeof (CAPIBase.CERT_PUBLIC_KEY_INFO));
                // PtrToByte copies cbData bytes of the key, SHA1Managed reduces them to a 20-byte
                // digest, and EncodeHexString turns that digest into the returned string.
                return Hex.EncodeHexString((new SHA1Managed()).ComputeHash(Utils.PtrToByte(pubInfo.PublicKey.pbData, pubInfo.PublicKey.cbData)));
            }
            finally
            {
                // Runs after the return value has been computed, so the copied key bytes and the
                // digest no longer depend on this block.
                pbData.Close();
            }
        }

    }
}
