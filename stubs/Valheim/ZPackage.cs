// Plain stand-in of Valheim's own classes (ZPackage: a byte buffer that really serialises), written from the mod's callers.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A growable byte buffer with typed writes and reads (little-endian, strings as
/// length-prefixed UTF-8).</summary>
public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        Open();
    }

    public ZPackage(byte[] data)
    {
        Open();
        Load(data);
    }

    public ZPackage(string base64String)
    {
        Open();
        if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String));
    }

    private void Open()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    /// <summary>Replaces the content with the bytes and rewinds.</summary>
    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public ZPackage Clone() => new ZPackage(GetArray());

    // ---- writes -----------------------------------------------------------------------------

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        array = array ?? Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array, int offset, int length)
    {
        m_writer.Write(length);
        m_writer.Write(array, offset, length);
    }

    public void Write(ZPackage pkg) => Write(pkg != null ? pkg.GetArray() : Array.Empty<byte>());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Vector2 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Splatform.PlatformUserID id) => Write(id.ToString());

    // ---- reads ------------------------------------------------------------------------------

    private BinaryReader R
    {
        get
        {
            m_writer.Flush();
            return m_reader;
        }
    }

    public int ReadInt() => R.ReadInt32();
    public long ReadLong() => R.ReadInt64();
    public float ReadSingle() => R.ReadSingle();
    public bool ReadBool() => R.ReadBoolean();
    public string ReadString() => R.ReadString();

    public Vector3 ReadVector3()
    {
        float x = R.ReadSingle(), y = R.ReadSingle(), z = R.ReadSingle();
        return new Vector3(x, y, z);
    }
}
