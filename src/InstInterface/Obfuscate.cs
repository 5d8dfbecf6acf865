namespace InstInterface
{
    /// <summary>
    /// Marks the library's own strings; the text is given back as it is.
    /// </summary>
    public static class Obfuscate
    {
        public static string s(string text)
        {
            return text;
        }
    }
}
