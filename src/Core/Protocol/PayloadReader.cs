/*
 * Encodes and decodes the flat payloads carried by protocol frames. Fields carry no tags, so the
 * reader and writer must call the same typed methods in the same order. Integers are little-endian
 * through BinaryReader and BinaryWriter, booleans take one byte, and byte arrays and strings carry
 * an Int length prefix.
 */
using System.IO;
using System.Text;

namespace RemoteDesktop.Core.Protocol;

/// <summary>Reads a payload written by <see cref="PayloadWriter"/>; throws on truncated input.</summary>
public sealed class PayloadReader : IDisposable
{
    private readonly BinaryReader _reader;

    public PayloadReader(byte[] payload) => _reader = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8);

    public bool AtEnd => _reader.BaseStream.Position >= _reader.BaseStream.Length;

    public int Int() => _reader.ReadInt32();

    public long Long() => _reader.ReadInt64();

    public byte Byte() => _reader.ReadByte();

    public bool Bool() => _reader.ReadBoolean();

    public byte[] Bytes()
    {
        var length = Int();
        // Rejects a negative length or one longer than what remains before reading. For example, a
        // length of 1000 with 10 bytes left throws instead of returning a short array.
        if (length < 0 || length > _reader.BaseStream.Length - _reader.BaseStream.Position)
            throw new InvalidDataException("length " + length);
        return _reader.ReadBytes(length);
    }

    public string Text() => Encoding.UTF8.GetString(Bytes());

    public void Dispose() => _reader.Dispose();
}

/// <summary>The writer twin of <see cref="PayloadReader"/>: little-endian ints, length-prefixed bytes.</summary>
public sealed class PayloadWriter
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public PayloadWriter() => _writer = new BinaryWriter(_stream, Encoding.UTF8);

    public PayloadWriter Int(int value) { _writer.Write(value); return this; }

    public PayloadWriter Long(long value) { _writer.Write(value); return this; }

    public PayloadWriter Byte(byte value) { _writer.Write(value); return this; }

    public PayloadWriter Bool(bool value) { _writer.Write(value); return this; }

    public PayloadWriter Bytes(byte[] value) { _writer.Write(value.Length); _writer.Write(value); return this; }

    /// <summary>
    /// Null is written as an empty string, so it reads back as "".
    /// </summary>
    public PayloadWriter Text(string? value) => Bytes(Encoding.UTF8.GetBytes(value ?? ""));

    /// <summary>
    /// Flushes so every buffered write is included in the copied array.
    /// </summary>
    public byte[] ToArray() { _writer.Flush(); return _stream.ToArray(); }
}
