/*
 * Parses a package directory file into a table of entries keyed by path, and returns each entry's
 * bytes from the directory file's own data area or from a numbered side file. It can also write a
 * new single-file package in the same layout. The constructor reads the whole file once and walks
 * its extension, folder and file string tree. Get then joins each entry's preload bytes with its
 * stored data. Build writes the same tree and 18-byte records the constructor parses, using Crc
 * for each record's checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class Vpk {
  readonly string path;
  readonly byte[] dir;
  /// <summary>
  /// Absolute start of the embedded data: the header size plus the tree size stored at byte 8, e.g.
  /// 28 + 100 = 128.
  /// </summary>
  readonly int body;
  readonly Dictionary<string, Entry> list = new Dictionary<string, Entry>();

  class Entry {
    public int Arc;      // integer — архивын дугаар (32767 = өгөгдөл dir файл дотор)
    public uint Off;     // uint — өгөгдөл эхлэх байрлал
    public uint Len;     // uint — өгөгдлийн урт
    public byte[] Pre;   // байт[] — dir файл дотор хадгалагдсан preload өгөгдөл
  }

  public Vpk(string path) {
    this.path = path;                         // параметр path-ийг талбарт хадгалах
    dir = File.ReadAllBytes(path);            // dir файлыг бүхэлд нь байт-д унших
    if (BitConverter.ToUInt32(dir, 0) != 0x55AA1234) throw new Exception("VPK файл эвдэрсэн байна"); // зөв VPK signature-гүй бол алдаа
    int hdr = BitConverter.ToInt32(dir, 4) == 2 ? 28 : 12; // V2 header нь 28 байт, v1 нь 12 байт
    body = hdr + BitConverter.ToInt32(dir, 8); // dir файл доторх өгөгдөл хаанаас эхлэхийг тооцоолж хадгалах
    int o = hdr; string ext, dirN, name;      // уншилтын заагч ба өргөтгөл/хавтас/файлын нэрс
    // Each level stops at an empty string, so after the last record come three zero bytes: they
    // end the names, the folders and the extensions, in the order Build writes them.
    while ((ext = Str(ref o)) != "") while ((dirN = Str(ref o)) != "") while ((name = Str(ref o)) != "") { // өргөтгөл, хавтас, файл гэсэн гурван түвшний стринг унших
        // Record layout: 4 bytes that Build fills with a CRC and that are not read here, then the
        // preload count at +4, archive index at +6, offset at +8, length at +12, two skipped bytes
        // at +16, and the preload bytes from +18.
        int pre = BitConverter.ToUInt16(dir, o + 4); // энэ файлын preload байтын тоо
        Entry e = new Entry {                 // dir entry-оос архив/байрлал/урт/preload-ыг уншсан объект
          Arc = BitConverter.ToUInt16(dir, o + 6),   // архивын дугаар
          Off = BitConverter.ToUInt32(dir, o + 8),   // өгөгдөл эхлэх байрлал
          Len = BitConverter.ToUInt32(dir, o + 12),  // өгөгдлийн урт
          Pre = new byte[pre],                       // preload буфер
        };
        Buffer.BlockCopy(dir, o + 18, e.Pre, 0, pre); // preload өгөгдлийг dir файлаас хуулж авах
        o += 18 + pre;                        // 18 байт + preload урттай тэнцүү заагч ахиулав
        // A folder of one space means the top level, so ext "txt", folder "maps", name "a" gives
        // "maps/a.txt", while folder " " gives "a.txt"; a repeated key replaces the earlier entry.
        list[(dirN == " " ? "" : dirN + "/") + name + "." + ext] = e; // "dir/name.ext" эсвэл "name.ext" нэрийг түлхүүр болгон хадгалах
      }
  }
  /// <summary>
  /// The zero is consumed, so an empty string moves o by exactly one byte.
  /// </summary>
  string Str(ref int o) { int z = Array.IndexOf(dir, (byte) 0, o); string s = Encoding.UTF8.GetString(dir, o, z - o); o = z + 1; return s; } // o байрлалаас дараагийн тэг байт хүртэлх UTF8 стрингийг уншиж, заагчийг тэгийн дараа шилжүүлэх

  public byte[] Get(string name) {            // нэрээр файлын агуулгыг байт-массиваар авах
    Entry e;
    if (!list.TryGetValue(name, out e)) return null; // жагсаалтад олдоогүй бол null буцаах
    byte[] b = new byte[e.Pre.Length + e.Len]; // preload болон өгөгдлийн нийт хэмжээтэй байт-массив үүсгэх
    e.Pre.CopyTo(b, 0);                       // preload хэсгийг буферын эхэнд хуулах
    // Off counts from body, not from the file start, matching the offsets Build records.
    if (e.Arc == 32767) Buffer.BlockCopy(dir, body + (int) e.Off, b, e.Pre.Length, (int) e.Len); // өгөгдөл dir файл дотор байвал тэндээс хуулах
    else using (FileStream fs = File.OpenRead(path.Replace("_dir.vpk", "_" + e.Arc.ToString("000") + ".vpk"))) { // эс бөгөөс дугаарласан архив файлыг нээх
      fs.Seek(e.Off, SeekOrigin.Begin);       // архивын заасан байрлал руу шилжих
      // Read may return fewer bytes than asked, so it loops until b is full; a zero return means
      // the side file ended early.
      for (int n = e.Pre.Length; n < b.Length;) { // үлдсэн хэсгийг бүрэн уншихыг хүртэл давтах
        int r; if ((r = fs.Read(b, n, b.Length - n)) == 0) throw new EndOfStreamException(); // файл дутуу дууссан бол алдаа
        n += r;
      }
    }
    return b;
  }

  /// <summary>
  /// Keys must look like "folder/name.ext": the extension is taken after the last dot and the
  /// folder before the last slash, so a key without a slash makes Substring throw. All data is
  /// stored inside the package with preload length zero.
  /// </summary>
  public static byte[] Build(Dictionary<string, byte[]> files) {
    MemoryStream tree = new MemoryStream(), body = new MemoryStream(); // tree-д dir entry-нүүд, body-д файлын өгөгдөл
    BinaryWriter tw = new BinaryWriter(tree);    // tree-д бичих writer

    // Өргөтгөл → хавтас → файл гэсэн дарааллаар бичнэ.
    foreach (IGrouping<string, string> ext in files.Keys.GroupBy(p => p.Substring(p.LastIndexOf('.') + 1)).OrderBy(g => g.Key, StringComparer.Ordinal)) { // эхлээд файлын өргөтгөлөөр бүлэглэж, ординал дарааллаар эрэмбэлэх
      tw.Write(Encoding.UTF8.GetBytes(ext.Key)); tw.Write((byte) 0); // өргөтгөлийг UTF8-аар бичээд тэг бичих
      foreach (IGrouping<string, string> dir in ext.GroupBy(p => p.Substring(0, p.LastIndexOf('/'))).OrderBy(g => g.Key, StringComparer.Ordinal)) { // дараа нь хавтсаар бүлэглэж, ординал дарааллаар эрэмбэлэх
        tw.Write(Encoding.UTF8.GetBytes(dir.Key)); tw.Write((byte) 0); // хавтасны нэрийг бичээд тэг бичих
        foreach (string p in dir.OrderBy(q => q, StringComparer.Ordinal)) { // хавтас доторх файлуудыг ординал дарааллаар
          // For "maps/a.txt" the name starts at 5 with length 10 - 4 - 2 - 3 = 1, giving "a".
          byte[] d = files[p]; tw.Write(Encoding.UTF8.GetBytes(p.Substring(dir.Key.Length + 1, p.Length - dir.Key.Length - 2 - ext.Key.Length))); tw.Write((byte) 0); // файлын өгөгдлийг авч, хавтас болон өргөтгөлгүй нэрийг бичих
          tw.Write(Crc(d, 0, d.Length)); tw.Write((ushort) 0); // CRC checksum, дараа нь preload урт 0
          // The offset is body's length before d is appended, so it counts from the start of the
          // data area, as Get expects for index 32767.
          tw.Write((ushort) 0x7FFF); tw.Write((uint) body.Length); tw.Write((uint) d.Length); tw.Write((ushort) 0xFFFF); body.Write(d, 0, d.Length); // архивын дугаар 32767, байрлал, урт, 0xFFFF төгсгөлийн тэмдэг; өгөгдлийг body-д нэмэх

        }
        tw.Write((byte) 0);                   // хавтас дуусахыг тэмдэглэхийн тулд тэг бич
      }
      tw.Write((byte) 0);                     // өргөтгөл дуусахыг тэмдэглэхийн тулд тэг бич
    }

    tw.Write((byte) 0);                       // tree дуусахыг тэмдэглэхийн тулд тэг бич
    using (MemoryStream ms = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(ms)) { // гаралтын VPK файл
      // Seven uint fields make the 28-byte header that the constructor assumes for version 2.
      w.Write(0x55AA1234); w.Write(2u); w.Write((uint) tree.Length); w.Write((uint) body.Length); // signature, v2 хувилбар, tree ба body-ийн хэмжээ
      w.Write(0u); // архивын MD5 хэсгийн хэмжээ
      w.Write(48u); // бусад MD5 хэсгийн хэмжээ (гурван 16 байтын hash)
      w.Write(0u);                            // гарын үсгийн хэсгийн хэмжээ
      byte[] all = tree.ToArray(); w.Write(all); w.Write(body.ToArray()); // tree-ийн бүх байтыг, дараа нь body-ийн өгөгдлийг бичих
      // The third hash is computed after the first two are written, so it covers the header, tree,
      // data and those two hashes.
      using (MD5 m = MD5.Create()) { w.Write(m.ComputeHash(all)); w.Write(m.ComputeHash(new byte[0])); w.Write(m.ComputeHash(ms.ToArray())); } // tree-ийн, хоосон архивын MD5 хэсгийн ба өмнөх бүх файлын checksum
      return ms.ToArray();                    // бэлэн файлыг байт-массиваар буцаах
    }
  }

  static uint[] table; // CRC32-ын хүснэгт
  /// <summary>
  /// Table-driven reflected CRC-32 over b[at] to b[at + n - 1]; n = 0 returns ~0xFFFFFFFF, which is
  /// 0.
  /// </summary>
  public static uint Crc(byte[] b, int at, int n) { // оролт өгөгдөл дээрх CRC32 checksum-ыг тооцоолно
    if (table == null) { // хүснэгтийг анх удаа хэрэглэхэд үүсгэнэ
      uint[] t = new uint[256]; // 256 элементтэй хүснэгт
      for (uint i = 0; i < 256; i++) { // элемент бүрийг тооцоолох
        uint z = i;
        for (int k = 0; k < 8; k++) z = (z & 1) != 0 ? 0xEDB88320 ^ (z >> 1) : z >> 1; // 0xEDB88320 олон гишүүнтээр
        t[i] = z;
      }
      table = t;
    }
    uint c = 0xFFFFFFFF; // CRC-ийн анхны утга
    // The low byte of c XOR the input byte picks the table entry, and c shifted right by eight
    // carries the rest forward.
    for (int i = at; i < at + n; i++) c = table[(c ^ b[i]) & 0xFF] ^ (c >> 8); // байт бүрээр CRC-ыг шинэчлэх
    return ~c; // эцсийн утгыг урвуулж буцаах
  }
}
