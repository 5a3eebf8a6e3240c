/*
 * Hashes data through a native CryptoAPI hash object of AvCSP.CALG_BELT_HASH, created on the
 * shared provider AvCSP.StaticProv. HashCore passes each block to _HashData, which copies it to
 * unmanaged memory and calls CryptHashData. HashFinal reads the value through _EndHash. Initialize
 * only disposes the handle, and the next HashCore or HashFinal creates a new one, so one instance
 * can hash several messages in turn.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Avest
{
    public sealed class HBelt_AvCSP : HashAlgorithm
    {
        /// <summary>
        /// A closed or invalid handle here means HashCore must create a fresh hash object before
        /// hashing.
        /// </summary>
        SafeHashHandle _safeHashHandle = SafeHashHandle.InvalidHandle;

        public HBelt_AvCSP()
        {
            SafeHashHandle hHash = SafeHashHandle.InvalidHandle;

            Logger.Debug("HBelt_AvCSP: CryptCreateHash");
            // A false return becomes a CryptographicException carrying the last Win32 error, so
            // construction fails instead of leaving an instance with no hash object.
            if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref hHash))
            {
                Logger.Debug("HBelt_AvCSP: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle());
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeHashHandle = hHash;
            Logger.Debug("HBelt_AvCSP: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", 
                AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle());
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Initialize closes the handle, so the first block of each new message recreates the
            // hash object here, and later blocks reuse it.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                SafeHashHandle hHash = SafeHashHandle.InvalidHandle;

                Logger.Debug("HBelt_AvCSP.Initialize: CryptCreateHash");
                if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref hHash))
                {
                    Logger.Debug("HBelt_AvCSP.Initialize: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle());
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                _safeHashHandle = hHash;
                Logger.Debug("HBelt_AvCSP.Initialize: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", 
                    AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle());
            }
            _HashData(_safeHashHandle, array, ibStart, cbSize);
        }

        /// <summary>
        /// This uses whatever handle HashCore left. If no data was hashed after Initialize, the
        /// handle is closed, and HashCore creates it first, for the hash of empty input.
        /// </summary>
        protected override byte[] HashFinal()
        {
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                HashCore(new byte[0], 0, 0);
            }
            // _EndHash reads the value without closing the handle, which stays open until the next
            // Initialize or Dispose.
            return _EndHash(_safeHashHandle);
        }

        public override void Initialize()
        {
            // Disposing instead of resetting makes the next message start on a new hash object. A
            // CryptoAPI hash object can't take more data once its value has been read.
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
            {
                _safeHashHandle.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
            {
                _safeHashHandle.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Frees the unmanaged copy in finally even when CryptHashData fails. For empty input from
        /// HashFinal, cbSize is 0 and CryptHashData is called with length 0.
        /// </summary>
        static void _HashData(SafeHashHandle hHash, byte[] data, int ibStart, int cbSize)
        {
            // Копируем данные в неуправляемую память
            SafeLocalAllocHandle pData = Utils.ByteToPtr(data, ibStart, cbSize);
            try
            {
                // Загружаем данные для хеширования в объект хеширования
                Logger.Debug("HBelt_AvCSP._HashData: CryptHashData");
                if (!CAPISafe.CryptHashData(hHash, pData.DangerousGetHandle(), (uint)cbSize, 0))
                {
                    Logger.Debug("HBelt_AvCSP._HashData: CryptHashData failed. hashHandle = {0}, size = {1}", 
                        hHash.DangerousGetHandle(), cbSize);
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Logger.Debug("HBelt_AvCSP._HashData: CryptHashData succeeded. hashHandle = {0}, size = {1}", 
                    hHash.DangerousGetHandle(), cbSize);
            }
            finally
            {
                pData.Close();
            }
        }

        /// <summary>
        /// Makes two calls: the first CryptGetHashParam sets length to the hash size, a buffer of
        /// that size is allocated, and the second call fills it. The length it leaves then bounds
        /// the bytes copied out.
        /// </summary>
        unsafe static byte[] _EndHash(SafeHashHandle hHash)
        {
            uint length = 0;

            // Получаем длину хэш-кода
            Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam");
            // With IntPtr.Zero only the length is written, and no data is copied.
            if (!CAPISafe.CryptGetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, IntPtr.Zero, new IntPtr(&length), 0))
            {
                Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", 
                    hHash.DangerousGetHandle(), length);
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", 
                hHash.DangerousGetHandle(), length);

            // Резервируем место под результат
            Logger.Debug("HBelt_AvCSP._EndHash: LocalAlloc. hashHandle = {0}, length = {1}", 
                hHash.DangerousGetHandle(), length);
            SafeLocalAllocHandle result = Utils.LocalAlloc(0, new IntPtr(length));
            try
            {
                // Получаем хэш
                Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam");
                if (!CAPISafe.CryptGetHashParam(hHash, (uint)CAPIBase.HashParams.HP_HASHVAL, result.DangerousGetHandle(), new IntPtr(&length), 0))
                {
                    Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", 
                        hHash.DangerousGetHandle(), length);
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Logger.Debug("HBelt_AvCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", 
                    hHash.DangerousGetHandle(), length);
                // The copy is made before finally frees result, so the returned array keeps no
                // link to unmanaged memory.
                return Utils.PtrToByte(result.DangerousGetHandle(), length); 
            }
            finally
            {
                result.Close();
            }
        }
    }
}
