/*
 * Compares two SecureString values by copying each into unmanaged BSTR memory and comparing them
 * byte by byte, then zeroing and freeing both copies.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace NorleLor.ViewModels
{
    internal static class Extensions
    {
        public static bool IsEqualTo(this SecureString ss1, SecureString ss2)
        {
            var bstr1 = IntPtr.Zero;
            var bstr2 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                bstr2 = Marshal.SecureStringToBSTR(ss2);
                // A BSTR keeps its length in bytes in the four bytes before the pointer. Example:
                // two 3-character strings both give 6, and the loop then compares 6 bytes.
                var length1 = Marshal.ReadInt32(bstr1, -4);
                var length2 = Marshal.ReadInt32(bstr2, -4);
                if (length1 == length2)
                {
                    for (var x = 0; x < length1; ++x)
                    {
                        var b1 = Marshal.ReadByte(bstr1, x);
                        var b2 = Marshal.ReadByte(bstr2, x);
                        if (b1 != b2)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            finally
            {
                // The finally block runs on every return path. The IntPtr.Zero checks skip any
                // copy that was never made because SecureStringToBSTR threw.
                if (bstr2 != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(bstr2);
                }
                if (bstr1 != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(bstr1);
                }
            }
        }
    }
}
