namespace IxlaNo
{
    /// <summary>
    /// Password hash methods
    /// </summary>
    public enum EnumPasswordHash
    {
        /// <summary>
        /// MD5 hash
        /// </summary>
        MD5 = 0,
    }
}
