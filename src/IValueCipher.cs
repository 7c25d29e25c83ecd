/*
 * Interface for a value cipher: two-way value transforms plus authentication.
 */
using System.IO.Compression;
using System.Xml.Serialization;

internal interface IValueCipher
{
    string DecryptValue(string value, string key);
    string EncryptValue(string str);
    void Authenticate();
}
