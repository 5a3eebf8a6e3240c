using System;
using Microsoft.Win32.SafeHandles;

namespace Customs.BravaRia.CryptoAPI
{
    /// <summary>
    /// A safe handle representing a Crypto API context.
    /// </summary>
    internal sealed class SafeProvHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// A private constructor that assigns an invalid value to the base class.
        /// </summary>
        private SafeProvHandle() : base(true) { }

        /// <summary>
        /// The parameterized constructor.
        /// </summary>
        /// <param name="handle">The provH handle</param>
        internal SafeProvHandle(IntPtr handle)
            : base(true)
        {
            // The base owns this handle, so it is released on dispose or finalization unless it is
            // zero or minus one.
            SetHandle(handle);
        }

        /// <summary>
        /// A method to release the Crypto API context.
        /// </summary>
        /// <returns>true if the handle is released successfully; 
        /// otherwise, in the event of a catastrophic failure, false. In this case,
        /// it generates a releaseHandleFailed Managed Debugging Assistant.
        /// </returns>
        protected override bool ReleaseHandle()
        {
            Logger.Debug($"SafeProvHandle.ReleaseHandle: CryptReleaseContext. provHandle = {handle}");
            // The flags argument is reserved and must be zero.
            return CAPISafe.CryptReleaseContext(handle, 0);
        }

        internal static SafeProvHandle InvalidHandle
        {
            get
            {
                // Zero counts as invalid to the base class, so ReleaseHandle never runs for this
                // instance; each get returns a new object.
                return new SafeProvHandle(IntPtr.Zero);
            }
        }
    }
}
