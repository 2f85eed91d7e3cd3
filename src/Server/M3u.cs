/*
 * Handles playlist files. FileName turns a display name into a usable file name, Read parses an
 * M3U into absolute local paths, and Write serializes entries back with #EXTINF lines, using paths
 * relative to the base directory where possible. Both Read and Write can go through SecureStore
 * instead of plain file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MultiRoomPlayer.Server;

/// <summary>Ein Ordner in der Seitenleiste: entweder ein Server-Ordner (Datei im Storage) oder ein Favoritensender-Ordner (RadioList) — beides gleichrangig.</summary>
internal sealed class PlaylistFile
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string File { get; set; }

    /// <summary>Nicht löschbar/umbenennbar (der Favorites-Order) — im Browser und in der Handbuch-API.</summary>
    public bool ReadOnly { get; init; }

    public List<string> Paths { get; set; } = [];
}

internal static class M3u
{
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToArray();

    public static string FileName(string name)
    {
        var sb = new StringBuilder();

        // Characters from the invalid set and control characters become '_'; for example, "A/B: C"
        // yields "A_B_ C".
        foreach (char c in name.Trim())
            sb.Append(Array.IndexOf(Invalid, c) >= 0 || char.IsControl(c) ? '_' : c);

        string safe = sb.ToString().Trim(' ', '.');
        // The name is capped at 80 characters, and a name left empty after trimming spaces and
        // dots falls back to "Playlist".
        if (safe.Length > 80) safe = safe[..80];

        return safe.Length == 0 ? "Playlist" : safe;
    }

    /// <summary>Songlisten: Dateiname oder file://-URL pro Zeile; „#EXTINF“ wird beim Einlesen ignoriert, beim Schreiben mit Titel und Länge mitgeschrieben.</summary>
    public static List<string>? Read(string file, string baseDir, bool secure = false)
    {
        var paths = new List<string>();

        string[] lines;
        if (secure)
        {
            string? text = SecureStore.ReadText(file);
            // Null is returned only when the secure store gives nothing back; a missing plain file
            // throws instead.
            if (text == null) return null;

            lines = text.Split('\n');
        }
        else
        {
            lines = File.ReadAllLines(file, Encoding.UTF8);
        }

        foreach (string line in lines)
        {
            // Trim also removes a trailing '\r' left by splitting on '\n', and a leading BOM is
            // stripped afterwards.
            string p = line.Trim().TrimStart('\uFEFF');
            if (p.Length == 0 || p.StartsWith('#')) continue;

            if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                p = new Uri(p).LocalPath;

            if (p.Contains("://")) continue; // Streams gibt es im Server vorerst nicht

            p = p.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

            // On Linux a path whose second character is ':' is not treated as rooted, so it gets
            // combined with baseDir.
            bool rooted = Path.IsPathRooted(p) && (!OperatingSystem.IsLinux() || p.Length <= 1 || p[1] != ':');

            try
            {
                // Lines that GetFullPath rejects are dropped without notice.
                paths.Add(Path.GetFullPath(rooted ? p : Path.Combine(baseDir, p)));
            }
            catch
            {
            }
        }

        return paths;
    }

    public static void Write(string file, IEnumerable<(string Path, string Artist, string Title, double Length)> entries, string baseDir, bool secure = false)
    {
        var sb = new StringBuilder("#EXTM3U\n");

        foreach ((string p, string artist, string title, double length) in entries)
        {
            string display = string.IsNullOrWhiteSpace(artist) ? title : artist + " - " + title;

            // Entries with neither artist nor title get no #EXTINF line, and the length is written
            // in whole rounded seconds.
            if (!string.IsNullOrWhiteSpace(display))
                sb.Append("#EXTINF:").Append((int)Math.Round(length)).Append(',').Append(display.Replace('\n', ' ')).Append('\n');

            string rel = Path.GetRelativePath(baseDir, p);
            // Paths under baseDir are stored relative with forward slashes, and all others stay
            // absolute.
            bool keepRel = !rel.StartsWith("..") && !Path.IsPathRooted(rel);

            sb.Append(keepRel ? rel.Replace('\\', '/') : p).Append('\n');
        }

        if (secure)
        {
            SecureStore.WriteText(file, sb.ToString());
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // Writing to a .tmp file and moving it over the target replaces the playlist in one step
        // instead of rewriting it in place.
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
        File.Move(tmp, file, true);
    }
}
