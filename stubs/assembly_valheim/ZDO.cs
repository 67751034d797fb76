// Stand-in for the game's ZDO, ZDOVars, ZPackage and string hashing (not the real game): typed values by key and a byte package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZDO
{
    /// <summary>
    /// All types share this one dictionary in the stub, so setting a long under a name replaces an
    /// int set under it. The game's ZDO keeps each value type in its own store.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public uint DataRevision { get; set; }

    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data ?? Array.Empty<byte>());
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector2i data) { m_writer.Write(data.x); m_writer.Write(data.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}
