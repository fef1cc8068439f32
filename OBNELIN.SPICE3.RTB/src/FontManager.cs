/*
 * Caches fonts by ID, backed by files named font_<id>.clbin in the Font directory that are read
 * and written with BinaryFormatter, and keeps one active font whose glyphs GetChar turns into
 * command lists. loadFont is the only path from disk into the cache, and SetFont changes only the
 * cache until StoreFont writes it out. Font 0 is the default: it is loaded on construction and
 * reset and cannot be removed.
 */
using JetBrains.Annotations;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class FontManager
{
    private static readonly Logger _log = NLog.LogManager.GetCurrentClassLogger();

    private const int _defaultFont = 0;
    private const string _fontFilePrefix = "font_";
    private const string _fontFileExtension = "clbin";
    internal int ActiveFontID { get { return _activeFont.ID; } }

    private readonly Dictionary<int, Font> _loadedFonts = new Dictionary<int, Font>(); // this is a cache, we do not want to reload every time
    /// <summary>
    /// Replaced by ResetToDefaults in the constructor.
    /// </summary>
    private Font _activeFont = new Font(_defaultFont);

    internal FontManager()
    {
        ResetToDefaults();
    }

    internal string FontFile(int fontId)
    {
        return Path.Combine(FileManager.FileDirs[DirectorySelector.Font], $"{_fontFilePrefix}{fontId}.{_fontFileExtension}");
    }

    internal void ResetToDefaults()
    {
        try
        {
            _loadedFonts.Clear();
            // A missing font_0 file yields null and falls back to an empty Font(0); only a file
            // that fails to load leaves _activeFont null.
            _activeFont = loadFont(_defaultFont);
            if (_activeFont == null)
            {
                _activeFont = new Font(_defaultFont);
            }
        }
        catch (Exception ex)
        {
            _activeFont = null;
            _log.Warn(ex, "loadFont({0}) failed.", _defaultFont);
        }
    }
    private Font loadFont(int fontId, bool onlyFromDisk = false)
    {
        // With onlyFromDisk true the cache is skipped and a successful read overwrites the cached
        // copy; a missing file returns null and leaves the cache as it is.
        if (!onlyFromDisk && (_loadedFonts.ContainsKey(fontId))) return _loadedFonts[fontId];
        string fontFile = FontFile(fontId);
        if (File.Exists(fontFile))
        {
            using Stream str = new FileStream(fontFile, FileMode.Open, FileAccess.Read, FileShare.Read);

            IFormatter formatter = new BinaryFormatter();
            try
            {
                _loadedFonts[fontId] = (Font)formatter.Deserialize(str);
                return _loadedFonts[fontId];
            }
            catch (Exception ex)
            {
                throw new FormatException($"Font file {fontFile} invalid format: {ex.Message}", ex);
            }
        }
        return null;
    }

    private void storeFont(int fontId)
    {
        string fontFile = FontFile(fontId);

        // Only cached fonts can be written, so a font must have been loaded or set before
        // StoreFont.
        if (!_loadedFonts.ContainsKey(fontId)) throw new KeyNotFoundException($"Font with id {fontId} does not exist!");

        var font = _loadedFonts[fontId];
        using Stream s = new FileStream(fontFile, FileMode.Create, FileAccess.Write, FileShare.None);
        IFormatter formatter = new BinaryFormatter();
        formatter.Serialize(s, font);
    }

    internal bool FontExists(int fontId)
    {
        // Checks the active font, then the cache, then the disk, without loading anything.
        if (_activeFont != null) {
            if (_activeFont.ID == fontId)
            {
                return true;
            }
        }

        if (_loadedFonts.TryGetValue(fontId, out _))
        {
            return true;
        }

        string fontFile = FontFile(fontId);
        if (File.Exists(fontFile)) return true;

        return false;
    }

    internal void RemoveFont(int id)
    {
        if (id == _defaultFont)
        {
            throw new InvalidOperationException($"The default font (ID {id}) may not be removed (however, it can be overwritten).");
        }

        string fontFile = FontFile(id);
        bool existenceConfirmed = false;

        // File and cache entry are both removed before the check at the end, so the exception
        // means neither existed.
        if (File.Exists(fontFile))
        {
            File.Delete(fontFile);
            existenceConfirmed = true;
        }
        if (_loadedFonts.ContainsKey(id))
        {
            _loadedFonts.Remove(id);
            existenceConfirmed = true;
        }
        // When the removed font was active, font 0 from cache or disk takes over, or an empty
        // Font(0) if it has no file.
        if (id == _activeFont.ID)
        {
            _activeFont = loadFont(_defaultFont);
        }
        if (_activeFont == null)
        {
            _activeFont = new Font(_defaultFont);
        }

        if (!existenceConfirmed) throw new FileNotFoundException("Unable to remove non-existent font!");
    }

    internal void StoreFont(int fontId)
    {
        storeFont(fontId);
    }

    internal void LoadFont(int fontId)
    {
        // Rereads from disk, discarding cached changes made by SetFont that were not stored; the
        // active font is swapped only when its ID matches.
        Font font = loadFont(fontId, true);
        if (font == null)
        {
            throw new FileNotFoundException($"A font with the ID {fontId} does not exist.");
        }

        if (_activeFont.ID == font.ID)
        {
            _activeFont = font;
        }
    }

    internal void SetActive(int fontId)
    {
        Font font = loadFont(fontId);
        if (font == null)
        {
            throw new FileNotFoundException($"A font with the ID {fontId} does not exist.");
        }

        _activeFont = font;
    }

    internal Font GetFont(int fontId)
    {
        var f = loadFont(fontId);
        if (f == null)
        {
            throw new FileNotFoundException($"A font with the ID {fontId} does not exist.");
        }
        return f;
    }

    internal void SetFont(Font font)
    {
        // Changes only the cache; nothing reaches disk until StoreFont.
        _loadedFonts[font.ID] = font;
        if (_activeFont.ID == font.ID)
        {
            _activeFont = font;
        }
    }

    internal CommandList GetChar(char id)
    {
        // _activeFont is null only after the default font failed to load in ResetToDefaults.
        if (_activeFont == null) throw new NullReferenceException("No font loaded.");
        return CommandList.Create(_activeFont.GetChar(id));
    }
}
