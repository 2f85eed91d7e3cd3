/*
 * Plain data model for a HAP accessory tree: each accessory holds services, each service holds
 * characteristics, whose Get and Set delegates read live values and apply JSON writes.
 */
using System.Text.Json;

namespace MultiRoomPlayer.Server;

internal sealed class HapCharacteristic
{
    public int Iid;
    public string Type = "", Format = "bool";
    public string[] Perms = { "pr" };
    public string? Unit;
    public double? Min, Max, Step;
    public int Order = 1;
    public Func<object?>? Get;
    public Action<JsonElement>? Set;
}

internal sealed class HapService
{
    public int Iid;
    public string Type = "";
    public bool Primary;
    public List<HapCharacteristic> Characteristics = new();
}

internal sealed class HapAccessory
{
    public int Aid;
    public List<HapService> Services = new();
}
