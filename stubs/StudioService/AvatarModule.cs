// The avatar module zip that the studio stand-in serves at /api/avatar/releases/download: the
// files in avatar/ plus placeholder models (a glTF binary header and padding, enough for
// ZalteTra's checks, not a model) and preview pictures, every entry under Avatar-0.65.0/. The zip
// is built the same way every time, so its SHA-256 is stable.
using System.IO.Compression;
using System.Text.Json.Nodes;
using CalnoTo.Bridge.Stubs;

static class AvatarModule
{
    public const string Version = "0.65.0";

    public static byte[] Build(string folder, bool entryOutside)
    {
        var stamp = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = stamp;
                using var stream = entry.Open();
                stream.Write(data);
            }
            string root = "Avatar-" + Version + "/";
            foreach (string file in new[] { "catalog.json", "index.html", "renderer.js" })
                Add(root + file, File.ReadAllBytes(Path.Combine(folder, file)));
            var models = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalog.json")))["models"].AsArray();
            byte hue = 0;
            foreach (var model in models)
            {
                Add(root + "models/" + (string)model["file"], Model());
                Add(root + "previews/" + (string)model["id"] + "-waist.png", Png.TestPicture(170, 128, hue += 40));
            }
            if (entryOutside) Add("readme.txt", "outside the module folder"u8.ToArray());
        }
        return output.ToArray();
    }

    private static byte[] Model()
    {
        var data = new byte[2048];
        "glTF"u8.CopyTo(data);
        BitConverter.GetBytes(2).CopyTo(data, 4);
        BitConverter.GetBytes(data.Length).CopyTo(data, 8);
        return data;
    }
}
