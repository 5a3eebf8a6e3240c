/*
 * Exposes the hex conversions of Utils publicly. Each method passes its argument unchanged to the
 * Utils method of the same name, so the plain and the byte-reversed "Int" encodings behave exactly
 * as defined there.
 */
using System;

namespace Customs.BravaRia.CryptoAPI
{
    /// <summary>
    /// Convenient methods to transform String to Byte[] and Byte[] to 
    /// Hex.
    /// 
    /// </summary>
    public static class Hex
    {
        public static byte[] DecodeHexString(string s)
        {
            return Utils.DecodeHexString(s);
        }

        public static byte[] DecodeHexStringToInt(string s)
        {
            return Utils.DecodeHexStringToInt(s);
        }

        public static string EncodeHexString(byte[] sArray)
        {
            return Utils.EncodeHexString(sArray);
        }

        public static string EncodeHexStringFromInt(byte[] sArray)
        {
            return Utils.EncodeHexStringFromInt(sArray);
        }
    }
}
