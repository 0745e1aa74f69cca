using System.Text;
using System.Security.Cryptography;

namespace GrepoBot.Engine.Utils;

public static class Encryptor
{
    public static string Decrypt(string text)
    {
        var transform = DES.Create().CreateDecryptor(KEY, IV);

        var buffer = Convert.FromBase64String(text);
        var bytes = transform.TransformFinalBlock(buffer, 0, buffer.Length);

        return Encoding.Unicode.GetString(bytes);
    }

    public static string Encrypt(string text)
    {
        var transform = DES.Create().CreateEncryptor(KEY, IV);
        
        var buffer = Encoding.Unicode.GetBytes(text);

        return Convert.ToBase64String(transform.TransformFinalBlock(buffer, 0, buffer.Length));
    }

    private static readonly byte[] IV =
    {
        0x08, 0x07, 0x06,
        0x05, 0x04, 0x03, 0x02, 0x01
    };

    private static readonly byte[] KEY =
    {
        0x01, 0x02, 0x03,
        0x04, 0x05, 0x06, 0x07, 0x08
    };
}
