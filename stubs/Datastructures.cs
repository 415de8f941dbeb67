// Stand-in of the game's Vintagestory.API.Datastructures: typed key/value trees (world config,
// entity attributes) and read-only JSON attributes of the block content.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
    }

    public class TreeAttribute : ITreeAttribute
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => values[key] = value;
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetString(string key, string value) => values[key] = value;
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetInt(string key, int value) => values[key] = value;
        public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public void SetFloat(string key, float value) => values[key] = value;
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => values[key] = value;

        public override string ToString()
            => string.Join(" ", values.OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + System.Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
    }

    /// <summary>The attributes the server sends to clients; here client and server share the object.</summary>
    public class SyncedTreeAttribute : TreeAttribute { }

    /// <summary>Read-only view of a JSON token; a missing key reads as the default.</summary>
    public class JsonObject
    {
        private readonly JsonNode token;

        public JsonObject(JsonNode token) { this.token = token; }

        public JsonObject this[string key] => new JsonObject((token as System.Text.Json.Nodes.JsonObject)?[key]);

        public string AsString(string defaultValue = null) => token is JsonValue v && v.TryGetValue(out string s) ? s : defaultValue;
        public int AsInt(int defaultValue = 0) => token is JsonValue v && v.TryGetValue(out int i) ? i : defaultValue;
        public bool AsBool(bool defaultValue = false) => token is JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;
    }
}
