namespace SelnoRa.Framework.Json
{
    /// <summary>
    /// The kind of value a JsonObject writes.
    /// </summary>
    public enum JsonType
    {
        Map,
        Array,
        String,
        Int
    }
}
