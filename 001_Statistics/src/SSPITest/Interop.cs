/*
 * P/Invoke bindings and native struct layouts for the Windows SSPI client calls in secur32.dll. A
 * caller first gets an outbound credential handle from AcquireCredentialsHandle. It passes that
 * handle to InitializeSecurityContext, which fills a new context handle and writes the token into
 * the SecBuffer array that a SecBufferDesc describes. The handles are released with
 * DeleteSecurityContext and FreeCredentialsHandle, and buffers the provider allocated are freed
 * with FreeContextBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SSPITest
{
    internal enum SecBufferType
    {
        /// <summary>
        /// Version number
        /// </summary>
        SECBUFFER_VERSION = 0,
        SECBUFFER_EMPTY = 0,    // Undefined, replaced by provider
        SECBUFFER_DATA = 1,     // Packet data
        SECBUFFER_TOKEN = 2,    // Security token
    }
    /// <summary>
    /// Opaque two-pointer handle whose readonly fields are written only by native code through ref
    /// parameters.
    /// </summary>
    internal struct SecHandle
    {
        readonly IntPtr dwLower;
        readonly IntPtr dwUpper;
    }
    internal struct SecPkgContext_Sizes
    {
        public uint cbMaxToken;
        public uint cbMaxSignature;
        public uint cbBlockSize;
        public uint cbSecurityTrailer;
    }
    internal struct SecBuffer
    {
        public int cbBuffer;
        public SecBufferType BufferType;
        public IntPtr pvBuffer;
    }
    /// <summary>
    /// pBuffers points to a contiguous native array of cBuffers SecBuffer entries.
    /// </summary>
    internal struct SecBufferDesc
    {
        public int ulVersion;
        public int cBuffers;
        public IntPtr pBuffers;
    }
    internal static class NativeMethods
    {
        public const int SEC_E_OK = 0;
        /// <summary>
        /// Success code meaning the context needs another token exchange before it is complete.
        /// </summary>
        public const int SEC_I_CONTINUE_NEEDED = 0x00090312;
        public const int SECPKG_CRED_OUTBOUND = 2;
        public const int SECURITY_NATIVE_DREP = 0x10;
        public const int ISC_REQ_CONNECTION = 0x800;
        /// <summary>
        /// With this flag the provider allocates pvBuffer itself, so that memory must be released
        /// with FreeContextBuffer.
        /// </summary>
        public const int ISC_REQ_ALLOCATE_MEMORY = 0x100;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        public static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse,
            IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument,
            ref SecHandle phCredential, out long ptsExpiry);

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        public static extern int InitializeSecurityContext(ref SecHandle phCredential, IntPtr phContext, string pszTargetName,
            int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2,
            ref SecHandle phNewContext, ref SecBufferDesc pOutput, out int pfContextAttr, out long ptsExpiry);

        [DllImport("secur32.dll")]
        public static extern int FreeContextBuffer(IntPtr pvContextBuffer);

        [DllImport("secur32.dll")]
        public static extern int DeleteSecurityContext(ref SecHandle phContext);

        [DllImport("secur32.dll")]
        public static extern int FreeCredentialsHandle(ref SecHandle phCredential);
    }
}
