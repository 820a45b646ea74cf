using System;
using System.IO;

namespace CalnoLor.Native.Services;

/// <summary>
/// شناسه یکتای این نصب — اولین بار یک GUID تولید و در فایل محلی ذخیره می‌شود و
/// همیشه همان را برمی‌گرداند.
/// </summary>
public static class DeviceIdentity
{
    private static string? _cached;

    public static string GetOrCreate(string appDataFolder)
    {
        // The cache is a plain static field, so the folder passed on later calls is ignored once
        // an ID exists.
        if (_cached != null)
        {
            return _cached;
        }

        string file = Path.Combine(appDataFolder, "device-id.txt");
        try
        {
            if (File.Exists(file))
            {
                string existing = File.ReadAllText(file).Trim();
                // A file that is not a valid GUID is treated as missing, and a fresh ID replaces
                // it.
                if (Guid.TryParse(existing, out _))
                {
                    return _cached = existing;
                }
            }
        }
        catch { /* fall through to creating a new one */ }

        string newId = Guid.NewGuid().ToString("N");
        try
        {
            // A failed write means a different ID on the next start, because only the in-memory
            // cache keeps it.
            File.WriteAllText(file, newId);
        }
        catch
        {
            /* ignore persistence failures — ID stays valid for this session */
        }
        return _cached = newId;
    }
}
