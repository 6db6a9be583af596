namespace NorleLor.Repository.Functions.Interfaces
{
    /// <summary>
    /// Interface for the hasher object
    /// </summary>
    public interface IHasher
    {
        /// <summary>
        /// This hashes the answers
        /// </summary>
        /// <param name="answers">Set of answers to be hashed</param>
        /// <returns>The hashed answers</returns>
        string[] HashAnswers(string[] answers);
    }
}
