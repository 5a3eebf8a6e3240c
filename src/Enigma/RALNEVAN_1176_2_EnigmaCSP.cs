/*
 * Exposes the signature key of a provider named EnigmaCSP.ENIGMA_PROV as a .NET
 * AsymmetricAlgorithm that signs and checks precomputed hash values rather than raw data. An
 * instance owns a provider handle and a key handle. The public constructors open a key container,
 * either the default one or one named from a serial number, and fetch its signature key. Create
 * instead opens a context without a container and imports a certificate's public key. Signing and
 * verifying both build a temporary hash object with the algorithm id used by
 * RALNEVAN_1176_1_EnigmaCSP, load the caller's hash value into it, and then call CryptSignHash or
 * CryptVerifySignature. Dispose closes the key handle before the provider handle.
 */
namespace Customs.BravaRia.Enigma
{
    using Customs.BravaRia.CryptoAPI;
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    public sealed class RALNEVAN_1176_2_EnigmaCSP : AsymmetricAlgorithm
    {
        /// <summary>
        /// Provider type passed together with EnigmaCSP.ENIGMA_PROV to every CryptAcquireContext
        /// call in this class.
        /// </summary>
        private const uint PROV_TYPE_ENIGMA = 31;
        /// <summary>
        /// Same id as in RALNEVAN_1176_1_EnigmaCSP; _SignHash and _VerifyHash create their
        /// temporary hash objects with it and then overwrite the value with the caller's hash.
        /// </summary>
        private const uint CALG_RALNEVAN_1176_1 = 32845;

        /// <summary>
        /// Owned by this instance; closed in Dispose after the key handle.
        /// </summary>
        private SafeProvHandle _safeProvHandle;
        /// <summary>
        /// Either the container's AT_SIGNATURE key pair or, for instances made by Create, an
        /// imported public key.
        /// </summary>
        private SafeKeyHandle _safeKeyHandle;

        // private constructor
        private RALNEVAN_1176_2_EnigmaCSP(SafeProvHandle hProv, SafeKeyHandle hKey)
        {
            _safeProvHandle = hProv;
            _safeKeyHandle = hKey;
        }

        internal SafeProvHandle ProvHandle
        {
            // Returns the owned handle itself, not a copy, so disposing it elsewhere closes it for
            // this instance too.
            get { return _safeProvHandle; }
        }

        internal SafeKeyHandle KeyHandle
        {
            get { return _safeKeyHandle; }
        }

        // constructor
        // with initialized cryptoprovider and opened signature key
        public RALNEVAN_1176_2_EnigmaCSP()
        {
            Logger.Info("RALNEVAN_1176_2_EnigmaCSP");

            SafeProvHandle hProv = SafeProvHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext");
            // A null container name with flags 0 opens the provider's default key container, which
            // holds the private signature key.
            if (!CAPISafe.CryptAcquireContext(ref hProv, null, EnigmaCSP.ENIGMA_PROV, PROV_TYPE_ENIGMA, 0))
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext failed.");
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            // Stored before _GetKey runs so the catch below can free it through the field.
            _safeProvHandle = hProv;

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));

            // Throws if the container has no signature key, after freeing the acquired provider
            // handle.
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

        // constructor
        // with initialized cryptoprovider and opened signature key by serial number
        public RALNEVAN_1176_2_EnigmaCSP(string serialNumber)
        {
            Logger.Info(string.Format("RALNEVAN_1176_2_EnigmaCSP: serialNumber = {0}", serialNumber));

            string szContainer;
            // A null or empty serial opens the default container, as the parameterless constructor
            // does; otherwise serial 123 gives ENIGMA_CONTAINER_NAME_PREFIX followed by 123, the
            // form _GetSerialNumber strips again.
            if (String.IsNullOrEmpty(serialNumber))
                szContainer = null;
            else
                szContainer = String.Concat(EnigmaCSP.ENIGMA_CONTAINER_NAME_PREFIX, serialNumber);
            SafeProvHandle hProv = SafeProvHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext");
            if (!CAPISafe.CryptAcquireContext(ref hProv, szContainer, EnigmaCSP.ENIGMA_PROV, PROV_TYPE_ENIGMA, 0))
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext failed.");
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            _safeProvHandle = hProv;

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));

            try
            {
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            catch
            {
                // Frees the provider when the container has no usable signature key, then rethrows
                // the original exception.
                _safeProvHandle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes over an already acquired provider handle; if _GetKey throws, no instance exists,
        /// so the caller still holds that handle and must close it.
        /// </summary>
        internal RALNEVAN_1176_2_EnigmaCSP(SafeProvHandle provHandle)
        {
            _safeProvHandle = provHandle;
            _safeKeyHandle = _GetKey(provHandle);
        }

        #region Create from Certificate or by Public Key Parameters

        // create from certificate
        public static RALNEVAN_1176_2_EnigmaCSP Create(PublicKey pubKey)
        {
            SafeProvHandle hProv = SafeProvHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_2_EnigmaCSP: CryptAcquireContext");
            // CRYPT_VERIFYCONTEXT opens no key container, so the instance built here holds only
            // the imported public key and serves verification.
            if (!CAPISafe.CryptAcquireContext(ref hProv, null, EnigmaCSP.ENIGMA_PROV, PROV_TYPE_ENIGMA, (uint)CAPIBase.CryptProvFlag.CRYPT_VERIFYCONTEXT))
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP.Create: CryptAcquireContext failed.");
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP.Create: CryptAcquireContext succeeded. provHandle = {0}", hProv.DangerousGetHandle()));

            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;

            // import public key from certificate
            try
            {
                // The OID, the encoded algorithm parameters and the raw key bits of the
                // certificate key become a CERT_PUBLIC_KEY_INFO; a null pubKey throws inside this
                // try, so the provider handle is still freed.
                hKey = _ImportPublicKeyInfo(hProv, pubKey.Oid.Value, pubKey.EncodedParameters.RawData, pubKey.EncodedKeyValue.RawData);
            }
            catch
            {
                hProv.Dispose();
                throw;
            }

            // Ownership of both handles passes to the new instance.
            return new RALNEVAN_1176_2_EnigmaCSP(hProv, hKey);
        }

        // import public key information structure with parametrers from certificate
        private static SafeKeyHandle _ImportPublicKeyInfo(SafeProvHandle provHandle, string pszObjId, byte[] parameters, byte[] publicKey)
        {
            // Both arrays are copied into unmanaged memory that the blobs below point into, and
            // they stay allocated until the outer finally block, after the import has read them.
            SafeLocalAllocHandle hParameters = Utils.ByteToPtr(parameters);
            SafeLocalAllocHandle hPublicKey = Utils.ByteToPtr(publicKey);

            try
            {
                CAPIBase.CERT_PUBLIC_KEY_INFO publicKeyInfo = new CAPIBase.CERT_PUBLIC_KEY_INFO();
                publicKeyInfo.Algorithm = new CAPIBase.CRYPT_ALGORITHM_IDENTIFIER();
                publicKeyInfo.Algorithm.pszObjId = pszObjId;
                publicKeyInfo.Algorithm.Parameters = new CAPIBase.CRYPTOAPI_BLOB();
                publicKeyInfo.Algorithm.Parameters.pbData = hParameters.DangerousGetHandle();
                // Blob lengths come from the managed arrays, matching the copies made above.
                publicKeyInfo.Algorithm.Parameters.cbData = (uint)parameters.Length;

                publicKeyInfo.PublicKey = new CAPIBase.CRYPT_BIT_BLOB();
                publicKeyInfo.PublicKey.pbData = hPublicKey.DangerousGetHandle();
                publicKeyInfo.PublicKey.cbData = (uint)publicKey.Length;
                // Zero unused bits means every bit of the last key byte is part of the key.
                publicKeyInfo.PublicKey.cUnusedBits = 0;

                uint cbPublicKeyInfo = (uint)Marshal.SizeOf(typeof(CAPIBase.CERT_PUBLIC_KEY_INFO));
                // The struct is marshaled into a block of its own because the import call takes it
                // by pointer; false is passed because the fresh block holds nothing to free.
                SafeLocalAllocHandle hPublicKeyInfo = Utils.LocalAlloc(0, new IntPtr(cbPublicKeyInfo));

                Marshal.StructureToPtr(publicKeyInfo, hPublicKeyInfo.DangerousGetHandle(), false);
                try
                {
                    SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;

                    Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo");
                    // Passes the X.509 and PKCS #7 ASN encoding flags together, the combined value
                    // CryptoAPI takes for certificate data.
                    if (!CAPISafe.CryptImportPublicKeyInfo(provHandle, (uint)(CAPIBase.CertEncodingType.X509_ASN_ENCODING | CAPIBase.CertEncodingType.PKCS_7_ASN_ENCODING), hPublicKeyInfo.DangerousGetHandle(), ref hKey))
                    {
                        Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo failed. provHandle = {0}", provHandle.DangerousGetHandle()));
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }

                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._ImportPublicKeyInfo: CryptImportPublicKeyInfo succeeded. provHandle = {0}, keyHandle = {1}", provHandle.DangerousGetHandle(), hKey.DangerousGetHandle()));

                    // The caller takes ownership of the returned key handle.
                    return hKey;
                }
                finally
                {
                    // frees the algorithm id string copied by StructureToPtr, then the block
                    Marshal.DestroyStructure(hPublicKeyInfo.DangerousGetHandle(), typeof(CAPIBase.CERT_PUBLIC_KEY_INFO));
                    hPublicKeyInfo.Close();
                }
            }
            finally
            {
                hParameters.Close();
                hPublicKey.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Each handle is checked first, since either may already be closed, for example when a
            // caller disposed the one returned by KeyHandle; the key goes before the provider that
            // created it.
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
            get { return null; }
        }

        public override string SignatureAlgorithm
        {
            get { return "RALNEVAN 1176.1-99/1176.2-99"; }
        }

        public override string ToXmlString(bool includePrivateParameters)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        // sign hash
        public byte[] CreateSignature(byte[] rgbHash)
        {
            // Signs with the container's AT_SIGNATURE private key through the provider handle;
            // _safeKeyHandle plays no part, so only the opened container decides which key signs.
            return _SignHash(_safeProvHandle, rgbHash);
        }
        #endregion

        // sign hash
        private static byte[] _SignHash(SafeProvHandle hProv, byte[] rgbHash)
        {
            SafeHashHandle hHash = SafeHashHandle.InvalidHandle;
            // Copy of the caller's hash value, loaded into the temporary hash object in place of
            // hashing any data.
            SafeLocalAllocHandle hHashValue = Utils.ByteToPtr(rgbHash);

            try
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptCreateHash");
                // A fresh hash object on every call, destroyed in the finally block, so no hash
                // state carries over from one signature to the next.
                if (!CAPISafe.CryptCreateHash(hProv, CALG_RALNEVAN_1176_1, SafeKeyHandle.InvalidHandle, 0, ref hHash))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptCreateHash failed. provHandle = {0}", hProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));

                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSetHashParam");
                // HP_HASHVAL loads a finished hash value; no length is passed, so the provider
                // reads rgbHash at the size of its own hash.
                if (!CAPISafe.CryptSetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, hHashValue.DangerousGetHandle(), 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));

                unsafe
                {
                    uint cbSignBlob = 0;

                    Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash");
                    // The first call passes a null buffer, so it only writes the signature length
                    // into cbSignBlob; the second call below fills a block of that size and may
                    // lower the count.
                    if (!CAPISafe.CryptSignHash(hHash, (uint)CAPIBase.AT_.AT_SIGNATURE, null, 0, IntPtr.Zero, new IntPtr(&cbSignBlob)))
                    {
                        Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash failed. provHandle = {0}, hashHandle = {1}, length = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), cbSignBlob));
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }

                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash succeeded. provHandle = {0}, hashHandle = {1}, length = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), cbSignBlob));

                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: LocalAlloc. provHandle = {0}, hashHandle = {1}, length = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), cbSignBlob));
                    SafeLocalAllocHandle hSignBlob = Utils.LocalAlloc(0, new IntPtr(cbSignBlob));
                    try
                    {
                        Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash");
                        if (!CAPISafe.CryptSignHash(hHash, (uint)CAPIBase.AT_.AT_SIGNATURE, null, 0, hSignBlob.DangerousGetHandle(), new IntPtr(&cbSignBlob)))
                        {
                            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash failed. provHandle = {0}, hashHandle = {1}, length = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), cbSignBlob));
                            throw new CryptographicException(Marshal.GetLastWin32Error());
                        }

                        Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._SignHash: CryptSignHash succeeded. provHandle = {0}, hashHandle = {1}, length = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), cbSignBlob));

                        // Copies exactly cbSignBlob bytes out before the finally block frees the
                        // unmanaged buffer.
                        return Utils.PtrToByte(hSignBlob.DangerousGetHandle(), cbSignBlob);
                    }
                    finally
                    {
                        hSignBlob.Close();
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the throws above, and frees the hash value copy
                // and the temporary hash object if they are still open.
                if (hHashValue != null && !hHashValue.IsClosed)
                {
                    hHashValue.Close();
                }

                if (hHash != null && !hHash.IsClosed)
                {
                    hHash.Dispose();
                }
            }
        }

        // verify signature
        public bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            // If the key handle is the invalid sentinel, the container's AT_SIGNATURE key is
            // fetched again and replaces the field before verifying.
            if (_safeKeyHandle.IsInvalid)
            {
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            // The result is whatever _VerifyHash returns; setup failures throw, but the
            // verification call itself returns false rather than throwing.
            return _VerifyHash(_safeProvHandle, _safeKeyHandle, rgbHash, rgbSignature);
        }

        #region Key import/export

        // get user signature key
        private static SafeKeyHandle _GetKey(SafeProvHandle hProv)
        {
            // Fetches the container's signature key pair and throws CryptographicException when
            // none can be obtained; the public constructors catch this to free their provider
            // handle.
            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._GetKey: CryptGetUserKey");
            if (!CAPISafe.CryptGetUserKey(hProv, (uint)CAPIBase.AT_.AT_SIGNATURE, ref hKey))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._GetKey: CryptGetUserKey failed. provHandle = {0}", hProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._GetKey: CryptGetUserKey succeeded. provHandle = {0}, keyHandle = {1}", hProv.DangerousGetHandle(), hKey.DangerousGetHandle()));

            return hKey;
        }

        // import public key
        private static SafeKeyHandle _ImportKey(SafeProvHandle hProv, byte[] pubKeyBlob)
        {
            // Imports a key blob with no wrapping key and no flags; the blob is copied to
            // unmanaged memory, which is freed after the call, and the returned key handle belongs
            // to the caller.
            SafeKeyHandle hKey = SafeKeyHandle.InvalidHandle;
            SafeLocalAllocHandle hPubKeyBlob = Utils.ByteToPtr(pubKeyBlob);

            try
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._ImportKey: CryptImportKey");
                if (!CAPISafe.CryptImportKey(hProv, hPubKeyBlob.DangerousGetHandle(), (uint)pubKeyBlob.Length, SafeKeyHandle.InvalidHandle, 0, ref hKey))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._ImportKey: CryptImportKey failed. provHandle = {0}", hProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._ImportKey: CryptImportKey succeeded. provHandle = {0}, keyHandle = {1}", hProv.DangerousGetHandle(), hKey.DangerousGetHandle()));

                return hKey;
            }
            finally
            {
                hPubKeyBlob.Close();
            }
        }
        #endregion

        // verify signature
        private static bool _VerifyHash(SafeProvHandle hProv, SafeKeyHandle hKey, byte[] rgbHash, byte[] rgbSignature)
        {
            SafeHashHandle hHash = SafeHashHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptCreateHash");
            // Same steps as _SignHash: a throwaway hash object receives rgbHash as its value, and
            // the signature is then checked against it with hKey.
            if (!CAPISafe.CryptCreateHash(hProv, CALG_RALNEVAN_1176_1, SafeKeyHandle.InvalidHandle, 0, ref hHash))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptCreateHash failed. provHandle = {0}", hProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));

            // Allocated only after the hash object exists, so a failure in CryptCreateHash leaves
            // no copies to free.
            SafeLocalAllocHandle hHashValue = Utils.ByteToPtr(rgbHash);
            SafeLocalAllocHandle hSignature = Utils.ByteToPtr(rgbSignature);
            try
            {
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptSetHashParam");
                if (!CAPISafe.CryptSetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, hHashValue.DangerousGetHandle(), 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle()));

                
                Logger.Debug("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptVerifySignature");
                // The bool is returned as is, so a signature that does not match and a provider
                // error during verification both reach the caller as false.
                bool result = CAPISafe.CryptVerifySignature(hHash, hSignature.DangerousGetHandle(), (uint)rgbSignature.Length, hKey, null, 0);
                Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._VerifyHash: CryptVerifySignature succeeded. provHandle = {0}, hashHandle = {1}, result = {2}", hProv.DangerousGetHandle(), hHash.DangerousGetHandle(), result));

                return result;
            }
            finally
            {
                // hHash is disposed unconditionally because it was created successfully before the
                // try began.
                hHash.Dispose();
                hSignature.Close();
                hHashValue.Close();
            }
        }

        // get serial number from key container name
        internal string GetSerialNumber()
        {
            return _GetSerialNumber(_safeProvHandle);
        }

        private static string _GetSerialNumber(SafeProvHandle hProv)
        {
            byte[] szName;
            // Reads the name of the open container as a byte array.
            if (!Utils.GetProvParam(hProv, (uint)CAPIBase.PP_.PP_CONTAINER, 0, out szName))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            string name = string.Empty;
            // Builds the name one byte per character up to the first zero byte; for example, bytes
            // 'A', 'B', 0, 'C' give "AB".
            foreach (byte ch in szName)
            {
                if (ch == 0x0)
                {
                    break;
                }
                name = String.Concat(name, Convert.ToChar(ch));
            }

            Logger.Debug(string.Format("RALNEVAN_1176_2_EnigmaCSP._GetSerialNumber: {0}", name));

            // For a container opened by the serial-number constructor with serial 123, this
            // returns 123; a name without the prefix, such as the default container's, gives null.
            if (name.Contains(EnigmaCSP.ENIGMA_CONTAINER_NAME_PREFIX))
            {
                return name.Remove(0, EnigmaCSP.ENIGMA_CONTAINER_NAME_PREFIX.Length);
            }
            return null;
        }
    }
}
