/*
 * Wraps native CryptoAPI and crypt32 handles in SafeHandle subclasses so that each is freed by its
 * matching native call when it is disposed or finalized. The wrapped kinds are LocalAlloc memory,
 * hashes, certificate stores, keys, certificate contexts and CRL contexts. Every class passes true
 * to the base constructor, so the wrapper owns its handle. The base class treats 0 and -1 as
 * invalid, so ReleaseHandle runs only for real handles. Each ReleaseHandle logs the raw value and
 * then calls one free function, and each InvalidHandle returns a new wrapper around zero.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Customs.BravaRia.CryptoAPI
{
    /// <summary>
    /// WHEN STARTING FROM A HANDLE THAT WAS ALLOCATED BY LOCALALLOC, THE HANDLE CAN BE AUTOMATICALLY RELEASED SO THAT THE MEMORY IS FREED REGARDLESS OF EXCEPTIONS.
    /// It should be noted that, by default, the classes of this nature are critical finalizer objects, which means that the runtime is guaranteed to call the finalizer of the object in the event of exceptions and unexpected AppDomain unloads caused by threads that are being aborted.
    /// </summary>
    internal sealed class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error, and
        /// the reliability contract permits this call inside ReleaseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity()]
        private static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// The interop marshaler uses this parameterless constructor to build the wrapper when a
        /// native call returns this handle type.
        /// </summary>
        private SafeLocalAllocHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Takes ownership of an existing pointer, so the wrapper will free it later; the pointer
        /// must not be freed anywhere else.
        /// </summary>
        internal SafeLocalAllocHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeLocalAllocHandle.ReleaseHandle: LocalFree. handle = {0}", handle));
            // LocalFree returns NULL on success, so comparing with IntPtr.Zero yields true exactly
            // when the memory was freed. A false result marks the release as failed for the
            // runtime, which does not throw.
            return (LocalFree(handle) == IntPtr.Zero);
        }

        internal static SafeLocalAllocHandle InvalidHandle
        {
            // Every access creates a new instance wrapping zero, so IsInvalid is true and
            // disposing it never calls LocalFree.
            get { return new SafeLocalAllocHandle(IntPtr.Zero); }
        }
    }

    internal sealed class SafeHashHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeHashHandle()
            : base(true)
        {
        }

        /// <summary>
        /// This constructor is private, and in this class only InvalidHandle calls it, so other
        /// code cannot wrap an arbitrary hash pointer.
        /// </summary>
        private SafeHashHandle(IntPtr handle)
            : base(true)
        {
            base.SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeHashHandle.ReleaseHandle: CryptDestroyHash. hashHandle = {0}", base.handle));
            // The success flag from CAPISafe.CryptDestroyHash is returned unchanged as the release
            // result.
            return CAPISafe.CryptDestroyHash(base.handle);
        }

        internal static SafeHashHandle InvalidHandle
        {
            get { return new SafeHashHandle(IntPtr.Zero); }
        }
    }

    internal sealed class SafeCertStoreHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        private SafeCertStoreHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Internal, so other code can wrap a store pointer it already holds and hand ownership to
        /// this wrapper.
        /// </summary>
        internal SafeCertStoreHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeCertStoreHandle.ReleaseHandle: CertCloseStore. handle = {0}", handle));
            // Passing 0 as dwFlags requests a normal close rather than a forced one.
            return (SafeCertStoreHandle.CertCloseStore(handle, 0));
        }

        internal static SafeCertStoreHandle InvalidHandle
        {
            get { return new SafeCertStoreHandle(IntPtr.Zero); }
        }
    }

    internal sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool CryptDestroyKey(IntPtr hKey);

        private SafeKeyHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Private, so outside this class a key wrapper comes only from the marshaler or from
        /// InvalidHandle.
        /// </summary>
        private SafeKeyHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeKeyHandle.ReleaseHandle: CryptDestroyKey. keyHandle = {0}", handle));
            return CryptDestroyKey(handle);
        }

        internal static SafeKeyHandle InvalidHandle
        {
            get { return new SafeKeyHandle(IntPtr.Zero); }
        }
    }

    internal sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        private SafeCertContextHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Private, like the key constructor, so certificate contexts are wrapped only by the
        /// marshaler or by InvalidHandle.
        /// </summary>
        private SafeCertContextHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeCertContextHandle.ReleaseHandle: CertFreeCertificateContext. handle = {0}", handle));
            return CertFreeCertificateContext(handle);
        }

        internal static SafeCertContextHandle InvalidHandle
        {
            get { return new SafeCertContextHandle(IntPtr.Zero); }
        }
    }

    internal sealed class SafeCrlContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity()]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool CertFreeCRLContext(IntPtr pCrlContext);

        private SafeCrlContextHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Private, so CRL context wrappers come only from the marshaler or from InvalidHandle.
        /// </summary>
        private SafeCrlContextHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            Logger.Debug(string.Format("SafeCrlContextHandle.ReleaseHandle: CertFreeCRLContext. handle = {0}", handle));
            return CertFreeCRLContext(handle);
        }

        internal static SafeCrlContextHandle InvalidHandle
        {
            // Returns a fresh zero-valued wrapper, so disposing it skips CertFreeCRLContext.
            get { return new SafeCrlContextHandle(IntPtr.Zero); }
        }
    }

}
