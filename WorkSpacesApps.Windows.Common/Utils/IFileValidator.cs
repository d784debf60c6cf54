namespace WorkSpacesApps.Windows.Common.Utils
{
    /// <summary>
    /// Validates a file from a path.
    /// </summary>
    public interface IFileValidator
    {
        /// <summary>
        /// Validate the file's authenticode and DSA signatures.
        /// </summary>
        /// <param name="filePath">Path to the file to validate.</param>
        /// <param name="expectedDsaSignature">The DSA signature for the file.</param>
        /// <returns>True if all signatures are verified.</returns>
        bool Validate(string filePath, string expectedDsaSignature);
    }
}
