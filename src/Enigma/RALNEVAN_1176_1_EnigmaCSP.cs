/*
 * Wraps a CryptoAPI hash object, created on the shared static provider handle
 * EnigmaCSP.StaticProv, as a .NET HashAlgorithm, so callers reach it through the base class
 * ComputeHash and TransformBlock paths. The constructor creates the native object, and the
 * optional start value is written to it as a hash parameter and kept so it can be applied again.
 * Each block passed to HashCore is copied into unmanaged memory and fed to CryptHashData.
 * HashFinal reads the value with a size query followed by a data query. Initialize only frees the
 * native object, and the next HashCore or HashFinal creates a fresh one, so one instance can
 * compute successive hashes.
 */
namespace Customs.BravaRia.Enigma
{
    using Customs.BravaRia.CryptoAPI;
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;

    public sealed class RALNEVAN_1176_1_EnigmaCSP : HashAlgorithm
    {
        /// <summary>
        /// Algorithm id given to CryptCreateHash here; RALNEVAN_1176_2_EnigmaCSP creates its
        /// temporary hash objects for signing and verifying with the same value.
        /// </summary>
        private const uint CALG_RALNEVAN_1176_1 = 32845;
        /// <summary>
        /// Hash parameter id under which _SetInitVector passes the start value to the provider.
        /// </summary>
        private const uint HP_INIT_VECTOR = 1001;

        /// <summary>
        /// Native hash object owned by this instance; Initialize and Dispose close it, and HashCore
        /// replaces it with a new one once it is closed or invalid.
        /// </summary>
        private SafeHashHandle _safeHashHandle = SafeHashHandle.InvalidHandle;

        /// <summary>
        /// The start value given to the constructor; set again on every hash that HashCore
        /// recreates.
        /// </summary>
        private byte[] _initVector;

        // constructor
        // prepare to compute hash from RALNEVAN 1176.1 cryptoprovider implementation
        public RALNEVAN_1176_1_EnigmaCSP()
        {
            SafeHashHandle hHash = SafeHashHandle.InvalidHandle;

            Logger.Debug("RALNEVAN_1176_1_EnigmaCSP: CryptCreateHash");
            // No key handle and no flags, so this is an unkeyed hash object on the shared static
            // provider handle.
            if (!CAPISafe.CryptCreateHash(EnigmaCSP.StaticProv, CALG_RALNEVAN_1176_1, SafeKeyHandle.InvalidHandle, 0, ref hHash))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP: CryptCreateHash failed. provHandle = {0}", EnigmaCSP.StaticProv.DangerousGetHandle()));
                // The Win32 error code becomes the exception's HResult, so callers can tell
                // provider failures apart.
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            _safeHashHandle = hHash;
            Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", EnigmaCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
        }

        // constructor
        // prepare to compute hash with given start value
        public RALNEVAN_1176_1_EnigmaCSP(byte[] initVector)
            : this()
        {
            // Runs after the chained parameterless constructor, so the hash object already exists;
            // a rejected start value throws out of the constructor.
            _SetInitVector(_safeHashHandle, initVector);
            // Stored only after the provider has accepted it, so HashCore can apply it again to
            // every recreated object; the array is kept by reference, so later changes by the
            // caller reach the next recreated hash.
            _initVector = initVector;
        }

        // configure start value
        private static unsafe void _SetInitVector(SafeHashHandle hHash, byte[] initVector)
        {
            // Copies the start value into LocalAlloc memory that the provider reads through a raw
            // pointer; the finally block frees the copy whether or not the call succeeds.
            SafeLocalAllocHandle hInitVector = Utils.ByteToPtr(initVector);

            try
            {
                Logger.Debug("RALNEVAN_1176_1_EnigmaCSP: CryptSetHashParam");
                if (!CAPISafe.CryptSetHashParam(hHash, HP_INIT_VECTOR, hInitVector.DangerousGetHandle(), 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}", EnigmaCSP.StaticProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}", EnigmaCSP.StaticProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
            }
            finally
            {
                hInitVector.Close();
            }
        }

        // set hash parameter
        public int SetParam(uint param)
        {
            // Passes a null data pointer for param and returns the Win32 error code instead of
            // throwing; 0 means success.
            if (!CAPISafe.CryptSetHashParam(_safeHashHandle, param, IntPtr.Zero, 0))
            {
                return Marshal.GetLastWin32Error();
            }
            return 0;
        }

        // hash from data block
        protected unsafe override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Initialize disposes the handle, so the first block after it recreates the hash
            // object lazily here, with the start value given to the constructor.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                SafeHashHandle hHash = SafeHashHandle.InvalidHandle;

                Logger.Debug("RALNEVAN_1176_1_EnigmaCSP.Initialize: CryptCreateHash");
                if (!CAPISafe.CryptCreateHash(EnigmaCSP.StaticProv, CALG_RALNEVAN_1176_1, SafeKeyHandle.InvalidHandle, 0, ref hHash))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP.Initialize: CryptCreateHash failed. provHandle = {0}", EnigmaCSP.StaticProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                _safeHashHandle = hHash;
                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP.Initialize: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", EnigmaCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
                // Null when the parameterless constructor was used; the recreated object then gets
                // no start value, matching the object that constructor made.
                if (_initVector != null)
                {
                    _SetInitVector(_safeHashHandle, _initVector);
                }
            }

            // cbSize counts bytes from ibStart; for example, ComputeHash on a 10-byte array
            // arrives here with ibStart 0 and cbSize 10.
            _HashData(_safeHashHandle, array, ibStart, cbSize);
        }

        private static void _HashData(SafeHashHandle hHash, byte[] data, int ibStart, int cbSize)
        {
            // Copies only the cbSize bytes that start at ibStart into unmanaged memory, and passes
            // the same count to CryptHashData.
            SafeLocalAllocHandle hData = Utils.ByteToPtr(data, ibStart, cbSize);

            try
            {
                Logger.Debug("RALNEVAN_1176_1_EnigmaCSP._HashData: CryptHashData");
                if (!CAPISafe.CryptHashData(hHash, hData.DangerousGetHandle(), (uint)cbSize, 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._HashData: CryptHashData failed. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._HashData: CryptHashData succeeded. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
            }
            finally
            {
                hData.Close();
            }
        }

        // compute hash and return hash value
        // Note: hash object remains ready to compute another hash value
        protected unsafe override byte[] HashFinal()
        {
            // With no data since Initialize, HashCore first creates the hash object, of empty input.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                HashCore(new byte[0], 0, 0);
            }
            return _EndHash(_safeHashHandle);
        }

        // hash computation completion
        private static unsafe byte[] _EndHash(SafeHashHandle hHash)
        {
            uint hashSize = 0;

            Logger.Debug("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam");
            // The first call passes a null buffer, so it only writes the hash length into
            // hashSize.
            if (!CAPISafe.CryptGetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, IntPtr.Zero, new IntPtr(&hashSize), 0))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), hashSize));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), hashSize));

            Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._EndHash: LocalAlloc. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), hashSize));
            // The buffer is sized from the first call; the second call fills it and may update
            // hashSize, which then bounds the copy into the managed array.
            SafeLocalAllocHandle hHashValue = Utils.LocalAlloc(0, new IntPtr(hashSize));
            try
            {
                Logger.Debug("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam");
                if (!CAPISafe.CryptGetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, hHashValue.DangerousGetHandle(), new IntPtr(&hashSize), 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), hashSize));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                Logger.Debug(string.Format("RALNEVAN_1176_1_EnigmaCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), hashSize));

                // Copies the value out before the finally block frees the unmanaged buffer.
                return Utils.PtrToByte(hHashValue.DangerousGetHandle(), hashSize);
            }
            finally
            {
                hHashValue.Close();
            }
        }

        /// <summary>
        /// Only closes the native object, and creation waits for the next HashCore or HashFinal; a
        /// second call in a row does nothing, because the handle is already closed.
        /// </summary>
        public override void Initialize()
        {
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
            {
                _safeHashHandle.Dispose();
            }
        }

        /// <summary>
        /// Closes the hash object unless Initialize has already done so, then lets the base class
        /// finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
            {
                _safeHashHandle.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
