/// <summary>
/// The name the hdrvv build gives the Base64 encoder (EncodedWordCodec.cs, SmtpConnector.cs, MailQueueClient.cs,
/// zhdrvvpx.cs call it); hands on to Base64Codec.
/// </summary>
internal static class zhdrvvpi
{
    public static string zkevskbc(byte[] data, int offset, int count, bool wrapLines, int lineLength)
    {
        return Base64Codec.Encode(data, offset, count, wrapLines, lineLength);
    }

    public static string zkevskbd(byte[] data, int offset, int count, bool wrapLines, int lineLength)
    {
        return Base64Codec.Encode(data, offset, count, wrapLines, lineLength);
    }

    public static byte[] zkevskbm(byte[] data, int offset, int count)
    {
        return Base64Codec.Decode(data, offset, count);
    }

    public static byte[] zkevskbn(byte[] data, int offset, int count)
    {
        return Base64Codec.Decode(data, offset, count);
    }
}
