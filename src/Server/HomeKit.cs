/*
 * Keeps the accessory identity and its pairings as JSON through SecureStore, and hands them out
 * under one lock. Load reads the file and falls back to defaults on any error. It fills in a
 * missing secret, device id, setup id or setup code, saves only if it generated something, and
 * subscribes Save to SecureStore.Resave. Pairing changes save right after releasing the lock, and
 * Save takes the same lock while serializing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Net.Sockets;

namespace MultiRoomPlayer.Server;

// Pairing storage file

internal sealed class HapPairingEntry
{
	public string Id { get; set; } = "";
	public string Key { get; set; } = "";
	public bool Admin { get; set; }
}
internal sealed class HomeKitStore
{
	public string Kind { get; set; } = "fan";
	public bool Enabled { get; set; }
	public bool Radio { get; set; } = true;
	public bool Next { get; set; } = true;
	public string DeviceId { get; set; } = "";
	public string SetupCode { get; set; } = "";
	public string SetupId { get; set; } = "";
	public string Secret { get; set; } = "";
	public int ConfigNumber { get; set; } = 1;
	public string ConfigSignature { get; set; } = "";
	public int NextAid { get; set; } = 2;
	public Dictionary<string, int> Aids { get; set; } = [];
	public List<HapPairingEntry> Pairings { get; set; } = [];

	/// <summary>
	/// System.Text.Json skips private fields, so _path is set after deserializing.
	/// </summary>
	private string _path = "";
	private readonly object _lock = new();

	// Load and Save

	public static HomeKitStore Load(string path)
	{
		HomeKitStore s = new();
		try
		{
			string? text = SecureStore.ReadText(path);
			if (text != null) s = JsonSerializer.Deserialize<HomeKitStore>(text) ?? new();
		}
		catch { }
		s._path = path;
		SecureStore.Resave += s.Save;
		bool dirty = false;
		if (s.Secret.Length == 0) { s.Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)); dirty = true; }
		if (s.DeviceId.Length == 0)
		{
			// Six random bytes as colon-separated hex, such as 1A:2B:3C:4D:5E:6F.
			s.DeviceId = string.Join(":", RandomNumberGenerator.GetBytes(6).Select(b => b.ToString("X2")));
			dirty = true;
		}
		if (s.SetupId.Length != 4)
		{
			s.SetupId = new string([.. Enumerable.Range(0, 4).Select(_ => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[RandomNumberGenerator.GetInt32("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)])]);
			dirty = true;
		}
		if (s.SetupCode.Length == 0) { s.SetupCode = NewSetupCode(); dirty = true; }
		if (dirty) s.Save();
		return s;
	}

	// ---------------------------------------------------------------- Hilfsfunktionen

	private static string NewSetupCode()
	{
		// Norm §5.3.3: no 0000-0000/1111-1111/…/1234-5678.
		string[] forbidden = ["00000000", "11111111", "22222222", "33333333", "44444444",
			"55555555", "66666666", "77777777", "88888888", "99999999", "12345678", "87654321"];
		string raw;
		// Uniform over 00000000-99999999, redrawn while forbidden, then shown as 3-2-3 digits:
		// 12345679 becomes 123-45-679.
		do raw = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
		while (forbidden.Contains(raw));
		return $"{raw[..3]}-{raw[3..5]}-{raw[5..]}";
	}

	public void Save()
	{
		lock (_lock)
		{
			// Write errors are swallowed, and the in-memory state is kept either way.
			try { SecureStore.WriteText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
			catch { }
		}
	}

	public byte[] SecretKey => Convert.FromBase64String(Secret);
	public byte[] PublicKey => HapCrypto.PublicKey(SecretKey);

	public bool IsPaired { get { lock (_lock) return Pairings.Count > 0; } }

	public int PairingCount { get { lock (_lock) return Pairings.Count; } }

	public HapPairingEntry? Find(string id) { lock (_lock) return Pairings.FirstOrDefault(p => p.Id == id); }

	/// <summary>
	/// Returns a copy, so callers can enumerate it without holding the lock.
	/// </summary>
	public List<HapPairingEntry> All() { lock (_lock) return [.. Pairings]; }

	public void AddOrUpdate(string id, byte[] key, bool admin)
	{
		lock (_lock)
		{
			// An id appears at most once, so re-pairing replaces the old entry.
			Pairings.RemoveAll(p => p.Id == id);
			Pairings.Add(new HapPairingEntry { Id = id, Key = Convert.ToBase64String(key), Admin = admin });
		}
		Save();
	}

	public void Remove(string id)
	{
		lock (_lock)
		{
			Pairings.RemoveAll(p => p.Id == id);
			if (!Pairings.Any(p => p.Admin)) Pairings.Clear(); // Ohne Admin bleiben Besucher umsonst zurück.
		}
		Save();
	}

	/// <summary>Removes all pairings (hard reset). The setup code becomes valid again.</summary>
	public void ClearPairings() { lock (_lock) Pairings.Clear(); Save(); }

	// Permanent AIDs (Norm §6.6.2.6). One per key.
	public int Aid(string key)
	{
		lock (_lock)
		{
			// Ids count up from NextAid and are never reused. Aid does not save, so a new entry
			// reaches the file on the next Save.
			if (Aids.TryGetValue(key, out int aid)) return aid;
			aid = NextAid++;
			Aids[key] = aid;
			return aid;
		}
	}
}
