/*
 * Computes a hash through the native provider reached via AvCSP.StaticProv and exposes it as a
 * .NET HashAlgorithm. The constructor creates a provider hash object and, when given an IV, sets
 * it with HP_INIT_VECTOR. HashCore feeds each block to that object through _HashData, and
 * HashFinal reads the value with _EndHash. The state the methods share is _safeHashHandle:
 * Initialize disposes it, and the next HashCore or HashFinal sees the closed handle and creates a
 * new hash object with the stored IV, so one instance can hash several messages in turn. Every
 * failed native call is logged and raised as a CryptographicException carrying the last Win32
 * error.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Avest
{
    /// <summary>
    /// Хэш-функция, вычисляемая криптопровайдером.
    /// </summary>
    public sealed class RALNEVAN_1176_1_AvCSP : HashAlgorithm
    {
        /// <summary>
        /// Algorithm identifier passed to CryptCreateHash in both the constructor and HashCore; the
        /// two places must agree, or a recreated hash would differ from the first.
        /// </summary>
        private const uint CALG_HASH = 32808;
        /// <summary>
        /// Parameter id for CryptSetHashParam. Its data is a pointer to a CRYPTOAPI_BLOB, which in
        /// turn points to the IV bytes.
        /// </summary>
        private const uint HP_INIT_VECTOR = 1001;
        /// <summary>
        /// Parameter id for CryptGetHashParam that returns the hash value; _EndHash uses it twice,
        /// first for the size and then for the bytes.
        /// </summary>
        private const uint HP_HASHVAL = 2;

        /// <summary>
        /// Holds InvalidHandle until CryptCreateHash succeeds, so a constructor that fails leaves
        /// nothing for Dispose to release.
        /// </summary>
        private SafeHashHandle _safeHashHandle = SafeHashHandle.InvalidHandle;

        /// <summary>
        /// The IV given to the constructor; set again on every hash that HashCore recreates.
        /// </summary>
        private byte[] _initVector;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public RALNEVAN_1176_1_AvCSP()
        {
            // CryptCreateHash fills hHash by ref, and the field is assigned only after the call
            // succeeds.
            var hHash = SafeHashHandle.InvalidHandle;
            Logger.Debug("RALNEVAN_1176_1_AvCSP: CryptCreateHash");

            // No key handle is given and the flags are 0, so the hash object is not keyed.
            if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, CALG_HASH, SafeKeyHandle.InvalidHandle, 0,
                                         ref hHash))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeHashHandle = hHash;
            Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public RALNEVAN_1176_1_AvCSP(byte[] initVector)
            : this()
        {
            // this() has already created the hash object, so the IV is applied before any data
            // reaches it.
            _SetInitVector(_safeHashHandle, initVector);
            _initVector = initVector;
        }

        /// <summary>
        /// Copies the IV into native memory and wraps that pointer and the array length in a
        /// CRYPTOAPI_BLOB. It then marshals the blob into a second LocalAlloc buffer and passes the
        /// blob's address to CryptSetHashParam. Both native buffers are freed by their using blocks
        /// as soon as the call returns.
        /// </summary>
        private static void _SetInitVector(SafeHashHandle hHash, byte[] initVector)
        {
            //Устанавливается вектор инициализации.
            using (var initVectorPtr = Utils.ByteToPtr(initVector, 0, 32))
            {
                var initVectorBlob = new CAPIBase.CRYPTOAPI_BLOB
                {
                    pbData = initVectorPtr.DangerousGetHandle(),
                    cbData = (uint)initVector.Length
                };

                // Size of the struct's native layout, used to allocate room for exactly one blob.
                var blobSize = (uint)Marshal.SizeOf(typeof(CAPIBase.CRYPTOAPI_BLOB));

                using (var blobPtr = Utils.LocalAlloc(0, new IntPtr(blobSize)))
                {
                    // fDeleteOld is false because the fresh LocalAlloc buffer holds no earlier
                    // structure that would need freeing.
                    Marshal.StructureToPtr(initVectorBlob, blobPtr.DangerousGetHandle(), false);
                    Logger.Debug("RALNEVAN_1176_1_AvCSP: CryptSetHashParam");
                    if (!CAPISafe.CryptSetHashParam(hHash, HP_INIT_VECTOR, blobPtr.DangerousGetHandle(),
                                                 0))
                    {
                        Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                    Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), hHash.DangerousGetHandle()));
                }
            }
        }

        /// <summary>
        /// Перенаправляет данные в объект _HashAlgorithm для вычисления хэш-кода.
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Initialize disposes the handle, so a fresh hash is created on the next data block,
            // with the IV given to the constructor.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                var cHash = SafeHashHandle.InvalidHandle;
                Logger.Debug("RALNEVAN_1176_1_AvCSP.Initialize: CryptCreateHash");
                if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, CALG_HASH, SafeKeyHandle.InvalidHandle, 0, ref cHash))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP.Initialize: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                _safeHashHandle = cHash;
                Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP.Initialize: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
                // With no stored IV (the parameterless constructor), the recreated hash gets none
                // either, matching the first hash.
                if (_initVector != null)
                    _SetInitVector(_safeHashHandle, _initVector);
            }

            // ibStart and cbSize pass through unchanged; _HashData copies just that slice of the
            // array.
            _HashData(_safeHashHandle, array, ibStart, cbSize);
        }

        /// <summary>
        /// Возвращает хэш-код, вычисленный для заданного объекта.
        /// </summary>
        /// <returns>
        /// Возвращает массив, содержащий хэш-значение для потока ввода данных.
        /// </returns>
        protected override byte[] HashFinal()
        {
            // With no data since Initialize, HashCore first creates the hash, of empty input.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
                HashCore(new byte[0], 0, 0);
            // The handle stays open after the value is read; only Initialize or Dispose releases
            // it.
            return _EndHash(_safeHashHandle);
        }

        /// <summary>
        /// Инициализирует объект HashAlgorithm.
        /// </summary>
        public override void Initialize()
        {
            // Only releases the native hash. The IsClosed test keeps a second Initialize, called
            // before any new data, from disposing the handle twice.
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
                _safeHashHandle.Dispose();
        }

        /// <summary>
        /// Освобождает используемые ресурсы объекта HashAlgorithm.
        /// </summary>
        /// <param name="disposing">Значение true освобождает как управляемые, так и неуправляемые ресурсы; значение false освобождает только неуправляемые ресурсы.</param>
        protected override void Dispose(bool disposing)
        {
            // Same release as in Initialize; base.Dispose then runs the HashAlgorithm cleanup.
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
                _safeHashHandle.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Copies cbSize bytes starting at ibStart into a LocalAlloc buffer and hands that buffer
        /// to CryptHashData; the buffer is freed when the using block ends. For example, ibStart 4
        /// and cbSize 10 hash data[4] through data[13]. A cbSize of 0, as HashFinal sends, adds no
        /// bytes but still makes the provider call.
        /// </summary>
        private static void _HashData(SafeHashHandle hHash, byte[] data, int ibStart, int cbSize)
        {
            using (SafeLocalAllocHandle ptrData = Utils.ByteToPtr(data, ibStart, cbSize))
            {
                Logger.Debug("RALNEVAN_1176_1_AvCSP._HashData: CryptHashData");
                if (!CAPISafe.CryptHashData(hHash, ptrData.DangerousGetHandle(), (uint)cbSize, 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._HashData: CryptHashData failed. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._HashData: CryptHashData succeeded. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
            }
        }

        /// <summary>
        /// Uses the two-call pattern. The first CryptGetHashParam, given a null buffer, only writes
        /// the needed length into pdwDataLen, and the second fills a buffer of that size.
        /// pdwDataLen is a stack local, so &amp;pdwDataLen stays valid for both calls. PtrToByte
        /// then copies pdwDataLen bytes, the length as the second call leaves it.
        /// </summary>
        private static unsafe byte[] _EndHash(SafeHashHandle hHash)
        {
            uint pdwDataLen = 0;
            Logger.Debug("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam");
            if (!CAPISafe.CryptGetHashParam(hHash, HP_HASHVAL, IntPtr.Zero, new IntPtr(&pdwDataLen), 0))
            {
                Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), pdwDataLen));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), pdwDataLen));

            Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._EndHash: LocalAlloc. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), pdwDataLen));
            using (SafeLocalAllocHandle ptrData = Utils.LocalAlloc(0, (IntPtr)pdwDataLen))
            {
                Logger.Debug("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam");
                if (!CAPISafe.CryptGetHashParam(hHash, HP_HASHVAL, ptrData.DangerousGetHandle(), new IntPtr(&pdwDataLen), 0))
                {
                    Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam failed. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), pdwDataLen));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Logger.Debug(string.Format("RALNEVAN_1176_1_AvCSP._EndHash: CryptGetHashParam succeeded. hashHandle = {0}, length = {1}", hHash.DangerousGetHandle(), pdwDataLen));
                return Utils.PtrToByte(ptrData.DangerousGetHandle(), pdwDataLen);
            }
        }
    }
}
