using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Avest
{
    // главный класс "Avest CSP Bel Pro"
    internal sealed class AvCSP
    {
        // константы CSP
        internal const UInt32 PROV_AVEST_BEL     = 422;
        /// <summary>
        /// This provider type is used for every context opened in this library.
        /// </summary>
        internal const UInt32 PROV_AVEST_BEL_PRO = 423;

        // констасты Avest CSP Bel
        internal const String AVCSP_PROV_AVEST_BEL_TYPE_NAME      = "Avest CSP Bel";
        internal const String AVCSP_PROV_AVEST_BEL_PRO_TYPE_NAME  = "Avest CSP Bel Pro";

        // константы для хэширования
        internal const UInt32 CALG_BELT_HASH = 32819;
        internal const UInt32 CALG_BEL_BELT_HASH = 32825;
        internal const UInt32 CALG_BHF = 32808;
        internal const UInt32 CALG_BEL_BHF = 32828;
        internal const UInt32 HP_INIT_VECTOR = 1001;

        /// <summary>
        /// A process-wide verify-only context, created lazily and kept for reuse; the check and the
        /// assignment are made under one lock, so concurrent first calls acquire one context.
        /// </summary>
        static SafeProvHandle safeProvHandle = SafeProvHandle.InvalidHandle;
        static readonly object sync = new object();

        internal static SafeProvHandle StaticProv
        {
            get
            {
                lock (sync)
                if (safeProvHandle.IsInvalid)
                {
                    // создание объекта CSP
                    SafeProvHandle localSafeProvHandle = SafeProvHandle.InvalidHandle;
                    Logger.Debug("StaticProv: CryptAcquireContext");
                    // A null container name and a null provider name select the default provider
                    // of this type and open no keys; the context is used to look up the container
                    // name.
                    if (!CAPISafe.CryptAcquireContext(ref localSafeProvHandle, null, null, PROV_AVEST_BEL_PRO, CAPIBase.CRYPT_VERIFYCONTEXT))
                    {
                        Logger.Debug("StaticProv: CryptAcquireContext failed.");
                        throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    safeProvHandle = localSafeProvHandle;
                    Logger.Debug(String.Format("StaticProv: CryptAcquireContext succeeded. provHandle = {0}", safeProvHandle.DangerousGetHandle()));
                }
                return safeProvHandle;
            }
        }
    }
}
