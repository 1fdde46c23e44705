/*
 * Installs and removes a translation by rewriting files under root\game from a zip package held in
 * memory. The constructor checks and loads the package into data, then reloads the list of
 * installed files from the backup folder or adopts an older backup layout. Apply runs Text, Menu,
 * Fonts and Names in that order through Do. Each step writes through Put, which backs up the
 * game's own files and records in mine the hash of what it wrote. Remove uses mine and those
 * backups to restore or delete only files that still hash as written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Result of one install step. Ok is set only when the step returned without throwing, and Note
/// holds the step's message or the exception text.
/// </summary>
public class Part
{
    public string Name, Note;
    public bool Ok;
}

public class Mod
{
    /// <summary>
    /// Output names, the menu entry and the label all use this value, but OurLine and SetLabel
    /// spell the same name out, so changing it means changing those patterns too.
    /// </summary>
    const string Slot = "bulgarian"; // тоглоомын хагалсан хэлний канды
    const string Label = "Mongolian";
    /// <summary>
    /// Matches a quoted key and a quoted value, either at the start of a line or after a closing
    /// quote on the same line. Group 1 is the key and group 2 the value with its backslash escapes
    /// kept; for example, \t"A"  "B" gives key A and value B.
    /// </summary>
    static readonly Regex Token = new Regex(@"(?:^[ \t]*|(?<="")[ \t]+)""([^""\n]+)""[ \t]*""((?:[^""\\]|\\.)*)""", RegexOptions.Multiline);
    /// <summary>
    /// Captures everything before the quoted language name, so the replacement swaps only the name.
    /// </summary>
    static readonly Regex LangLine = new Regex(@"^(\s*""Language""\s+)""[^""]*""", RegexOptions.Multiline);
    static readonly Encoding Raw = Encoding.GetEncoding(28591);
    /// <summary>
    /// Matches a bulgarian "3" line placed directly after the ukrainian "3" line, which is the
    /// exact shape Menu inserts, so Remove takes out only that line.
    /// </summary>
    static readonly Regex OurLine = new Regex(@"(""ukrainian""[ \t]+""3""[ \t]*\r?\n)[ \t]*""bulgarian""[ \t]+""3""[ \t]*\r?\n");

    readonly string root, game, box;
    /// <summary>
    /// Package entries keyed by their zip path. The constructor fills this once, and it is only
    /// read afterwards.
    /// </summary>
    readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
    /// <summary>
    /// Maps a path relative to game to the uppercase SHA-256 hex of the content last written there.
    /// Keys compare without regard to case.
    /// </summary>
    Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts files actually rewritten. Fonts compares it before and after its loop to tell whether
    /// any font changed.
    /// </summary>
    public int Written;

    public Mod(string root, Stream zip)
    {
        this.root = root;
        game = Path.Combine(root, "game");
        box = Path.Combine(root, "mongolian-mod-backup");
        // With a null stream data stays empty. That is enough for Remove, but Apply's steps then
        // fail.
        if (zip != null)
            LoadPackage(zip, data);
        string list = Path.Combine(box, "installed.txt");
        if (File.Exists(list))
        {
            foreach (string line in File.ReadAllLines(list))
            {
                int split = line.IndexOf('|');
                // A line is kept only when exactly 64 characters come before the first '|' and the
                // path passes SafePath; any other line is skipped silently.
                if (split == 64 && SafePath(line.Substring(split + 1)))
                    mine[line.Substring(split + 1)] = line.Substring(0, split);
            }
        }
        else
            AdoptOldInstall();
    }

    /// <summary>
    /// Rejects empty or rooted names and any name containing '..' or a colon.
    /// </summary>
    static bool SafePath(string name)
    {
        return !string.IsNullOrEmpty(name)
            && !Path.IsPathRooted(name)
            && !name.Contains("..")
            && !name.Contains(":");
    }

    /// <summary>
    /// Runs the full package check on downloaded bytes and discards the result. Any structural
    /// problem throws InvalidDataException.
    /// </summary>
    public static void ValidatePackage(byte[] bytes)
    {
        using (MemoryStream stream = new MemoryStream(bytes, false))
            LoadPackage(stream, new Dictionary<string, byte[]>());
    }

    // Татсан архивыг шалгах хүртэл файл болгон задлаагүй байна.
    static void LoadPackage(Stream zip, Dictionary<string, byte[]> data)
    {
        // One byte budget shared by all entries, so the total decompressed size is capped and not
        // only the size of each entry.
        long remaining = 52428800;
        // Finds duplicate names without regard to case, so a repeat throws here before data.Add
        // would.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        byte[] block = new byte[32768];
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName;
                // A name must use forward slashes and have exactly one of the shapes text/X.txt,
                // fonts/X.delta, names/copy.txt or names/X.svg, with no deeper folders. Its
                // declared length must also fit in the remaining budget.
                if (!SafePath(name) || name.Contains("\\") || name.StartsWith("/")
                    || !seen.Add(name)
                    || !Regex.IsMatch(name, @"\A(text/[^/]+\.txt|fonts/[^/]+\.delta|names/(copy\.txt|[^/]+\.svg))\z")
                    || entry.Length > remaining)
                    throw new InvalidDataException("Орчуулгын багцын бүтэц буруу байна.");
                using (Stream read = entry.Open())
                using (MemoryStream mem = new MemoryStream())
                {
                    int n;
                    while ((n = read.Read(block, 0, block.Length)) > 0)
                    {
                        remaining -= n;
                        // The bytes actually read are checked against the declared Length as they
                        // arrive, so an entry longer than it claims, or one that overruns the
                        // budget, fails partway through the read.
                        if (remaining < 0 || n + mem.Length > entry.Length)
                            throw new InvalidDataException();
                        mem.Write(block, 0, n);
                    }
                    // A stream shorter than declared fails as well.
                    if (mem.Length != entry.Length)
                        throw new InvalidDataException();
                    data.Add(name, mem.ToArray());
                }
            }
        }
        // names/copy.txt and at least one text and one fonts entry are required; svg entries are
        // optional.
        if (!data.ContainsKey("names/copy.txt")
            || !data.Keys.Any(k => k.StartsWith("text/"))
            || !data.Keys.Any(k => k.StartsWith("fonts/")))
            throw new InvalidDataException("Орчуулгын багц дутуу байна.");
    }

    /// <summary>
    /// Treats root as the game folder only when game\citadel\gameinfo.gi exists under it.
    /// </summary>
    public static bool IsDeadlock(string root)
    {
        return !string.IsNullOrEmpty(root)
            && File.Exists(Path.Combine(root, "game", "citadel", "gameinfo.gi"));
    }

    public string Version()
    {
        string p = Path.Combine(game, "citadel", "steam.inf");
        if (!File.Exists(p)) return "";
        // Returns the digits after ClientVersion=, or an empty string when the file or the key is
        // missing.
        return Regex.Match(File.ReadAllText(p), @"ClientVersion=(\d+)").Groups[1].Value;
    }

    public List<Part> Apply()
    {
        Written = 0;
        List<Part> r = new List<Part>();
        // The finally block saves mine on every outcome, including the early return after a failed
        // Text step.
        try
        {
            Part text = Do("Монгол бичвэр", Text);
            r.Add(text);
            if (!text.Ok)
                return r; // ойлгомжгүй төлөвт хэлний жагсаалт/фонт/зураг битгий гар
            r.Add(Do("Хэлний цэс", Menu));
            r.Add(Do("Ө, Ү үсэг", Fonts));
            r.Add(Do("Баатрын нэрс", Names));
        }
        finally { SaveList(); }
        return r;
    }

    /// <summary>
    /// Turns any exception into a failed Part, so one broken step never stops the later steps. A
    /// missing write permission gets its own note.
    /// </summary>
    Part Do(string name, System.Func<string> f)
    {
        try { return new Part { Name = name, Ok = true, Note = f() }; }
        catch (UnauthorizedAccessException) { return new Part { Name = name, Note = "файл бичих эрх алга" }; }
        catch (Exception e) { return new Part { Name = name, Note = e.Message }; }
    }

    // ---------- Тоглоомын бичвэр ----------
    string Text()
    {
        string dir = Path.Combine(game, @"citadel\resource\localization");
        int done = 0;
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        // Each *_english.txt becomes a *_bulgarian.txt beside it, with its Language line set to
        // Slot and its values replaced from the matching package file. For example,
        // hero_english.txt uses text/hero.txt and produces hero_bulgarian.txt.
        foreach (string en in Directory.GetFiles(dir, "*_english.txt", SearchOption.AllDirectories))
        {
            string name = Path.GetFileName(en);
            string grp = name.Substring(0, name.Length - "_english.txt".Length);
            bool bom;
            string text = Read(en, out bom);
            // Only the first Language line is changed.
            text = LangLine.Replace(text, "$1\"" + Slot + "\"", 1);
            Dictionary<string, string> ours = Group(grp);
            if (ours.Count > 0)
                text = Token.Replace(text, m =>
                {
                    string mon;
                    if (!ours.TryGetValue(m.Groups[1].Value, out mon))
                        return m.Value;
                    // Counts replacements across all groups for the threshold check below.
                    done++;
                    // Keeps everything up to the value's opening quote and appends the stored
                    // translation and a closing quote, so indentation and spacing survive.
                    return m.Value.Substring(0, m.Groups[2].Index - m.Index) + mon + "\"";
                });
            string outPath = Path.Combine(Path.GetDirectoryName(en), grp + "_" + Slot + ".txt");
            // Output is only collected here and written after the count check, so a mismatch
            // writes nothing.
            files[Rel(outPath)] = Bytes(text, bom);
        }
        // Fewer than 5000 replaced keys counts as a package that doesn't match this game.
        if (done < 5000)
            throw new Exception("тоглоомын бичвэр таарахгүй байна");
        string valveDir = Path.Combine(game, @"core\resource");
        string panoramaDir = Path.Combine(game, @"core\panorama\localization");
        bool resourceBom, panoramaBom, englishBom;
        // valve and countries must exist, since Read throws on a missing file. Only valve also
        // gets text/core_valve.txt strings and the label.
        foreach (string grp in new[] { "valve", "countries" })
        {
            string text = LangLine.Replace(Read(Path.Combine(valveDir, grp + "_english.txt"), out resourceBom), "$1\"" + Slot + "\"", 1);
            if (grp == "valve")
                text = SetLabel(Swap(text, Group("core_valve")));
            files[@"core\resource\" + grp + "_" + Slot + ".txt"] = Bytes(text, resourceBom);
        }
        foreach (string grp in new[] { "panorama", "core_tools" })
        {
            string src = Path.Combine(panoramaDir, grp + "_english.txt");
            // panorama and core_tools are optional and are skipped when absent.
            if (!File.Exists(src)) continue;
            byte[] raw = File.ReadAllBytes(src);
            // If panorama isn't strict UTF-8, decoding throws and its bytes are copied
            // untranslated. core_tools is always copied byte for byte.
            if (grp == "panorama") try { raw = Bytes(Swap(Read(src, out panoramaBom), Group("core_panorama")), panoramaBom); }
                catch (DecoderFallbackException) { }
            files[@"core\panorama\localization\" + grp + "_" + Slot + ".txt"] = raw;
        }
        string valveEnglish = Path.Combine(valveDir, "valve_english.txt");
        string valve = Read(valveEnglish, out englishBom);
        // The English valve file also gets the label. Put backs up its first original before
        // changing it.
        files[@"core\resource\valve_english.txt"] = Bytes(SetLabel(valve), englishBom);
        foreach (var e in files)
            Put(e.Key, e.Value);
        return "";
    }

    /// <summary>
    /// Does the same key replacement as Text but without counting. An empty dictionary returns the
    /// text unchanged.
    /// </summary>
    static string Swap(string text, Dictionary<string, string> ours)
    {
        if (ours.Count == 0) return text;
        return Token.Replace(text, m =>
        {
            string mon;
            return ours.TryGetValue(m.Groups[1].Value, out mon)
                ? m.Value.Substring(0, m.Groups[2].Index - m.Index) + mon + "\""
                : m.Value;
        });
    }

    /// <summary>
    /// Parses text/&lt;prefix&gt;.txt from the package. A later duplicate key overwrites an earlier
    /// one, and a missing file gives an empty dictionary.
    /// </summary>
    Dictionary<string, string> Group(string prefix)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        byte[] body;
        if (data.TryGetValue("text/" + prefix + ".txt", out body))
            foreach (Match m in Token.Matches(Encoding.UTF8.GetString(body)))
                d[m.Groups[1].Value] = m.Groups[2].Value;
        return d;
    }

    /// <summary>
    /// Throws when the line is absent, so a changed base file stops the step instead of silently
    /// leaving the label out.
    /// </summary>
    static string SetLabel(string text)
    {
        Regex r = new Regex(@"^(\s*""Valve_SelectLanguage_Bulgarian""\s+)""[^""]*""", RegexOptions.Multiline);
        if (!r.IsMatch(text))
            throw new Exception("хэлний цэсийн мөр олдсонгүй");
        return r.Replace(text, "$1\"" + Label + "\"", 1);
    }

    // ---------- Тоглоомын цэс ----------
    string Menu()
    {
        string gi = Path.Combine(game, @"citadel\gameinfo.gi");
        string all = File.ReadAllText(gi, Raw);
        Match m = Regex.Match(all, @"SupportedLanguages\s*\{[^}]*\}");
        if (!m.Success)
            throw new Exception("хэлний жагсаалт олдсонгүй");
        // If the slot is already listed there is nothing to do, so repeat installs never add a
        // second line.
        if (Regex.IsMatch(m.Value, @"""bulgarian"""))
            return "";
        // Copies the ukrainian line's newline, indentation and separator to build a bulgarian line
        // right after it. For example, \n\t"ukrainian"\t"3" gains \n\t"bulgarian"\t"3".
        string pad = new Regex(@"(\r?\n)([ \t]*)""ukrainian""([ \t]+)""3""")
            .Replace(m.Value, "$1$2\"ukrainian\"$3\"3\"$1$2\"bulgarian\"$3\"3\"", 1);
        if (pad == m.Value)
            throw new Exception("хэлний жагсаалт өөрчлөгдсөн байна");
        // This copy isn't tracked in mine; Remove instead strips the line with OurLine.
        Write(Path.Combine(box, "gameinfo-before.gi"), Raw.GetBytes(all));
        // gameinfo.gi bypasses Put, so Written is increased by hand.
        Write(gi, Raw.GetBytes(all.Substring(0, m.Index) + pad + all.Substring(m.Index + m.Length)));
        Written++;
        return "";
    }

    // ---------- Ө, Ү үсэг ----------
    string Fonts()
    {
        int need = 0, fail = 0, was = Written;
        foreach (var part in data.Where(x => x.Key.StartsWith("fonts/")))
        {
            need++;
            // Strips "fonts/" and ".delta", six characters each; fonts/a.ttf.delta targets a.ttf.
            string font = part.Key.Substring(6, part.Key.Length - 6 - 6);
            string rel = @"citadel\panorama\fonts\" + font;
            string file = Path.Combine(game, rel);
            if (!File.Exists(file)) { fail++; continue; }
            byte[] h = File.ReadAllBytes(file);
            byte[] d = part.Value;
            // A delta holds two SHA-256 digests: bytes 4–35 describe the unpatched font and bytes
            // 36–67 the expected result.
            string now = Sha(h), before = Hex(d, 4), done = Hex(d, 36);
            // The font is already patched, so Put writes nothing and only records the hash.
            if (now == done)
            { Put(rel, h); continue; }
            if (now != before) { fail++; continue; } // тоглоом шинэчлэгдсэн, алгас
            byte[] outFont = Patch(h, d);
            // The result is checked against the stored digest before anything is written.
            if (Sha(outFont) != done)
                throw new Exception("фонт буруу гарлаа");
            Put(rel, outFont);
        }
        if (Written > was)
            FontsChanged();
        // Failing on every font fails the step. A partial skip keeps Ok and reports the count; for
        // example, 1 of 3 skipped gives "1 …".
        if (fail == need)
            throw new Exception("фонт шинэчлэгдсэн байна");
        return fail > 0 ? fail + " фонт шинэчлэгдсэн тул алгассан" : "";
    }

    void FontsChanged()
    {
        Directory.SetLastWriteTimeUtc(Path.Combine(game, @"citadel\panorama\fonts"), DateTime.UtcNow);
    }

    /// <summary>
    /// Bytes 68–71 of d give the output length and 72–75 the operation count, and operations start
    /// at 76. Op byte 0 is followed by an offset into a and a length to copy; any other op byte is
    /// followed by a length and that many literal bytes. next is the write position.
    /// </summary>
    static byte[] Patch(byte[] a, byte[] d)
    {
        int size = BitConverter.ToInt32(d, 68), count = BitConverter.ToInt32(d, 72), at = 76, next = 0;
        byte[] outFont = new byte[size];
        for (int i = 0; i < count; i++)
        {
            if (d[at++] == 0) // copy
            {
                int from = BitConverter.ToInt32(d, at), len = BitConverter.ToInt32(d, at + 4);
                at += 8;
                Buffer.BlockCopy(a, from, outFont, next, len);
                next += len;
            }
            else // add
            {
                int len = BitConverter.ToInt32(d, at);
                at += 4;
                Buffer.BlockCopy(d, at, outFont, next, len);
                at += len;
                next += len;
            }
        }
        return outFont;
    }

    // ---------- Баатрын нэрс ----------
    string Names()
    {
        Dictionary<string, Vpk> packs = new Dictionary<string, Vpk>();
        // Opens each language's pak01_dir.vpk once and reuses it.
        Func<string, Vpk> pack = l =>
        {
            Vpk p;
            if (!packs.TryGetValue(l, out p))
                packs[l] = p = new Vpk(Path.Combine(game, "citadel_" + l + @"\pak01_dir.vpk"));
            return p;
        };
        Dictionary<string, byte[]> res = new Dictionary<string, byte[]>();
        HashSet<string> asked = new HashSet<string>();
        int n = 0;
        string text = Encoding.UTF8.GetString(data["names/copy.txt"]);
        foreach (string line in text.Split('\n'))
        {
            string[] f = line.Trim().Split(' ');
            // Each valid line is "<name> <language>", and that language's localized image is
            // copied as it is.
            if (f.Length != 2) continue; // боломж дутуу нэр үлдээе
            // n counts requested images, each name once, and res holds the ones found. Missing ones
            // are reported as found/requested.
            if (asked.Add(f[0])) n++;
            byte[] cur = pack(f[1]).Get("panorama/images/heroes/hero_names/" + f[0] + "_localized.vsvg_c");
            if (cur != null)
                res["panorama/images/heroes/hero_names/" + f[0] + "_localized.vsvg_c"] = cur;
        }
        foreach (var svg in data.Where(x => x.Key.StartsWith("names/") && x.Key.EndsWith(".svg")))
        {
            // Removes "names/" and ".svg", six and four characters.
            string hero = svg.Key.Substring(6, svg.Key.Length - 10);
            if (asked.Add(hero)) n++;
            // The russian image serves as the template. An svg written here replaces a copy.txt
            // result for the same name.
            byte[] cur = pack("russian").Get("panorama/images/heroes/hero_names/" + hero + "_localized.vsvg_c");
            if (cur != null)
                res["panorama/images/heroes/hero_names/" + hero + "_localized.vsvg_c"] = WithPicture(cur, svg.Value);
        }
        if (res.Count == 0)
            throw new Exception("баатрын нэрсийн файл олдсонгүй");
        // Clones the russian gameinfo.gi with its folder name changed to the slot's.
        string gi = File.ReadAllText(Path.Combine(game, @"citadel_russian\gameinfo.gi"), Raw).Replace("citadel_russian", "citadel_" + Slot);
        Put(@"citadel_" + Slot + @"\pak01_dir.vpk", Vpk.Build(res));
        Put(@"citadel_" + Slot + @"\gameinfo.gi", Raw.GetBytes(gi));
        return res.Count < n ? res.Count + "/" + n : "";
    }

    static byte[] WithPicture(byte[] res, byte[] svg)
    {
        // Reads a total size at offset 0, a table offset at 8 counted from 8, and an entry count
        // at 12. Each 12-byte entry holds a 4-character tag, an offset counted from its own field,
        // and a length.
        int count = BitConverter.ToInt32(res, 12), table = 8 + BitConverter.ToInt32(res, 8);
        for (int i = 0; i < count; i++)
        {
            int entry = table + i * 12;
            if (Encoding.ASCII.GetString(res, entry, 4) != "DATA")
                continue;
            int data = entry + 4 + BitConverter.ToInt32(res, entry + 4), len = BitConverter.ToInt32(res, entry + 8);
            // DATA must end the file, because everything from its start is replaced.
            if (data + len != res.Length)
                throw new Exception("зургийн формат өөр байна");
            // The new block is 4 bytes of Vpk.Crc over the svg, 2 zero bytes, then the svg; a
            // 1000-byte svg gives a length of 1006.
            byte[] outRes = new byte[data + 6 + svg.Length];
            Buffer.BlockCopy(res, 0, outRes, 0, data);
            Buffer.BlockCopy(svg, 0, outRes, data + 6, svg.Length);
            BitConverter.GetBytes(Vpk.Crc(svg, 0, svg.Length)).CopyTo(outRes, data);
            BitConverter.GetBytes(6 + svg.Length).CopyTo(outRes, entry + 8);
            BitConverter.GetBytes(outRes.Length).CopyTo(outRes, 0);
            return outRes;
        }
        throw new Exception("зургийн формат өөр байна");
    }

    // ---------- Устгах ----------
    public void Remove()
    {
        // A file is touched only when it still hashes as written, yet every path is dropped from
        // mine either way.
        foreach (string rel in mine.Keys.ToList())
        {
            string file = Path.Combine(game, rel);
            string orig = Path.Combine(box, "originals", rel);
            if (File.Exists(file) && Sha(File.ReadAllBytes(file)) == mine[rel])
            {
                // Without a saved original, the file is deleted only if it sits in the slot folder
                // or is a slot-named .txt.
                if (File.Exists(orig))
                    Write(file, File.ReadAllBytes(orig));
                else if (OnlyOurs(rel))
                    Delete(file);
            }
            mine.Remove(rel);
        }
        FontsChanged();
        string dir = Path.Combine(game, "citadel_" + Slot);
        // The slot folder is removed only when empty.
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
        string gi = Path.Combine(game, @"citadel\gameinfo.gi");
        string all = File.ReadAllText(gi, Raw);
        string cut = OurLine.Replace(all, "$1", 1);
        if (cut != all)
            Write(gi, Raw.GetBytes(cut));
        // Deletes the listed _mongolian.txt paths that pass SafePath and exist.
        string ourList = Path.Combine(box, "created-files.txt");
        if (File.Exists(ourList))
        {
            foreach (string line in File.ReadAllLines(ourList))
            {
                if (SafePath(line) && line.EndsWith("_mongolian.txt") && File.Exists(Path.Combine(game, line)))
                    Delete(Path.Combine(game, line));
            }
        }
        // mine is empty by now, so installed.txt is rewritten empty.
        SaveList();
    }

    void Put(string rel, byte[] b)
    {
        string file = Path.Combine(game, rel);
        string s = Sha(b), had;
        byte[] was = File.Exists(file) ? File.ReadAllBytes(file) : null;
        string old = was == null ? null : Sha(was);
        // Backs up the current file only when it is about to change, its hash isn't one recorded
        // in mine, and it doesn't look like translated output. Reinstalls therefore keep the first
        // saved original.
        if (was != null && old != s && (!mine.TryGetValue(rel, out had) || had != old) && !LooksOurs(rel, was))
            Write(Path.Combine(box, "originals", rel), was); // анх удаа, тоглоомын
        // Identical content isn't rewritten, so Written counts only real changes.
        if (old != s)
        {
            Write(file, b);
            Written++;
        }
        mine[rel] = s;
    }

    static bool OnlyOurs(string rel)
    {
        return rel.StartsWith(@"citadel_" + Slot + @"\") || rel.EndsWith("_" + Slot + ".txt");
    }

    static bool LooksOurs(string rel, byte[] b)
    {
        // Only .txt files are checked: a slot-named file containing 'ө', or any file whose
        // Valve_SelectLanguage_Bulgarian value equals Label.
        if (!rel.EndsWith(".txt"))
            return false;
        string text = Encoding.UTF8.GetString(b);
        return (rel.Contains(Slot) && text.IndexOf('ө') >= 0)
            || Regex.IsMatch(text, @"""Valve_SelectLanguage_Bulgarian""\s+""" + Label + @"""");
    }

    void AdoptOldInstall()
    {
        string oldGame = Path.Combine(box, "game");
        string oldVersion = Path.Combine(box, "game-version.txt");
        // An older box\game backup is imported only when game-version.txt matches Version().
        if (!Directory.Exists(oldGame) || !File.Exists(oldVersion) || File.ReadAllText(oldVersion).Trim() != Version())
            return;
        foreach (string file in Directory.GetFiles(oldGame, "*", SearchOption.AllDirectories))
        {
            string rel = file.Substring(oldGame.Length + 1);
            string live = Path.Combine(game, rel);
            string orig = Path.Combine(box, "originals", rel);
            // gameinfo.gi files and files with no live copy are skipped.
            if (rel.EndsWith("gameinfo.gi", StringComparison.OrdinalIgnoreCase) || !File.Exists(live))
                continue;
            byte[] cur = File.ReadAllBytes(live), backup = File.ReadAllBytes(file);
            if (Sha(cur) == Sha(backup))
                continue;
            // The backup becomes the original, and the differing live file is recorded as written.
            Write(orig, backup);
            mine[rel] = Sha(cur);
        }
    }

    void SaveList()
    {
        Directory.CreateDirectory(box);
        // Writes hash|path lines in ordinal order, the format the constructor reads back.
        File.WriteAllLines(Path.Combine(box, "installed.txt"),
            mine.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Value + "|" + x.Key).ToArray());
    }

    /// <summary>
    /// Expects p to lie under game and strips game plus one separator.
    /// </summary>
    string Rel(string p) { return p.Substring(game.Length + 1); }

    /// <summary>
    /// Creates missing folders and resets attributes such as read-only before overwriting.
    /// </summary>
    static void Write(string p, byte[] b)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        if (File.Exists(p))
            File.SetAttributes(p, FileAttributes.Normal);
        File.WriteAllBytes(p, b);
    }

    static void Delete(string p)
    {
        File.SetAttributes(p, FileAttributes.Normal);
        File.Delete(p);
    }

    static string Read(string p, out bool bom)
    {
        byte[] b = File.ReadAllBytes(p);
        // Detects and strips a UTF-8 byte order mark, then decodes strictly, so invalid bytes
        // throw DecoderFallbackException.
        bom = b.Length > 2 && b[0] == 239 && b[1] == 187 && b[2] == 191;
        return new UTF8Encoding(false, true).GetString(b, bom ? 3 : 0, b.Length - (bom ? 3 : 0));
    }

    /// <summary>
    /// Adds the byte order mark back when the source had one.
    /// </summary>
    static byte[] Bytes(string t, bool bom)
    {
        byte[] b = Encoding.UTF8.GetBytes(t);
        if (!bom)
            return b;
        byte[] o = new byte[b.Length + 3];
        o[0] = 239; o[1] = 187; o[2] = 191;
        b.CopyTo(o, 3);
        return o;
    }

    static string Sha(byte[] b)
    {
        using (SHA256 s = SHA256.Create())
            return Hex(s.ComputeHash(b), 0);
    }

    /// <summary>
    /// Always reads exactly 32 bytes from position at.
    /// </summary>
    static string Hex(byte[] b, int at)
    {
        return BitConverter.ToString(b, at, 32).Replace("-", "");
    }
}
