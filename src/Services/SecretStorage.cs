/*
 * Keeps a string in a file encrypted with DPAPI for the current user, stored as the Prefix
 * followed by Base64 ciphertext; Read decrypts it, and Write encrypts it and replaces the file.
 */
namespace PeldaRel.Services;

using System.Security.Cryptography;
using System.Text;

internal static class SecretStorage
{
    const string Prefix = "fenteto-dpapi-v1:";

    public static string Read(string path)
    {
        var text = File.ReadAllText(path);
        // Text without the prefix counts as plaintext: it is saved again in encrypted form and
        // returned unchanged.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            Write(path, text);
            return text;
        }
        var encrypted = Convert.FromBase64String(text[Prefix.Length..]);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
    }

    public static void Write(string path, string value)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, Prefix + Convert.ToBase64String(encrypted));
            // Writing a temp file and then moving it over the target means the target is replaced
            // as a whole.
            File.Move(tempPath, path, true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }
}
