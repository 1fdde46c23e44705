/*
 * Runs Mod against GameFolder fixtures. The cases are a full install with the exact files it
 * should write, an install refused for too few matching keys, removal that restores originals but
 * keeps later edits, package validation, and Vpk reading from a hand-built archive. Each test
 * builds its own temp folder, so no state carries between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ModTests
{
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

    [Fact]
    public void ApplyInstallsTextMenuFontAndHeroNames()
    {
        using (var g = new GameFolder())
        {
            var parts = new Mod(g.Root, g.Zip()).Apply();
            // Four parts come back, one per area the test name lists, and each must be Ok; a
            // failing part's Note becomes the assertion message.
            Assert.Equal(4, parts.Count);
            Assert.All(parts, p => Assert.True(p.Ok, p.Note));

            // The translation lands in the bulgarian slot: each group's file is the package's
            // token lines, wrapped by Lang with language "bulgarian".
            foreach (var grp in GameFolder.Groups)
                Assert.Equal(GameFolder.Lang("bulgarian", GameFolder.Tokens(grp.Key, grp.Value, "Монгол")),
                    g.Read("citadel/resource/localization/" + grp.Key + "/" + grp.Key + "_bulgarian.txt"));
            // The Bulgarian menu label becomes Mongolian in both valve files, while the OK text
            // from the package's core_valve entry reaches only the Bulgarian file.
            Assert.Equal(GameFolder.Valve("bulgarian", "Mongolian", "За"), g.Read("core/resource/valve_bulgarian.txt"));
            Assert.Equal(GameFolder.Valve("english", "Mongolian", "OK"), g.Read("core/resource/valve_english.txt"));
            // The countries file is copied with only its language name swapped.
            Assert.Equal(g.Read("core/resource/countries_english.txt").Replace("\"english\"", "\"bulgarian\""), g.Read("core/resource/countries_bulgarian.txt"));

            // The expected menu has exactly one bulgarian line, right after ukrainian.
            string menu = GameFolder.Gameinfo.Replace("\"ukrainian\"\t\"3\"\n", "\"ukrainian\"\t\"3\"\n\t\t\"bulgarian\"\t\"3\"\n");
            Assert.Equal(menu, g.Read("citadel/gameinfo.gi"));

            byte[] font = File.ReadAllBytes(g.At("citadel/panorama/fonts/reaver.ttf"));
            // Bytes 36 to 67 of the delta hold the target hash, so the installed font must equal
            // the patched font.
            Assert.Equal(g.Package["fonts/reaver.ttf.delta"].Skip(36).Take(32), GameFolder.Sha(font));

            var pak = new Vpk(g.At("citadel_bulgarian/pak01_dir.vpk"));
            var russian = new Vpk(g.At("citadel_russian/pak01_dir.vpk"));
            string abrams = string.Format(GameFolder.Hero, "abrams"), haze = string.Format(GameFolder.Hero, "haze");
            // abrams is copied byte for byte from the Russian archive.
            Assert.Equal(russian.Get(abrams), pak.Get(abrams));
            // haze is built from the package SVG: the four bytes BitConverter gives for its CRC,
            // two zero bytes, then the SVG, all wrapped in the Resource layout.
            byte[] svgData = BitConverter.GetBytes(Vpk.Crc(g.Svg, 0, g.Svg.Length)).Concat(new byte[2]).Concat(g.Svg).ToArray();
            Assert.Equal(GameFolder.Resource(svgData), pak.Get(haze));
            Assert.Contains("\"citadel_bulgarian\"", g.Read("citadel_bulgarian/gameinfo.gi"));

            // installed.txt holds "hash|path" for exactly the files Put wrote, hashed as they are now.
            var listed = File.ReadAllLines(Path.Combine(g.Root, "mongolian-mod-backup", "installed.txt"))
                .Select(l => l.Split('|')).ToDictionary(f => f[1].Replace('\\', '/'), f => f[0]);
            var written = GameFolder.Groups.Keys.Select(k => "citadel/resource/localization/" + k + "/" + k + "_bulgarian.txt").Concat(new[] {
                "core/resource/valve_bulgarian.txt", "core/resource/countries_bulgarian.txt", "core/resource/valve_english.txt",
                "citadel/panorama/fonts/reaver.ttf", "citadel_bulgarian/pak01_dir.vpk", "citadel_bulgarian/gameinfo.gi" });
            // Ordinal sorting makes the comparison independent of listing order and culture.
            Assert.Equal(written.OrderBy(k => k, StringComparer.Ordinal), listed.Keys.OrderBy(k => k, StringComparer.Ordinal));
            foreach (var f in listed)
                Assert.Equal(Hex(GameFolder.Sha(File.ReadAllBytes(g.At(f.Key)))), f.Value);

            // A second install by a new instance succeeds and keeps a single menu line.
            Assert.All(new Mod(g.Root, g.Zip()).Apply(), p => Assert.True(p.Ok, p.Note));
            // Had the second install added another bulgarian line, the menu would no longer match.
            Assert.Equal(menu, g.Read("citadel/gameinfo.gi"));
        }
    }

    [Fact]
    public void ApplyWithTooFewMatchingKeysFailsTextAndWritesNothing()
    {
        using (var g = new GameFolder())
        {
            // 3000 keys falls below the 5000-key threshold.
            g.Package.Remove("text/citadel_heroes.txt"); // leaves 3000 matching keys
            var before = g.Files();
            var parts = new Mod(g.Root, g.Zip()).Apply();
            // Only the text part is reported, and it fails.
            Assert.False(Assert.Single(parts).Ok);
            // Every file under game is byte for byte as before.
            Assert.Equal(before, g.Files());
        }
    }

    [Fact]
    public void RemoveRestoresGameFilesAndKeepsFilesChangedSinceInstall()
    {
        using (var g = new GameFolder())
        {
            var before = g.Files();
            Assert.All(new Mod(g.Root, g.Zip()).Apply(), p => Assert.True(p.Ok, p.Note));
            string edited = "citadel/resource/localization/citadel_gc/citadel_gc_bulgarian.txt";
            File.AppendAllText(g.At(edited), "// edited after install\n");
            // Snapshot of the edited file, which must survive removal unchanged.
            string kept = Convert.ToBase64String(File.ReadAllBytes(g.At(edited)));

            // Removal needs no package, so null is passed.
            new Mod(g.Root, null).Remove();

            // The game's own files (valve_english.txt, the font, gameinfo.gi) are back byte for byte,
            // the other translation files are gone, and only the edited file remains.
            before[edited] = kept;
            // After this line, the only expected difference from the pre-install snapshot is the
            // edited file.
            Assert.Equal(before, g.Files());
            Assert.False(Directory.Exists(g.At("citadel_bulgarian")));
        }
    }

    /// <summary>
    /// Each case makes one change to an accepted package: an unexpected entry, a second entry under
    /// an existing name, or a missing required entry.
    /// </summary>
    [Theory]
    [InlineData("images/haze.png", null)]
    [InlineData("names/haze.svg", null)]
    [InlineData(null, "names/copy.txt")]
    [InlineData(null, "fonts/reaver.ttf.delta")]
    public void ValidatePackageRefusesBadPackages(string add, string drop)
    {
        var good = new[] { "text/citadel_gc.txt", "fonts/reaver.ttf.delta", "names/copy.txt", "names/haze.svg" }
            .Select(n => new KeyValuePair<string, byte[]>(n, new byte[] { 1 })).ToList();
        // The unchanged set must pass first, so each refusal is caused by the single change.
        Mod.ValidatePackage(GameFolder.Zip(good));
        var bad = good.Where(e => e.Key != drop).ToList();
        if (add != null)
            bad.Add(new KeyValuePair<string, byte[]>(add, new byte[] { 2 }));
        Assert.Throws<InvalidDataException>(() => Mod.ValidatePackage(GameFolder.Zip(bad)));
    }

    [Fact]
    public void VpkReadsEntriesFromSideArchiveAndDirFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            // Tree: extension, folder, then two records: "side" keeps 2 preload bytes and 3 bytes
            // at offset 3 of pak01_000.vpk, "own" keeps 4 bytes in the dir file's data area.
            var tree = new MemoryStream();
            var w = new BinaryWriter(tree);
            Action<string> str = s => { w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte) 0); };
            str("txt"); str("maps");
            // Record fields in order: a uint, preload size 2, archive index 0, offset 3, length 3,
            // and the 0xFFFF end mark, followed by the preload bytes.
            str("side"); w.Write(0u); w.Write((ushort) 2); w.Write((ushort) 0); w.Write(3u); w.Write(3u); w.Write((ushort) 0xFFFF);
            w.Write(Encoding.ASCII.GetBytes("he"));
            // Archive index 0x7FFF points into the dir file's own data area, here at offset 0 for
            // 4 bytes.
            str("own"); w.Write(0u); w.Write((ushort) 0); w.Write((ushort) 0x7FFF); w.Write(0u); w.Write(4u); w.Write((ushort) 0xFFFF);
            // Three empty strings close the file, folder and extension lists.
            w.Write(new byte[3]);
            var file = new MemoryStream();
            var h = new BinaryWriter(file);
            // Seven uint header fields: signature, version 2, tree length, a data area of 4 bytes,
            // and three zero sizes; the four bytes "dir!" follow the tree.
            h.Write(0x55AA1234u); h.Write(2u); h.Write((uint) tree.Length); h.Write(4u); h.Write(0u); h.Write(0u); h.Write(0u);
            h.Write(tree.ToArray()); h.Write(Encoding.ASCII.GetBytes("dir!"));
            File.WriteAllBytes(Path.Combine(dir, "pak01_dir.vpk"), file.ToArray());
            // Bytes 3 to 5 of this side archive are "llo", so side reads as the preload "he" plus
            // "llo".
            File.WriteAllBytes(Path.Combine(dir, "pak01_000.vpk"), Encoding.ASCII.GetBytes("xxxllo"));

            var vpk = new Vpk(Path.Combine(dir, "pak01_dir.vpk"));
            Assert.Equal("hello", Encoding.ASCII.GetString(vpk.Get("maps/side.txt")));
            Assert.Equal("dir!", Encoding.ASCII.GetString(vpk.Get("maps/own.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
