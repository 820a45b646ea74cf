/*
 * Saves and loads AppearanceSettings as a single JSON file named appearance-settings.json inside
 * the given folder.
 */
using System.IO;
using System.Text.Json;

namespace CalnoLor.Native.Services
{
    public class AppearanceSettingsStore
    {
        private readonly string _filePath;

        public AppearanceSettingsStore(string appDataFolder)
        {
            _filePath = Path.Combine(appDataFolder, "appearance-settings.json");
        }

        /// <summary>
        /// A missing file, a read or parse error, or JSON that is literally null all yield a fresh
        /// default object. Properties absent from the file keep their initializer values.
        /// </summary>
        public AppearanceSettings Load()
        {
            if (!File.Exists(_filePath))
                return new AppearanceSettings();
            try
            {
                string json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<AppearanceSettings>(json) ?? new AppearanceSettings();
            }
            catch
            {
                return new AppearanceSettings();
            }
        }

        /// <summary>
        /// Creates the folder when needed and overwrites the file. I/O errors are not caught here.
        /// </summary>
        public void Save(AppearanceSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings));
        }
    }
}
