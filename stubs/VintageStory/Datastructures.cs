// Stand-in for Vintage Story's API (Vintagestory.API.Datastructures): tree attributes and blocktype json, written from how the stove calls them.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        object this[string key] { get; set; }
        bool HasAttribute(string key);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetItemstack(string key, ItemStack itemstack);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute Clone();
    }

    public class TreeAttribute : ITreeAttribute
    {
        /// <summary>
        /// Values are kept as plain objects, unlike the game's TreeAttribute, whose indexer holds
        /// IAttribute wrappers; here a stored ItemStack or float is the value itself.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        // Setting null removes the attribute
        public object this[string key]
        {
            get { return values.TryGetValue(key, out object value) ? value : null; }
            set { if (value == null) values.Remove(key); else values[key] = value; }
        }

        public bool HasAttribute(string key) => values.ContainsKey(key);
        public float GetFloat(string key, float defaultValue = 0) => this[key] is float value ? value : defaultValue;
        public void SetFloat(string key, float value) => this[key] = value;
        public int GetInt(string key, int defaultValue = 0) => this[key] is int value ? value : defaultValue;
        public void SetInt(string key, int value) => this[key] = value;
        public bool GetBool(string key, bool defaultValue = false) => this[key] is bool value ? value : defaultValue;
        public void SetBool(string key, bool value) => this[key] = value;
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => this[key] as ItemStack ?? defaultValue;
        public void SetItemstack(string key, ItemStack itemstack) => this[key] = itemstack;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute Clone()
        {
            var clone = new TreeAttribute();
            foreach (var pair in values)
            {
                clone[pair.Key] = pair.Value is ItemStack stack ? stack.Clone() : pair.Value is ITreeAttribute tree ? tree.Clone() : pair.Value;
            }
            return clone;
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", values.Select(pair => pair.Key + ": " + pair.Value)) + "}";
        }
    }

    // A value of a blocktype's json
    public class JsonObject
    {
        private readonly JsonNode token;

        public JsonObject(JsonNode token)
        {
            this.token = token;
        }

        public JsonObject this[string key] => new JsonObject((token as System.Text.Json.Nodes.JsonObject)?[key]);

        public int AsInt(int defaultValue = 0)
        {
            return token is JsonValue value && value.TryGetValue(out int number) ? number : defaultValue;
        }
    }
}
