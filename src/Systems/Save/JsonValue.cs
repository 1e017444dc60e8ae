/*
 * An in-memory tree for save data. JsonNode is the base of three node kinds: JsonValue for
 * scalars, and the JsonArray and JsonObject containers. Containers store the shared JsonValue.Null
 * in place of a null child. JsonObject's typed getters (Num, Float, Int, Bool, Str, Obj, Arr) give
 * the caller's fallback or null when a key is missing or holds the wrong kind of node.
 * JsonException carries a message for a malformed file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// A save file's grammar. One node, and three arms: an object, an array and a scalar.
    /// </summary>
    public abstract class JsonNode
    {
        /// <summary>
        /// The base returns null, so a caller can test a node's shape without casting; JsonObject
        /// and JsonArray override these to return themselves.
        /// </summary>
        public virtual JsonObject AsObject => null;
        public virtual JsonArray AsArray => null;
    }

    /// <summary>
    /// A scalar: a number carried as a double, a string, a flag, or null. Numbers are read and written
    /// with the invariant culture.
    /// </summary>
    public sealed class JsonValue : JsonNode
    {
        public readonly object Value;

        public JsonValue(object value)
        {
            Value = value;
        }

        /// <summary>
        /// A double is returned as-is, a bool maps to 1 or 0, and a string is parsed with the
        /// invariant culture ("2.5" gives 2.5). An unparseable string, a null or any other value
        /// yields the fallback.
        /// </summary>
        public double Number(double fallback)
        {
            if (Value is double number)
            {
                return number;
            }
            if (Value is bool flag)
            {
                return flag ? 1 : 0;
            }
            return Value is string text &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed : fallback;
        }

        public string Text(string fallback)
        {
            if (Value is string text)
            {
                return text;
            }
            if (Value is double number)
            {
                // The "R" round-trip format means parsing this text back gives the same double.
                return number.ToString("R", CultureInfo.InvariantCulture);
            }
            return Value is bool flag ? (flag ? "true" : "false") : fallback;
        }

        /// <summary>
        /// Shared by every container that is handed a null node, so a stored child is never a null
        /// reference.
        /// </summary>
        public static readonly JsonValue Null = new JsonValue(null);
    }

    public sealed class JsonArray : JsonNode
    {
        public readonly List<JsonNode> Items = new List<JsonNode>();

        public override JsonArray AsArray => this;

        public int Count => Items.Count;

        /// <summary>
        /// An out-of-range index returns null rather than throwing.
        /// </summary>
        public JsonNode this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

        public JsonArray Add(JsonNode node)
        {
            Items.Add(node ?? JsonValue.Null);
            return this;
        }

        public JsonArray Add(double value) => Add(new JsonValue(value));
        public JsonArray Add(string value) => Add(new JsonValue(value));

        /// <summary>
        /// A missing item or a non-scalar item yields the fallback.
        /// </summary>
        public double Number(int index, double fallback) => this[index] is JsonValue v ? v.Number(fallback) : fallback;
    }

    public sealed class JsonObject : JsonNode
    {
        /// <summary>
        /// A list of pairs rather than a dictionary keeps insertion order; lookups scan linearly,
        /// and Set keeps each key unique.
        /// </summary>
        private readonly List<KeyValuePair<string, JsonNode>> entries = new List<KeyValuePair<string, JsonNode>>();

        public override JsonObject AsObject => this;

        public IEnumerable<KeyValuePair<string, JsonNode>> Entries => entries;
        public int Count => entries.Count;

        /// <summary>
        /// String == is an ordinal, case-sensitive match. The result is -1 when the key is absent.
        /// </summary>
        private int IndexOf(string key)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Key == key)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The named child, or <c>null</c> when absent.</summary>
        public JsonNode Get(string key)
        {
            int i = IndexOf(key);
            return i < 0 ? null : entries[i].Value;
        }

        public bool Has(string key) => IndexOf(key) >= 0;

        public JsonObject Set(string key, JsonNode node)
        {
            node = node ?? JsonValue.Null;
            int i = IndexOf(key);
            if (i >= 0)
            {
                // Replacing in place keeps the key at its original position in the order.
                entries[i] = new KeyValuePair<string, JsonNode>(key, node);
            }
            else
            {
                entries.Add(new KeyValuePair<string, JsonNode>(key, node));
            }
            return this;
        }

        public JsonObject Set(string key, double value) => Set(key, new JsonValue(value));
        /// <summary>
        /// A null string is stored as the shared Null.
        /// </summary>
        public JsonObject Set(string key, string value) => Set(key, value != null ? new JsonValue(value) : JsonValue.Null);
        public JsonObject Set(string key, bool value) => Set(key, new JsonValue(value));

        public void Remove(string key)
        {
            int i = IndexOf(key);
            if (i >= 0)
            {
                entries.RemoveAt(i);
            }
        }

        public JsonObject Obj(string key) => Get(key) is JsonObject node ? node : null;
        public JsonArray Arr(string key) => Get(key) is JsonArray node ? node : null;

        public double Num(string key, double fallback)
        {
            return Get(key) is JsonValue node ? node.Number(fallback) : fallback;
        }

        public float Float(string key, float fallback)
        {
            double v = Num(key, fallback);
            // NaN or infinity, whether parsed from text or stored, falls back instead of reaching
            // the caller.
            return double.IsNaN(v) || double.IsInfinity(v) ? fallback : (float)v;
        }

        public int Int(string key, int fallback)
        {
            double v = Num(key, fallback);
            // Math.Round uses banker's rounding here: 2.5 gives 2 and 3.5 gives 4. NaN and values
            // outside the int range, infinities included, yield the fallback.
            return double.IsNaN(v) || v < int.MinValue || v > int.MaxValue ? fallback : (int)Math.Round(v);
        }

        public bool Bool(string key, bool fallback)
        {
            // Only a stored bool counts; a number 1 or the string "true" yields the fallback.
            return Get(key) is JsonValue node && node.Value is bool flag ? flag : fallback;
        }

        public string Str(string key, string fallback)
        {
            // Numbers and bools are returned as text through Text rather than rejected.
            return Get(key) is JsonValue node ? node.Text(fallback) : fallback;
        }

        /// <summary>The child object under <paramref name="key"/>, creating it when absent — so a caller
        /// can add to an existing collection rather than replace it wholesale.</summary>
        public JsonObject Child(string key)
        {
            JsonObject existing = Obj(key);
            if (existing != null)
            {
                return existing;
            }
            existing = new JsonObject();
            // Storing the new object before returning it means the caller's later additions land
            // inside this object.
            Set(key, existing);
            return existing;
        }
    }

    /// <summary>A malformed file.</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message) { }
    }
}
