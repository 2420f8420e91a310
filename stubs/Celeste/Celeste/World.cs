// Stand-in for the game's map data: EntityData and its readers, EntityID, LevelData, MapData, read
// from the JSON map format that the README describes, and the Session that plays through a map.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class EntityData
    {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Vector2[] Nodes = Array.Empty<Vector2>();
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public Vector2? FirstNodeNullable(Vector2? offset = null) => Nodes.Length == 0 ? null : Nodes[0] + (offset ?? Vector2.Zero);

        public bool Has(string key) => Values.ContainsKey(key);

        private bool TryGet(string key, out string text)
        {
            text = Values.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            return text != null;
        }

        public string Attr(string key, string defaultValue = "") => TryGet(key, out string text) ? text : defaultValue;
        public bool Bool(string key, bool defaultValue = false) => TryGet(key, out string text) && bool.TryParse(text, out bool b) ? b : defaultValue;
        public float Float(string key, float defaultValue = 0f) => TryGet(key, out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public int Int(string key, int defaultValue = 0) => TryGet(key, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public char Char(string key, char defaultValue = '0') => TryGet(key, out string text) && text.Length > 0 ? text[0] : defaultValue;
        public Color HexColor(string key, Color defaultValue = default) => TryGet(key, out string text) && text.TrimStart('#').Length >= 6 ? Calc.HexToColor(text) : defaultValue;
        public T Enum<T>(string key, T defaultValue = default) where T : struct => TryGet(key, out string text) && System.Enum.TryParse(text, true, out T e) ? e : defaultValue;
    }

    public struct EntityID : IEquatable<EntityID>
    {
        public string Level;
        public int ID;

        public EntityID(string level, int entityID)
        {
            Level = level;
            ID = entityID;
        }

        public string Key => Level + ":" + ID;
        public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;
        public override bool Equals(object obj) => obj is EntityID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Level, ID);
        public override string ToString() => Key;
    }

    public class LevelData
    {
        public string Name;
        public Rectangle Bounds;
        public List<EntityData> Entities = new List<EntityData>();
        public List<Vector2> Spawns = new List<Vector2>();
        /// <summary>
        /// Solids are rectangles in this stub; the game keeps a room's foreground tiles as a string
        /// of tile characters instead.
        /// </summary>
        public List<Rectangle> Solids = new List<Rectangle>();

        public Vector2 Position => new Vector2(Bounds.X, Bounds.Y);
    }

    /// <summary>
    /// An empty class here, so keys compare by reference; the game's AreaKey is a struct holding an
    /// area ID and a side mode.
    /// </summary>
    public class AreaKey
    {
    }

    public class MapData
    {
        public AreaKey Area = new AreaKey();
        public List<LevelData> Levels = new List<LevelData>();

        public LevelData Get(string levelName) => Levels.FirstOrDefault(l => l.Name == levelName);

        /// <summary>
        /// Reads a map: rooms with name, x, y, width, height, spawns [[x,y]], solids [[x,y,w,h]] and
        /// entities (name, id, x, y, width, height, nodes, attributes), all inside a room relative to it.
        /// </summary>
        public static MapData Load(string path) => Parse(File.ReadAllText(path));

        public static MapData Parse(string json)
        {
            MapData map = new MapData();
            using JsonDocument doc = JsonDocument.Parse(json);
            int nextId = 1;
            foreach (JsonElement room in doc.RootElement.GetProperty("rooms").EnumerateArray())
            {
                LevelData level = new LevelData
                {
                    Name = room.GetProperty("name").GetString(),
                    Bounds = new Rectangle(Get(room, "x", 0), Get(room, "y", 0), Get(room, "width", 320), Get(room, "height", 184)),
                };
                if (room.TryGetProperty("spawns", out JsonElement spawns))
                    foreach (JsonElement s in spawns.EnumerateArray()) level.Spawns.Add(level.Position + Point(s));
                if (room.TryGetProperty("solids", out JsonElement solids))
                    foreach (JsonElement s in solids.EnumerateArray())
                        level.Solids.Add(new Rectangle(s[0].GetInt32(), s[1].GetInt32(), s[2].GetInt32(), s[3].GetInt32()));
                if (room.TryGetProperty("entities", out JsonElement entities))
                    foreach (JsonElement e in entities.EnumerateArray())
                    {
                        EntityData data = new EntityData
                        {
                            Name = e.GetProperty("name").GetString(),
                            ID = e.TryGetProperty("id", out JsonElement id) ? id.GetInt32() : nextId,
                            Level = level,
                            Position = new Vector2(Get(e, "x", 0), Get(e, "y", 0)),
                            Width = Get(e, "width", 0),
                            Height = Get(e, "height", 0),
                        };
                        nextId = Math.Max(nextId, data.ID) + 1;
                        if (e.TryGetProperty("nodes", out JsonElement nodes)) data.Nodes = nodes.EnumerateArray().Select(Point).ToArray();
                        if (e.TryGetProperty("attributes", out JsonElement attrs))
                            foreach (JsonProperty a in attrs.EnumerateObject())
                                data.Values[a.Name] = a.Value.ValueKind switch
                                {
                                    JsonValueKind.String => a.Value.GetString(),
                                    JsonValueKind.True => true,
                                    JsonValueKind.False => false,
                                    JsonValueKind.Number => a.Value.GetDouble(),
                                    _ => a.Value.ToString(),
                                };
                        data.Values["width"] = data.Width;
                        data.Values["height"] = data.Height;
                        level.Entities.Add(data);
                    }
                map.Levels.Add(level);
            }
            return map;
        }

        private static int Get(JsonElement e, string name, int defaultValue) =>
            e.TryGetProperty(name, out JsonElement v) ? (int)v.GetDouble() : defaultValue;

        private static Vector2 Point(JsonElement e) => new Vector2((float)e[0].GetDouble(), (float)e[1].GetDouble());
    }

    public class PlayerInventory
    {
        public int Dashes = 1;
        public bool NoRefills;
    }

    public class Session
    {
        public AreaKey Area;
        public MapData MapData;
        public string Level;
        public Vector2? RespawnPoint;
        public PlayerInventory Inventory = new PlayerInventory();
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();

        /// <summary>
        /// The game builds a Session from an AreaKey and finds the map through it. This stub takes
        /// the MapData directly and starts in its first room, or with a null level name when the
        /// map has no rooms.
        /// </summary>
        public Session(MapData mapData)
        {
            MapData = mapData;
            Area = mapData.Area;
            Level = mapData.Levels.FirstOrDefault()?.Name;
        }

        public LevelData LevelData => MapData.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true)
        {
            if (setTo) Flags.Add(flag);
            else Flags.Remove(flag);
        }

        public Vector2 GetSpawnPoint(Vector2 from) => LevelData.Spawns.Count == 0 ? LevelData.Position : LevelData.Spawns.ClosestTo(from);
    }
}
