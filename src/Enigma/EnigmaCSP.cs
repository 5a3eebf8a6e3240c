using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Enigma
{
	internal sealed class EnigmaCSP
	{
		/// <summary>
		/// One provider handle is shared by the whole process; it is acquired lazily and never
		/// released here.
		/// </summary>
		static SafeProvHandle safeProvHandle = SafeProvHandle.InvalidHandle;
		static readonly object sync = new object();

		internal const uint PROV_ENIGMA = 31;
		internal const string ENIGMA_PROV = "EnigmaCSP";

		internal const uint CALG_RALNEVAN_1176_1 = 0x804D;
		internal const string CALG_RALNEVAN_1176_1_NAME = "RALNEVAN 1176.1-99/1176.2-99";

		internal const string ENIGMA_CONTAINER_NAME_PREFIX = @"bypicard::";

		/// <summary>
		/// Функция получения доступа к провайдеру. Провайдер проинициализирован один раз
		/// за сеанс.
		/// </summary>
		internal static SafeProvHandle StaticProv
		{
			get
			{
				// The check and the assignment are made under one lock, so concurrent first calls
				// acquire one context.
				lock (sync)
				if (safeProvHandle.IsInvalid)
				{
					SafeProvHandle safeProvHandleTemp = SafeProvHandle.InvalidHandle;

					Logger.Debug("StaticProv: CryptAcquireContext");

					// CRYPT_VERIFYCONTEXT opens the provider without a key container, which is
					// enough for hashing and public-key work but not for private keys.
					if (!CAPISafe.CryptAcquireContext(ref safeProvHandleTemp,
							null, null, PROV_ENIGMA, CAPI.CRYPT_VERIFYCONTEXT))
					{
						Logger.Debug("StaticProv: CryptAcquireContext failed.");
						// A failure throws and leaves the handle invalid, so the next access tries
						// again.
						throw new CryptographicException(Marshal.GetLastWin32Error());
					}

					safeProvHandle = safeProvHandleTemp;

					Logger.Debug("StaticProv: CryptAcquireContext succeeded. provHandle = " +
						safeProvHandle.DangerousGetHandle());
				}

				return safeProvHandle;
			}
		}
	}
}
