/*
 * Keeps a single SavedCredentials record in a file under the given app-data folder. The record is
 * stored as JSON protected with Windows DPAPI for the current user, plus a fixed entropy string.
 * Save overwrites the file. Load returns null when there is no file, and deletes the file when it
 * cannot be decrypted or parsed, so a bad file is dropped rather than read again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Services;

/// <summary>
/// ذخیرهٔ نام کاربری/رمز/سایت‌آیدی به صورت رمزشده با DPAPI
/// (مقیّد به کاربر ویندوز — روی سیستم دیگر قابل خواندن نیست).
/// </summary>
public class CredentialStore
{
    private readonly string _filePath;

    public CredentialStore(string appDataFolder)
    {
        _filePath = Path.Combine(appDataFolder, "credentials.dat");
    }

    public void Save(SavedCredentials credentials)
    {
        string json = JsonSerializer.Serialize(credentials);
        // Load must pass the same entropy and CurrentUser scope to Unprotect. Changing either one
        // makes existing files unreadable, and Load would then delete them.
        byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), GetEntropy(), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllBytes(_filePath, bytes);
    }

    public SavedCredentials? Load()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }
        try
        {
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), GetEntropy(), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedCredentials>(Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            Clear();
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }

    private static byte[] GetEntropy()
    {
        return Encoding.UTF8.GetBytes("CalnoLor.CredentialStore.v1");
    }
}
