/*
 * Defines the base shape for JSON values, which is text output plus a type tag, and an array value
 * that holds other values. JsonArray builds its text by calling String on each member in order.
 */
using System;
using System.Collections.Generic;

namespace SelnoRa.Framework.Json
{
    public abstract class JsonObject
    {
        public abstract String String();

        public abstract JsonType Jtype { get; }
    }

    public class JsonArray : JsonObject
    {
        public List<JsonObject> Members = new List<JsonObject>();

        public override String String()
        {
            // An empty Members list gives "[]". Members are separated by ", ".
            String str = "[";

            bool first = true;

            foreach (var jo in Members)
            {
                if (!first)
                    str += ", ";
                else
                    first = false;

                str += jo.String();
            }

            str += "]";

            return str;
        }

        public override JsonType Jtype { get { return JsonType.Array; } }

        public static JsonArray FromListString(IList<String> ls)
        {
            JsonArray ja = new JsonArray();

            // Each input string becomes one JsonString member, in list order.
            foreach (String str in ls)
                ja.Members.Add(new JsonString(str));

            return ja;
        }
    }
}
