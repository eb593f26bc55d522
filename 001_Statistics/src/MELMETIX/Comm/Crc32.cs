/*
 * Computes a CRC-32 over a byte array, or over a range of unmanaged memory that is first copied
 * into a temporary array; both paths share one 256-entry table built when the class is first used.
 */
using System;
using System.Runtime.InteropServices;

namespace MELMETIX.Comm
{
	/// <summary>
	/// The standard CRC-32 (reflected polynomial 0xEDB88320, as in zip and Ethernet).
	/// </summary>
	public static class Crc32
	{
		private static readonly uint[] table = CreateTable ();

		private static uint[] CreateTable ()
		{
			var result = new uint[256];
			// Entry i is what byte i leaves after eight reflected shift-and-XOR steps.
			for (uint i = 0; i < 256; i++) {
				uint value = i;
				for (int bit = 0; bit < 8; bit++)
					value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320 : value >> 1;
				result [i] = value;
			}
			return result;
		}

		public static uint Compute (byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
				crc = table [(crc ^ b) & 0xFF] ^ (crc >> 8);
			return ~crc;
		}

		public static uint Compute (IntPtr data, int offset, int count)
		{
			var bytes = new byte[count];
			Marshal.Copy (IntPtr.Add (data, offset), bytes, 0, count);
			try {
				return Compute (bytes);
			} finally {
				Array.Clear (bytes, 0, count);
			}
		}
	}
}
