// A small PNG encoder for the stand-ins' test pictures (OBS screenshots, avatar previews).
namespace CalnoTo.Bridge.Stubs;

public static class Png
{
    public static byte[] TestPicture(int width, int height, byte hue = 0)
    {
        var raw = new byte[(width * 3 + 1) * height];
        double radius = Math.Min(width, height) * 0.3;
        for (int y = 0; y < height; y++)
        {
            int row = y * (width * 3 + 1);
            for (int x = 0; x < width; x++)
            {
                double dx = x - width / 2.0, dy = y - height / 2.0;
                bool disc = dx * dx + dy * dy < radius * radius;
                bool grid = x % 64 < 2 || y % 64 < 2;
                raw[row + 1 + x * 3] = (byte)(disc ? 240 : grid ? 90 : (40 + 160 * x / width + hue) % 256);
                raw[row + 2 + x * 3] = (byte)(disc ? 200 : grid ? 90 : 60);
                raw[row + 3 + x * 3] = (byte)(disc ? 170 : grid ? 90 : 40 + 160 * y / height);
            }
        }
        using var output = new MemoryStream();
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        Chunk(output, "IHDR", header);
        using (var packed = new MemoryStream())
        {
            using (var zlib = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true)) zlib.Write(raw);
            Chunk(output, "IDAT", packed.ToArray());
        }
        Chunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        output.Write(body);
        var crc = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(body));
        output.Write(crc);
    }

    private static uint Crc(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc ^ 0xFFFFFFFF;
    }
}
