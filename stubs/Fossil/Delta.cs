// Stand-in for the Fossil.Delta package, which the NuGet registry here does not serve: only Delta.Apply,
// decoding the Fossil delta format (header, copy "N@M," and insert "N:" segments, checksum "C;").
using System;
using System.IO;

namespace Fossil;

public static class Delta
{
    public static byte[] Apply(byte[] origin, byte[] delta)
    {
        var pos = 0;
        var length = ReadInt(delta, ref pos);
        if (Next(delta, ref pos) != '\n')
            throw new InvalidDataException("Delta header has no newline.");
        var output = new MemoryStream();
        while (pos < delta.Length)
        {
            var count = ReadInt(delta, ref pos);
            switch (Next(delta, ref pos))
            {
                case '@':
                    var offset = ReadInt(delta, ref pos);
                    if (Next(delta, ref pos) != ',' || (long)offset + count > origin.Length)
                        throw new InvalidDataException("Delta copies outside the origin.");
                    output.Write(origin, (int)offset, (int)count);
                    break;
                case ':':
                    if ((long)pos + count > delta.Length)
                        throw new InvalidDataException("Delta inserts past its end.");
                    output.Write(delta, pos, (int)count);
                    pos += (int)count;
                    break;
                case ';':
                    var target = output.ToArray();
                    if (target.Length != length)
                        throw new InvalidDataException("Delta gives the wrong length.");
                    if (Checksum(target) != count)
                        throw new InvalidDataException("Delta checksum does not match.");
                    return target;
                default:
                    throw new InvalidDataException("Malformed delta.");
            }
        }
        throw new InvalidDataException("Delta has no checksum.");
    }

    private static char Next(byte[] data, ref int pos) =>
        pos < data.Length ? (char)data[pos++] : throw new InvalidDataException("Delta ends early.");

    private static uint ReadInt(byte[] data, ref int pos)
    {
        uint value = 0;
        var start = pos;
        for (; pos < data.Length; pos++)
        {
            int c = data[pos];
            int digit = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'A' and <= 'Z' => c - 'A' + 10,
                '_' => 36,
                >= 'a' and <= 'z' => c - 'a' + 37,
                '~' => 63,
                _ => -1
            };
            if (digit < 0)
                break;
            value = (value << 6) + (uint)digit;
        }
        return pos > start ? value : throw new InvalidDataException("Delta has no number where one is due.");
    }

    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (var i = 0; i < data.Length; i++)
            sum += (uint)data[i] << (24 - 8 * (i % 4));
        return sum;
    }
}
