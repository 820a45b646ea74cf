/*
 * Stores the saved site id, role and refresh token in tokens.dat. The record is serialised to
 * JSON, encrypted with ProtectedData for the current Windows user with fixed extra entropy, and
 * written as raw bytes. Load reverses those steps.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalnoLor.Native.Services
{
    public class SavedTokens
    {
        public int SiteId { get; set; }
        public string? Role { get; set; }
        public string RefreshToken { get; set; } = "";
    }

    /// <summary>
    /// Persists auth tokens DPAPI-encrypted (CurrentUser scope) so they
    /// survive restarts.
    /// </summary>
    public class TokenStore
    {
        private readonly string _filePath;

        public TokenStore(string appDataFolder)
        {
            _filePath = Path.Combine(appDataFolder, "tokens.dat");
        }

        public void Save(SavedTokens tokens)
        {
            var plain = JsonSerializer.Serialize(tokens);
            // Load must pass the same entropy bytes to Unprotect; with any other bytes an existing
            // file can no longer be decrypted.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy(), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllBytes(_filePath, cipher);
        }

        public SavedTokens? Load()
        {
            if (!File.Exists(_filePath)) return null;
            try
            {
                var cipher = File.ReadAllBytes(_filePath);
                var plain = ProtectedData.Unprotect(cipher, Entropy(), DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<SavedTokens>(Encoding.UTF8.GetString(plain));
            }
            catch
            {
                // Any failure (corrupt bytes, a file written by another user, bad JSON) deletes
                // the file. Later starts then report no saved tokens instead of failing again.
                Clear();
                return null;
            }
        }

        public void Clear()
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }

        private static byte[] Entropy() => Encoding.UTF8.GetBytes("CalnoLor.TokenStore.v1");
    }
}
