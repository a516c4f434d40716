namespace Common
{
    public static class StableHash
    {
        /// <summary>
        /// Computes a hash code that is stable across processes and runs
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static int GetStableHashCode(this string str)
        {
            // Overflow wraps around instead of throwing, even when checked arithmetic is enabled
            // for the project.
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;

                // Characters at even positions feed hash1 and those at odd positions feed hash2.
                // Hashing stops at the first '\0'. A null string throws.
                for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];

                    if (i == str.Length - 1 || str[i+1] == '\0')
                        break;

                    hash2 = ((hash2 << 5) + hash2) ^ str[i+1];
                }

                return hash1 + (hash2*1566083941);
            }
        }
    }
}
