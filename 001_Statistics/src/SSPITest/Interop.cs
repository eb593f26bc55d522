using System;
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
}
