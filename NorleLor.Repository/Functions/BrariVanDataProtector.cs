using Microsoft.AspNetCore.DataProtection;

namespace NorleLor.Repository.Functions
{
    /// <summary>
    /// Simple wrapper around data protector, returns the object unprotected, assumes running on a desktop machine
    /// </summary>
    internal class BrariVanDataProtector : IDataProtector
    {
        /// <summary>
        /// Ignores the purpose and returns itself, so protectors for every purpose behave the same.
        /// </summary>
        public IDataProtector CreateProtector(string purpose)
        {
            return this;
        }


        /// <summary>
        /// Returns the same array it was given, with no copy, so Protect then Unprotect gives back
        /// the original input.
        /// </summary>
        public byte[] Protect(byte[] plaintext)
        {
            return plaintext;
        }
        
        
        public byte[] Unprotect(byte[] protectedData)
        {
            return protectedData;
        }
    }
}
