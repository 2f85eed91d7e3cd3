// Stand-in for a HomeKit controller (the phone's Home app). Usage:
//   HomeController <host> <port> [setup code] [aid.iid=value | aid.iid | watch]...
// The pairing (controller identity, the bridge's key) is kept in homecontroller.json in the
// current folder: the first run needs the setup code, later runs only verify.
using System.Text.Json;
using MultiRoomPlayer.Stubs;

if (args.Length < 2) { Console.Error.WriteLine("HomeController <host> <port> [setup code] [aid.iid=value | aid.iid | watch]..."); return 2; }
const string file = "homecontroller.json";
var saved = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : null;
using var hc = saved is null
    ? new HomeController(args[0], int.Parse(args[1]))
    : new HomeController(args[0], int.Parse(args[1]), saved["id"], Convert.FromBase64String(saved["secret"]),
        Convert.FromBase64String(saved["accessoryKey"]), saved["accessoryId"]);
var rest = args.Skip(2).ToList();
if (saved is null)
{
    if (rest.Count == 0 || !hc.PairSetup(rest[0])) { Console.Error.WriteLine($"pair-setup refused (error {hc.LastError})"); return 1; }
    rest.RemoveAt(0);
    File.WriteAllText(file, JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = hc.Id,
        ["secret"] = Convert.ToBase64String(hc.SecretKey), ["accessoryKey"] = Convert.ToBase64String(hc.AccessoryKey!), ["accessoryId"] = hc.AccessoryId! }));
    Console.WriteLine($"paired with {hc.AccessoryId}");
}
if (!hc.PairVerify()) { Console.Error.WriteLine($"pair-verify refused (error {hc.LastError})"); return 1; }
if (rest.Count == 0) Console.WriteLine(hc.Accessories());
foreach (var cmd in rest)
{
    if (cmd == "watch")
    {
        // Subscribes to every evented characteristic and prints the events until the bridge hangs up.
        foreach (var a in hc.Accessories().GetProperty("accessories").EnumerateArray())
            foreach (var ch in a.GetProperty("services").EnumerateArray().SelectMany(s => s.GetProperty("characteristics").EnumerateArray()))
                if (ch.GetProperty("perms").EnumerateArray().Any(p => p.GetString() == "ev"))
                    hc.Write(a.GetProperty("aid").GetInt32(), ch.GetProperty("iid").GetInt32(), events: true);
        while (hc.Connected) if (hc.NextEvent(TimeSpan.FromSeconds(1)) is { } ev) Console.WriteLine(ev);
        continue;
    }
    var parts = cmd.Split('=', 2);
    var id = parts[0].Split('.').Select(int.Parse).ToArray();
    if (parts.Length == 2) Console.WriteLine($"{parts[0]} <- {parts[1]}: {hc.Write(id[0], id[1], JsonSerializer.Deserialize<JsonElement>(parts[1]))}");
    else Console.WriteLine(hc.Read(parts[0]));
}
return 0;
