using Microsoft.AspNetCore.DataProtection;

namespace NorleLor.Repository.Functions
{
    /// <summary>
    /// Simple wrapper around data protector provider, returns a dummy data protector and does not encrypt
    /// but it implements the interface so that we can use the mechanism provided by the ASP.NET security
    /// framework
    /// </summary>
    internal class BrariVanDataProtectorProvider : IDataProtectionProvider
    {
        /// <summary>
        /// The purpose is not used. Every call returns a new BrariVanDataProtector.
        /// </summary>
        public IDataProtector CreateProtector(string purpose)
        {
            return new BrariVanDataProtector();
        }
    }
}
