using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace CalnoLor.Native.Services;

/// <summary>
/// Loads the app's bundled Vazir font (Assets/Fonts/Vazir.ttf and its bold variant)
/// once and exposes it as a System.Drawing.FontFamily — Vazir has no system install
/// on a typical machine, so GDI+ would otherwise substitute a generic
/// sans-serif font.
/// </summary>
public static class EmbeddedFonts
{
    private static readonly object Lock = new();
    // Per-file-path cache for user-selected (uploaded) font files; the collections are
    // kept alive so their families stay usable.
    private static readonly Dictionary<string, FontFamily> _customFamilies = new();
    /// <summary>
    /// The collections are never disposed, because a FontFamily becomes unusable once its
    /// collection is disposed.
    /// </summary>
    private static readonly List<PrivateFontCollection> _customCollections = new();

    private static PrivateFontCollection? _collection;
    private static FontFamily? _vazir;

    public static FontFamily Vazir
    {
        get
        {
            EnsureLoaded();
            return _vazir!;
        }
    }

    /// <summary>
    /// Loads a user-selected .ttf/.otf font file for use in printed receipts, with caching
    /// per path. The file is read into an unmanaged buffer that stays valid for the lifetime
    /// of the returned FontFamily (never freed — a handful of font files at most per process).
    /// Returns null if the file doesn't exist or isn't a usable font.
    /// </summary>
    public static FontFamily? LoadFromFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        IntPtr handle = IntPtr.Zero;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The last-write time is part of the key, so replacing the file at the same path loads
            // it again instead of returning the stale family.
            string cacheKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            lock (Lock)
            {
                if (_customFamilies.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // This buffer is deliberately not freed on success, because AddMemoryFont needs
                // the memory to stay valid while the family is in use.
                handle = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, handle, bytes.Length);

                var priv = new PrivateFontCollection();
                priv.AddMemoryFont(handle, bytes.Length);

                // A file with no families is not a font GDI+ can use, so everything is released
                // and null is returned.
                if (priv.Families.Length == 0)
                {
                    priv.Dispose();
                    Marshal.FreeCoTaskMem(handle);
                    return null;
                }

                _customCollections.Add(priv);
                _customFamilies[cacheKey] = priv.Families[0];
                return priv.Families[0];
            }
        }
        catch
        {
            // The handle is freed only here and in the empty-font branch; a failure after caching
            // cannot happen because caching is the last step.
            if (handle != IntPtr.Zero)
            {
                try { Marshal.FreeCoTaskMem(handle); } catch { }
            }
            return null;
        }
    }

    private static void EnsureLoaded()
    {
        if (_vazir != null)
        {
            return;
        }

        // Double-checked locking: the second null test stops two threads from both building the
        // collection.
        lock (Lock)
        {
            if (_vazir != null)
            {
                return;
            }

            var collection = new PrivateFontCollection();
            AddFont(collection, "Assets/Fonts/Vazir.ttf");
            AddFont(collection, "Assets/Fonts/Vazir-Bold.ttf");

            _collection = collection;
            // If both resources failed to load, this falls back to a generic sans-serif family, so
            // Vazir is never null.
            _vazir = collection.Families.Length > 0 ? collection.Families[0] : FontFamily.GenericSansSerif;
        }
    }

    private static void AddFont(PrivateFontCollection collection, string relativeResourcePath)
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(new System.Uri(relativeResourcePath, System.UriKind.Relative));
            if (info == null)
            {
                return;
            }

            using Stream stream = info.Stream;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            byte[] bytes = ms.ToArray();

            IntPtr ptr = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                collection.AddMemoryFont(ptr, bytes.Length);
            }
            catch
            {
                // As in LoadFromFile, the buffer is freed only on failure: the collection reads it
                // for as long as the family is in use.
                Marshal.FreeCoTaskMem(ptr);
                throw;
            }
        }
        catch
        {
        }
    }
}
