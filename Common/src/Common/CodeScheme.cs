namespace Common
{
    /// <summary>
    /// The clinical system stores Read codes without their trailing dots ("246A"); Read 2 codes
    /// are five characters padded with dots ("246A.").
    /// </summary>
    public static class CodeScheme
    {
        private const int ReadCodeLength = 5;

        public static string EmisCodeToReadCode(string code)
        {
            return code == null || code.Length >= ReadCodeLength ? code : code.PadRight(ReadCodeLength, '.');
        }

        public static string ReadCodeToEmisCode(string code)
        {
            return code == null || code.Length > ReadCodeLength ? code : code.TrimEnd('.');
        }

        /// <summary>
        /// The scheme a code is written back under: SNOMED stays SNOMED, anything else is Read 2.
        /// </summary>
        public static string WriteBackScheme(string scheme)
        {
            return scheme == "SNOMED" ? "SNOMED" : "READ2";
        }
    }
}
