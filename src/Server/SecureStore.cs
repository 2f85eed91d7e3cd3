using System.Security.Cryptography;
using System.Text;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Шифрует файлы конфигурации на диске (AES-GCM), ключ — SHA-256 от MachineId.
/// Формат файла: без префикса — открытый (legacy);
/// «MRPENC1:&lt;base64(nonce12|tag16|ct)&gt;» — шифрованный.
/// </summary>
internal static class SecureStore
{
    private const string Mark = "MRPENC1:";

    // Переключатель шифрования (Plain=true → пишем как есть).
    public static Func<bool> Plain { get; set; } = () => false;

    private static byte[]? _key;
    // Пока маркер не создан (первый запуск), открытый файл принимается как есть.
    private static bool _allowPlainOnce = true;
    // После Freeze запись файлов не выполняется.
    private static volatile bool _frozen;
    public static event Action? Resave;

    // Ключ выводится из MachineId.
    private static byte[] Key => _key ??= SHA256.HashData(
        Encoding.UTF8.GetBytes("MultiRoomPlayer|cfg|" + Licensing.MachineId));

    // Маркер создаётся при первом запуске; его отсутствие означает чистую установку.
    private const string MarkerFile = "store.v2";

    public static void Init(string configDir)
    {
        string marker = Path.Combine(configDir, MarkerFile);
        // Must be computed before the marker is written, otherwise the first run would already
        // look like a repeat run.
        _allowPlainOnce = !File.Exists(marker);
        try
        {
            if (_allowPlainOnce)
            {
                // Каталог может ещё не существовать.
                Directory.CreateDirectory(configDir);
                File.WriteAllText(marker, "1");
            }
        }
        catch { }
    }

    public static void RaiseResave() => Resave?.Invoke();

    public static void Freeze() => _frozen = true;

    // Первый запуск: маркер до этого не существовал.
    public static bool FirstRun => _allowPlainOnce;

    /// <summary>Читает файл; null — файла нет или не расшифровался (неверная машина / подмена).</summary>
    public static string? ReadText(string path)
    {
        if (!File.Exists(path)) return null;
        string raw;
        try { raw = File.ReadAllText(path, Encoding.UTF8); } catch { return null; }

        // Ordinal comparison keeps the prefix check independent of the current culture.
        if (!raw.StartsWith(Mark, StringComparison.Ordinal))
        {
            // Открытый файл принимается только при Plain или при первом запуске.
            if (!Plain() && !_allowPlainOnce)
                return null;
            return raw;
        }
        try
        {
            byte[] blob = Convert.FromBase64String(raw[Mark.Length..].Trim());
            // A blob shorter than nonce plus tag cannot be valid; an empty plaintext still yields
            // exactly 28 bytes.
            if (blob.Length < 12 + 16) return null;
            var nonce = blob.AsSpan(0, 12);
            var tag = blob.AsSpan(12, 16);
            var ct = blob.AsSpan(28);
            byte[] pt = new byte[ct.Length];
            using var aes = new AesGcm(Key, 16);
            // Throws if the key differs from the one used to write (another machine) or if the
            // nonce, tag or ciphertext was altered; the catch below turns that into null.
            aes.Decrypt(nonce, ct, tag, pt); // бросает при неверном ключе/подделке
            return Encoding.UTF8.GetString(pt);
        }
        catch { return null; }
    }

    /// <summary>Пишет файл шифрованно (атомарно через .tmp); при Plain — открытым текстом.</summary>
    public static void WriteText(string path, string text)
    {
        // Once frozen, every write is silently dropped, including the temporary file.
        if (_frozen) return;
        string content;
        if (Plain())
        {
            content = text;
        }
        else
        {
            byte[] pt = Encoding.UTF8.GetBytes(text);
            // Layout is nonce 12 | tag 16 | ciphertext, e.g. 5 text bytes give a 33-byte blob,
            // which is 44 base64 characters after the prefix.
            byte[] blob = new byte[12 + 16 + pt.Length];
            // A fresh random nonce per write, since GCM must never reuse a nonce under the same
            // key.
            RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
            using var aes = new AesGcm(Key, 16);
            aes.Encrypt(blob.AsSpan(0, 12), pt, blob.AsSpan(28), blob.AsSpan(12, 16));
            content = Mark + Convert.ToBase64String(blob);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        // Replacing via rename means readers see either the old file or the complete new one,
        // never a half-written file.
        File.Move(tmp, path, overwrite: true);
    }
}
