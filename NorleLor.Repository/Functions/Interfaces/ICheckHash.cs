namespace NorleLor.Repository.Functions.Interfaces
{
    /// <summary>
    /// Interface that checks password hashes
    /// </summary>
    public interface ICheckHash
    {
        /// <summary>
        /// Method that checks the unhashed answer agains the hashed
        /// </summary>
        /// <param name="data">The unhashed answer</param>
        /// <param name="hash">The hashed answer</param>
        /// <returns>True, if the answer is the same</returns>
        bool Check(string data, string hash);
    }
}
