// Stand-in for the game's network packet (Assembly-CSharp): a byte buffer with little-endian numbers and int length-prefixed strings.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class Packet : IDisposable
{
    private List<byte> buffer;
    private byte[] readableBuffer;
    private int readPos;
    private bool disposed;

    public Packet()
    {
        buffer = new List<byte>();
        readPos = 0;
    }

    /// <summary>A packet to send: its id is the first int.</summary>
    public Packet(int id)
    {
        buffer = new List<byte>();
        readPos = 0;
        Write(id);
    }

    /// <summary>A received packet, read from the start.</summary>
    public Packet(byte[] data)
    {
        buffer = new List<byte>();
        readPos = 0;
        SetBytes(data);
    }

    public void SetBytes(byte[] data)
    {
        Write(data);
        readableBuffer = buffer.ToArray();
    }

    public byte[] ToArray()
    {
        readableBuffer = buffer.ToArray();
        return readableBuffer;
    }

    /// <summary>A copy of every byte written, independent of this packet.</summary>
    public byte[] CloneBytes()
    {
        return buffer.ToArray();
    }

    public int Length()
    {
        return buffer.Count;
    }

    public int UnreadLength()
    {
        return Length() - readPos;
    }

    /// <summary>Clears the packet, or with false steps back over the int read last.</summary>
    public void Reset(bool shouldReset = true)
    {
        if (shouldReset)
        {
            buffer.Clear();
            readableBuffer = null;
            readPos = 0;
        }
        else
        {
            readPos -= 4;
        }
    }

    // ---- writing ----

    public void Write(byte value)
    {
        buffer.Add(value);
    }

    public void Write(byte[] value)
    {
        buffer.AddRange(value);
    }

    public void Write(short value)
    {
        buffer.AddRange(Little(BitConverter.GetBytes(value)));
    }

    public void Write(int value)
    {
        buffer.AddRange(Little(BitConverter.GetBytes(value)));
    }

    public void Write(long value)
    {
        buffer.AddRange(Little(BitConverter.GetBytes(value)));
    }

    public void Write(ulong value)
    {
        buffer.AddRange(Little(BitConverter.GetBytes(value)));
    }

    public void Write(float value)
    {
        buffer.AddRange(Little(BitConverter.GetBytes(value)));
    }

    public void Write(bool value)
    {
        buffer.Add(value ? (byte)1 : (byte)0);
    }

    public void Write(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        Write(bytes.Length);
        buffer.AddRange(bytes);
    }

    public void Write(Vector3 value)
    {
        Write(value.x);
        Write(value.y);
        Write(value.z);
    }

    public void Write(Quaternion value)
    {
        Write(value.x);
        Write(value.y);
        Write(value.z);
        Write(value.w);
    }

    // ---- reading ----

    private byte[] Readable()
    {
        if (readableBuffer == null || readableBuffer.Length != buffer.Count)
        {
            readableBuffer = buffer.ToArray();
        }
        return readableBuffer;
    }

    private byte[] Take(int count, bool moveReadPos, string what)
    {
        byte[] data = Readable();
        if (count < 0 || readPos + count > data.Length)
        {
            throw new Exception("Could not read value of type '" + what + "'!");
        }
        byte[] part = new byte[count];
        Array.Copy(data, readPos, part, 0, count);
        if (moveReadPos)
        {
            readPos += count;
        }
        return part;
    }

    public byte[] ReadBytes(int length, bool moveReadPos = true)
    {
        return Take(length, moveReadPos, "byte[]");
    }

    public int ReadInt(bool moveReadPos = true)
    {
        return BitConverter.ToInt32(Little(Take(4, moveReadPos, "int")), 0);
    }

    public ulong ReadULong(bool moveReadPos = true)
    {
        return BitConverter.ToUInt64(Little(Take(8, moveReadPos, "ulong")), 0);
    }

    public float ReadFloat(bool moveReadPos = true)
    {
        return BitConverter.ToSingle(Little(Take(4, moveReadPos, "float")), 0);
    }

    public bool ReadBool(bool moveReadPos = true)
    {
        return Take(1, moveReadPos, "bool")[0] != 0;
    }

    public string ReadString(bool moveReadPos = true)
    {
        int start = readPos;
        int length = ReadInt();
        byte[] bytes = Take(length, true, "string");
        if (!moveReadPos)
        {
            readPos = start;
        }
        return Encoding.UTF8.GetString(bytes);
    }

    public Vector3 ReadVector3(bool moveReadPos = true)
    {
        int start = readPos;
        Vector3 value = new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        if (!moveReadPos)
        {
            readPos = start;
        }
        return value;
    }

    // Numbers travel little-endian whatever the machine.
    private static byte[] Little(byte[] bytes)
    {
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }
        return bytes;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                buffer = null;
                readableBuffer = null;
                readPos = 0;
            }
            disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
