/*
 * Builds, under a random temp directory, a miniature game install and, beside it, an in-memory
 * package keyed by zip entry name. The install holds English localization, a language menu, core
 * resource files, a font and a Russian hero-name archive. The package holds translated text, a
 * font delta and hero-name sources. The constructor fills both at once. At and Files let tests
 * read back what an install changed, Zip turns the package into an archive stream, and Dispose
 * deletes the whole tree. The static helpers rebuild the exact text and binary layouts, so
 * assertions can compare against them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// A small Deadlock folder in a fresh temp directory, and the package that translates it.
public class GameFolder : IDisposable
{
    // Localization groups and their key counts; together they pass Mod's 5000-key threshold.
    public static readonly Dictionary<string, int> Groups = new Dictionary<string, int> { { "citadel_gc", 3000 }, { "citadel_heroes", 2500 } };
    /// <summary>
    /// The menu lists three languages, and ModTests expects an install to add a line right after
    /// the ukrainian one.
    /// </summary>
    public const string Gameinfo = "\"GameInfo\"\n{\n\tgame\t\"citadel\"\n\tSupportedLanguages\n\t{\n\t\t\"english\"\t\"3\"\n\t\t\"ukrainian\"\t\"3\"\n\t\t\"spanish\"\t\"3\"\n\t}\n}\n";
    public const string Hero = "panorama/images/heroes/hero_names/{0}_localized.vsvg_c";
    /// <summary>
    /// A random name under the temp path, so separate fixtures never share a folder; nothing exists
    /// here until the constructor writes.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly Dictionary<string, byte[]> Package = new Dictionary<string, byte[]>();
    public readonly byte[] Svg = Encoding.ASCII.GetBytes("<svg>haze</svg>");

    public GameFolder()
    {
        foreach (var g in Groups)
        {
            // The game gets an English file per group inside the Lang wrapper, while the package
            // entry holds only bare token lines with the same keys, so every key matches.
            Write("citadel/resource/localization/" + g.Key + "/" + g.Key + "_english.txt", Lang("english", Tokens(g.Key, g.Value, "English")));
            Package["text/" + g.Key + ".txt"] = Encoding.UTF8.GetBytes(Tokens(g.Key, g.Value, "Монгол"));
        }
        Package["text/core_valve.txt"] = Encoding.UTF8.GetBytes("\"Valve_OK\"\t\"За\"\n");
        Write("citadel/gameinfo.gi", Gameinfo);
        Write("core/resource/valve_english.txt", Valve("english", "Bulgarian", "OK"));
        Write("core/resource/countries_english.txt", Lang("english", "\t\t\"Country_MN\"\t\"Mongolia\"\n"));

        // Each byte is i * 7 + 3 truncated to a byte, e.g. i = 40 gives 283, stored as 27; add
        // holds the five bytes the delta inserts.
        byte[] font = Enumerable.Range(0, 256).Select(i => (byte) (i * 7 + 3)).ToArray(), add = { 1, 2, 3, 4, 5 };
        // patched is the first 100 font bytes, then the five added bytes, then the remaining 156,
        // for 261 bytes in all.
        byte[] patched = font.Take(100).Concat(add).Concat(font.Skip(100)).ToArray();
        File.WriteAllBytes(Dir("citadel/panorama/fonts/reaver.ttf"), font);
        var delta = new MemoryStream();
        var d = new BinaryWriter(delta);
        // Header: a zero int, the 32-byte hashes of the source and target fonts, the target length
        // and a record count of 3; the target hash therefore sits at bytes 36 to 67, which
        // ModTests reads back.
        d.Write(0); d.Write(Sha(font)); d.Write(Sha(patched)); d.Write(patched.Length); d.Write(3);
        // The three records spell out patched: font bytes from 0 for 100, the five literal bytes,
        // then font bytes from 100 for 156.
        d.Write((byte) 0); d.Write(0); d.Write(100);
        d.Write((byte) 1); d.Write(add.Length); d.Write(add);
        d.Write((byte) 0); d.Write(100); d.Write(156);
        Package["fonts/reaver.ttf.delta"] = delta.ToArray();

        // The Russian archive supplies both hero images; the install copies abrams from here and
        // rebuilds haze from the package SVG.
        File.WriteAllBytes(Dir("citadel_russian/pak01_dir.vpk"), Vpk.Build(new Dictionary<string, byte[]>
        {
            { string.Format(Hero, "abrams"), Resource(Encoding.ASCII.GetBytes("abrams-ru")) },
            { string.Format(Hero, "haze"), Resource(Encoding.ASCII.GetBytes("haze-ru")) },
        }));
        Write("citadel_russian/gameinfo.gi", "\"GameInfo\"\n{\n\tgame\t\"citadel_russian\"\n}\n");
        Package["names/copy.txt"] = Encoding.ASCII.GetBytes("abrams russian\n");
        Package["names/haze.svg"] = Svg;
    }

    /// <summary>
    /// Joins Root, "game" and each slash-separated part, so tests write forward slashes on any OS;
    /// At("") names the game folder, which Files strips as a prefix.
    /// </summary>
    public string At(string rel) { return Path.Combine(new[] { Root, "game" }.Concat(rel.Split('/')).ToArray()); }
    public string Read(string rel) { return File.ReadAllText(At(rel)); }
    /// <summary>
    /// Creates the parent folders first, so Write and the font copy can target paths that do not
    /// exist yet.
    /// </summary>
    string Dir(string rel) { Directory.CreateDirectory(Path.GetDirectoryName(At(rel))); return At(rel); }
    void Write(string rel, string text) { File.WriteAllText(Dir(rel), text); }

    public MemoryStream Zip() { return new MemoryStream(Zip(Package)); }

    public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        var ms = new MemoryStream();
        // leaveOpen is true so ms outlives the archive; the archive finishes writing only when
        // this using block ends, which is why ToArray comes after it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (Stream s = zip.CreateEntry(e.Key).Open())
                    s.Write(e.Value, 0, e.Value.Length);
        return ms.ToArray();
    }

    // Every file under game, keyed by its path with forward slashes.
    public SortedDictionary<string, string> Files()
    {
        string game = At("");
        // Keys are paths relative to game with forward slashes, and values are base64 contents, so
        // two snapshots compare with plain equality and any changed byte shows as a changed
        // string.
        return new SortedDictionary<string, string>(Directory.GetFiles(game, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(game.Length).Replace('\\', '/').TrimStart('/'), f => Convert.ToBase64String(File.ReadAllBytes(f))));
    }

    /// <summary>
    /// For example, Tokens("citadel_gc", 2, "English") gives two lines, "citadel_gc_0" with
    /// "English 0" and "citadel_gc_1" with "English 1", each tab-indented to sit inside Lang's
    /// Tokens block.
    /// </summary>
    public static string Tokens(string group, int count, string word)
    {
        var s = new StringBuilder();
        for (int i = 0; i < count; i++)
            s.Append("\t\t\"" + group + "_" + i + "\"\t\t\"" + word + " " + i + "\"\n");
        return s.ToString();
    }

    public static string Lang(string language, string tokens)
    {
        return "\"lang\"\n{\n\t\"Language\"\t\t\"" + language + "\"\n\t\"Tokens\"\n\t{\n" + tokens + "\t}\n}\n";
    }

    /// <summary>
    /// Holds the two keys the install rewrites: the label of the Bulgarian language entry and the
    /// OK text.
    /// </summary>
    public static string Valve(string language, string label, string ok)
    {
        return Lang(language, "\t\t\"Valve_SelectLanguage_Bulgarian\"\t\"" + label + "\"\n\t\t\"Valve_OK\"\t\"" + ok + "\"\n");
    }

    // A compiled resource in the layout Mod.WithPicture reads: a RED2 block, then a DATA block that ends the file.
    public static byte[] Resource(byte[] data)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Header fields: the total length, then 12, 8 and 2. The 44 comes from 16 header bytes,
        // two 12-byte block entries and one 4-byte word.
        w.Write(44 + data.Length); w.Write(12); w.Write(8); w.Write(2);
        // Adding each block offset to the position of its own field gives these targets: RED2's
        // field at byte 20 plus 20 points at byte 40, the 4-byte word. DATA's field at byte 32
        // plus 12 points at byte 44, where the payload starts and runs to the end.
        w.Write(Encoding.ASCII.GetBytes("RED2")); w.Write(20); w.Write(4);
        w.Write(Encoding.ASCII.GetBytes("DATA")); w.Write(12); w.Write(data.Length);
        w.Write(0x0BADF00D);
        w.Write(data);
        return ms.ToArray();
    }

    public static byte[] Sha(byte[] b)
    {
        using (var s = SHA256.Create())
            return s.ComputeHash(b);
    }

    public void Dispose()
    {
        // Removes the whole temp tree, including anything an install created beside game.
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }
}
