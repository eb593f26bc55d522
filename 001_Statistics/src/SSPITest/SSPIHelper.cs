/*
 * Runs the client half of an SSPI handshake. Each InitializeClient call takes the server's last
 * token and returns the next one to send, until isCompleted is true. The credentials handle and
 * the security context are made on the first call and kept in fields across calls, with flags
 * telling whether each exists. The finalizer releases them. Package defaults to Negotiate, and
 * Target names the server that is passed to the package.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SSPITest
{
    /// <summary>
    /// Client side of a Windows sign-in through SSPI (secur32.dll). Only InitializeClient calls
    /// native code, so it runs on Windows only.
    /// </summary>
    public class SSPIHelper
    {
        private SecHandle credentials;
        private SecHandle context;
        /// <summary>
        /// These flags mark which handles hold live native objects; the finalizer frees only those.
        /// </summary>
        private bool haveCredentials;
        private bool haveContext;

        public SSPIHelper()
        {
            Package = "Negotiate";
        }

        ~SSPIHelper()
        {
            if (haveContext)
                NativeMethods.DeleteSecurityContext(ref context);
            if (haveCredentials)
                NativeMethods.FreeCredentialsHandle(ref credentials);
        }

        /// <summary>
        /// The name of the server the sign-in is for.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// The security package, such as Negotiate, Kerberos or NTLM.
        /// </summary>
        public string Package { get; set; }

        /// <summary>
        /// Makes the next token for the server from the token it sent (null at the start).
        /// </summary>
        public void InitializeClient(out byte[] clientBlob, byte[] serverBlob, out bool isCompleted)
        {
            long expiry;
            int result;
            if (!haveCredentials)
            {
                // Outbound credentials of the current logon for Package, taken once and reused by
                // every later round of the handshake.
                result = NativeMethods.AcquireCredentialsHandle(null, Package, NativeMethods.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref credentials, out expiry);
                if (result != NativeMethods.SEC_E_OK)
                    throw new Win32Exception(result);
                haveCredentials = true;
            }

            // The output buffer starts empty: with ISC_REQ_ALLOCATE_MEMORY the package allocates
            // the token and writes its size and address into the structure, which is read back
            // below.
            var outBuffer = new SecBuffer { BufferType = SecBufferType.SECBUFFER_TOKEN };
            var inBuffer = new SecBuffer { BufferType = SecBufferType.SECBUFFER_TOKEN };
            var outBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SecBuffer>());
            var inBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SecBuffer>());
            var inDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SecBufferDesc>());
            try
            {
                Marshal.StructureToPtr(outBuffer, outBufferPtr, false);
                var outDesc = new SecBufferDesc { ulVersion = 0, cBuffers = 1, pBuffers = outBufferPtr };
                var contextPtr = IntPtr.Zero;
                // On the first call serverBlob is null and no input descriptor is passed; later
                // the server's token is copied into unmanaged memory for the package to read.
                if (serverBlob != null)
                {
                    inBuffer.cbBuffer = serverBlob.Length;
                    inBuffer.pvBuffer = Marshal.AllocHGlobal(serverBlob.Length);
                    Marshal.Copy(serverBlob, 0, inBuffer.pvBuffer, serverBlob.Length);
                    Marshal.StructureToPtr(inBuffer, inBufferPtr, false);
                    Marshal.StructureToPtr(new SecBufferDesc { ulVersion = 0, cBuffers = 1, pBuffers = inBufferPtr }, inDescPtr, false);
                }

                // Once a context exists, a pinned copy of it goes in by address; the new one comes back in context.
                var contextHandle = GCHandle.Alloc(context, GCHandleType.Pinned);
                try
                {
                    // Before the first successful call, IntPtr.Zero asks the package to create a
                    // new context.
                    if (haveContext)
                        contextPtr = contextHandle.AddrOfPinnedObject();
                    int attributes;
                    result = NativeMethods.InitializeSecurityContext(ref credentials, contextPtr, Target,
                        NativeMethods.ISC_REQ_CONNECTION | NativeMethods.ISC_REQ_ALLOCATE_MEMORY, 0, NativeMethods.SECURITY_NATIVE_DREP,
                        serverBlob != null ? inDescPtr : IntPtr.Zero, 0, ref context, ref outDesc, out attributes, out expiry);
                }
                finally
                {
                    contextHandle.Free();
                }

                // SEC_I_CONTINUE_NEEDED means another round: clientBlob goes to the server and its
                // reply comes back here as serverBlob. Any other status but these two throws.
                if (result != NativeMethods.SEC_E_OK && result != NativeMethods.SEC_I_CONTINUE_NEEDED)
                    throw new Win32Exception(result);
                haveContext = true;
                isCompleted = result == NativeMethods.SEC_E_OK;

                // Read back from unmanaged memory, where the package filled in cbBuffer and
                // pvBuffer; an empty token gives a zero-length clientBlob.
                outBuffer = Marshal.PtrToStructure<SecBuffer>(outBufferPtr);
                clientBlob = new byte[outBuffer.cbBuffer];
                if (outBuffer.pvBuffer != IntPtr.Zero)
                {
                    Marshal.Copy(outBuffer.pvBuffer, clientBlob, 0, outBuffer.cbBuffer);
                    // The token memory belongs to SSPI, so it is freed with FreeContextBuffer, not
                    // FreeHGlobal.
                    NativeMethods.FreeContextBuffer(outBuffer.pvBuffer);
                }
            }
            finally
            {
                // pvBuffer stays zero when no server token was given, so only an allocated copy is
                // freed.
                if (inBuffer.pvBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(inBuffer.pvBuffer);
                Marshal.FreeHGlobal(inDescPtr);
                Marshal.FreeHGlobal(inBufferPtr);
                Marshal.FreeHGlobal(outBufferPtr);
            }
        }
    }
}
