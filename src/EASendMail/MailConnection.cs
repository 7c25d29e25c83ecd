namespace EASendMail
{
    /// <summary>
    /// Trim sets SimpleJsonParser calls: blanks around values, arrays, items and key paths; blanks
    /// and quotes around a key and around the value text after its ':'.
    /// </summary>
    internal static class MailConnection
    {
        internal static readonly char[] space_array = new char[] { ' ', '\t', '\r', '\n' };
        internal static readonly char[] empty_array = new char[] { ' ', '\t', '\r', '\n' };
        internal static readonly char[] eq_array = new char[] { ' ', '\t', '\r', '\n', '"' };
        internal static readonly char[] keyspace_array = new char[] { ' ', '\t', '\r', '\n' };
    }
}
