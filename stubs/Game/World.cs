// Stand-in for the game's world and session classes (the game can't be had here): biomes, day/night, the terrain, the game object, the world's keys and rates, and the saved profile.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// A plain deterministic world: rings of biomes around the centre, the far ring split south/north.
public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored, so the biome depends on the distance from the
    /// centre alone. The game's generator instead returns Ocean wherever the terrain's base height
    /// lies under oceanLevel.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = new Vector2(wx, wy).magnitude;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Mountain;
        if (d < 5000f) return Heightmap.Biome.Plains;
        if (d < 6000f) return Heightmap.Biome.Mistlands;
        if (d < 10000f) return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        return Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// Only two flat levels exist, -10 in the ocean ring and 30 everywhere else, so the terrain
    /// slab that Ground builds from (0, 0) has its top at 30. The game's generator samples a
    /// varying height instead.
    /// </summary>
    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? -10f : 30f;
}

public static class EnvMan
{
    public static bool s_night;              // stand-in: set by a driver

    public static bool IsNight() => s_night;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_enemyDamageRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_enemySpeedSize = 1f;
    public static float m_enemyLevelUpRate = 1f;

    private PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    // Stand-in start: the session's singletons, the world from worlds/world.json beside the characters folder and the
    // profile from that file (a new one where there is none).
    public static Game Create(string profilePath)
    {
        var go = new GameObject("_GameMain");
        go.AddComponent<InventoryGui>();
        go.AddComponent<ZNet>();
        go.AddComponent<ZNetScene>();
        go.AddComponent<ObjectDB>();
        go.AddComponent<ZoneSystem>();
        go.AddComponent<MessageHud>();
        go.AddComponent<DamageText>();
        go.AddComponent<Minimap>();
        var game = go.AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(profilePath);
        game.m_playerProfile.Load();
        WorldGenerator.instance = new WorldGenerator();
        ZoneSystem.instance.Load(World.Load(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(profilePath)), "worlds", "world.json")));
        Ground(WorldGenerator.instance.GetHeight(0f, 0f));
        return game;
    }

    // The rates follow the world's own modifiers, kept as global keys such as "enemydamage 200" (percent).
    public static void UpdateWorldRates()
    {
        m_enemyDamageRate = WorldRate("enemydamage");
        m_playerDamageRate = WorldRate("playerdamage");
        m_enemySpeedSize = WorldRate("enemyspeedsize");
        m_enemyLevelUpRate = WorldRate("enemyleveluprate");
    }

    private static float WorldRate(string key)
    {
        foreach (var k in ZoneSystem.instance.GetGlobalKeys())
            if (k.StartsWith(key + " ") && float.TryParse(k.Substring(key.Length + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return v / 100f;
        return 1f;
    }

    // The terrain under the land, a slab whose top is the height the world reports there.
    private static void Ground(float height)
    {
        var terrain = new GameObject("Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.AddComponent<Heightmap>();
        var box = terrain.AddComponent<BoxCollider>();
        box.size = new Vector3(20000f, 2f, 20000f);
        box.center = new Vector3(0f, height - 1f, 0f);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer(Vector3 point)
    {
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        player.m_unarmedWeapon = ObjectDB.instance.GetItemPrefab("PlayerUnarmed").GetComponent<ItemDrop>();
        go.AddComponent<Skills>();
        var footStep = go.AddComponent<FootStep>();
        footStep.m_feet = new[] { Foot(go, "LeftFoot", -0.15f), Foot(go, "RightFoot", 0.15f) };
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        go.transform.position = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : point;
        return player;
    }

    private static Transform Foot(GameObject body, string name, float x)
    {
        var foot = new GameObject(name).transform;
        foot.SetParent(body.transform, false);
        foot.localPosition = new Vector3(x, 0f, 0f);
        return foot;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        // setLogoutPoint is ignored here. In the game, true makes the profile record the player's
        // position as the logout point.
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    public void OnPlayerDeath(Player player)
    {
        System.Console.WriteLine("[Game] " + player.GetPlayerName() + " died");
        if (player == Player.m_localPlayer) SavePlayerProfile(false);
    }
}

// The world's global keys: a boss's defeat sets "defeated_<boss>".
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly List<string> m_globalKeys = new List<string>();

    private void Awake() => instance = this;

    // A world load: its keys, and the rates they set.
    public void Load(World world)
    {
        m_globalKeys.Clear();
        m_globalKeys.AddRange(world.GlobalKeys);
        Game.UpdateWorldRates();
    }

    public void SetGlobalKey(string name) { if (!m_globalKeys.Contains(name)) m_globalKeys.Add(name); }
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}

// The character's save as a JSON file.
public class PlayerProfile
{
    public class SavedItem
    {
        public string Prefab { get; set; }
        public int Stack { get; set; }
        public int Quality { get; set; }
        public bool Equipped { get; set; }
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
    }

    public class Data
    {
        public string Name { get; set; } = "Stranger";
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
        public List<SavedItem> Inventory { get; set; } = new List<SavedItem>();
        public float[] CustomSpawnPoint { get; set; }   // x, y, z; null when unset
    }

    private readonly string m_filename;
    private Data m_data = new Data();
    private readonly List<SavedItem> m_unknown = new List<SavedItem>();   // items no prefab is known for: kept, not lost

    public PlayerProfile(string path) => m_filename = path;

    public string GetName() => m_data.Name;

    public bool Load()
    {
        if (!File.Exists(m_filename)) { m_data = new Data(); return false; }
        m_data = JsonSerializer.Deserialize<Data>(File.ReadAllText(m_filename)) ?? new Data();
        return true;
    }

    public void Save()
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(m_filename));
        Directory.CreateDirectory(dir);
        // The game keeps its character profiles in a binary format, so files written here and the
        // game's own files cannot be read by one another.
        File.WriteAllText(m_filename, JsonSerializer.Serialize(m_data, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void SavePlayerData(Player player)
    {
        m_data.Name = player.GetPlayerName();
        m_data.CustomData = new Dictionary<string, string>(player.m_customData);
        m_data.Inventory.Clear();
        foreach (var item in player.GetInventory().GetAllItems())
            m_data.Inventory.Add(new SavedItem
            {
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
                Stack = item.m_stack, Quality = item.m_quality, Equipped = item.m_equipped,
                CustomData = new Dictionary<string, string>(item.m_customData)
            });
        m_data.Inventory.AddRange(m_unknown);
    }

    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_data.Name;
        player.m_customData = new Dictionary<string, string>(m_data.CustomData);
        player.GetInventory().m_inventory.Clear();
        m_unknown.Clear();
        foreach (var saved in m_data.Inventory)
        {
            var item = player.GetInventory().AddItem(saved.Prefab, saved.Stack, saved.Quality, 0, player.GetPlayerID(), player.GetPlayerName());
            if (item == null) { System.Console.WriteLine("[Profile] unknown item " + saved.Prefab + " kept aside"); m_unknown.Add(saved); continue; }
            item.m_customData = new Dictionary<string, string>(saved.CustomData);
            if (saved.Equipped) player.EquipItem(item);
        }
    }

    public void SetCustomSpawnPoint(Vector3 point) => m_data.CustomSpawnPoint = new[] { point.x, point.y, point.z };
    public bool HaveCustomSpawnPoint() => m_data.CustomSpawnPoint != null && m_data.CustomSpawnPoint.Length == 3;
    public Vector3 GetCustomSpawnPoint() =>
        HaveCustomSpawnPoint() ? new Vector3(m_data.CustomSpawnPoint[0], m_data.CustomSpawnPoint[1], m_data.CustomSpawnPoint[2]) : Vector3.zero;
    public void ClearCustomSpawnPoint() => m_data.CustomSpawnPoint = null;
}
