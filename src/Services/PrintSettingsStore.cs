/*
 * Loads and saves PrinterSettings as JSON in print-settings.json under the app-data folder. A
 * missing, unreadable or malformed file, or JSON null, yields fresh defaults instead of an error.
 * Save rewrites the whole file.
 */
using System.IO;
using System.Text.Json;

namespace CalnoLor.Native.Services;

public class PrintSettingsStore
{
    private readonly string _filePath;

    public PrintSettingsStore(string appDataFolder)
    {
        _filePath = Path.Combine(appDataFolder, "print-settings.json");
    }

    public PrinterSettings Load()
    {
        if (!File.Exists(_filePath))
        {
            return new PrinterSettings();
        }

        try
        {
            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<PrinterSettings>(json) ?? new PrinterSettings();
        }
        catch
        {
            return new PrinterSettings();
        }
    }

    public void Save(PrinterSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings));
    }
}
