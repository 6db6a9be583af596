/*
 * Hashes each security answer separately with the Identity password hasher, keeping the input
 * order, and checks an answer against its stored hash; no user object is passed to the hasher.
 */
using Microsoft.AspNetCore.Identity;
using NorleLor.Repository.Functions.Interfaces;

namespace NorleLor.Repository
{
    /// <summary>
    /// Hashes the answers to the security questions and checks an answer against its hash
    /// </summary>
    public class Hasher : IHasher, ICheckHash
    {
        private readonly PasswordHasher<string> _passwordHasher = new PasswordHasher<string>();

        public string[] HashAnswers(string[] answers)
        {
            var hashes = new string[answers.Length];

            for (var i = 0; i < answers.Length; i++)
            {
                hashes[i] = _passwordHasher.HashPassword(null, answers[i]);
            }

            return hashes;
        }

        public bool Check(string data, string hash)
        {
            // A result of SuccessRehashNeeded also counts as a match; only Failed rejects.
            return _passwordHasher.VerifyHashedPassword(null, hash, data) != PasswordVerificationResult.Failed;
        }
    }
}
