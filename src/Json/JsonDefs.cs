/*
 * Builds JSON text from a small tree: each JsonObject subclass reports its kind through Jtype and
 * renders itself with String(), and a map renders each member by calling its value's String(), so
 * nesting recurses to any depth.
 */
using System;
using System.Collections.Generic;


namespace SelnoRa.Framework.Json {

    public class JsonMap : JsonObject
    {
        public Dictionary<string, JsonObject> Members = new Dictionary<string, JsonObject>();
        public override string String()
        {
            // Members come out in dictionary enumeration order with ", " between them; an empty
            // map gives "{}".
            string ret = "{";
            bool first = true;
            foreach (KeyValuePair<string, JsonObject> kvp in Members)
            {
                if (first)
                    first = false;
                else
                    ret += ", ";
                ret += string.Format("\"{0}\":{1}", kvp.Key, kvp.Value.String());
            }
            ret += "}";
            return ret;
        }
        public override JsonType Jtype {get {return JsonType.Map;}}
    }

    public class JsonString : JsonObject
    {
        public readonly string Value;
        public JsonString(string v) {Value = v;}
        public override string String()
        {
            // A null value is written as an empty quoted string, never as JSON null; quotes,
            // backslashes and control characters are escaped.
            string encoded = Value == null ? "" : System.Web.HttpUtility.JavaScriptStringEncode(Value);
            return string.Format("\"{0}\"", encoded);
        }
        public override JsonType Jtype { get { return JsonType.String; } }
    }
    public class JsonInt : JsonObject
    {
        public readonly int Value;
        public JsonInt(int v) { Value = v; }
        public override string String() { return string.Format("\"{0}\"", Value); }
        public override JsonType Jtype { get { return JsonType.Int; } }
    }
}
