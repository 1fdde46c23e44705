/*
 * Round-trips two hero-name files through Vpk.Build and the Vpk reader, and checks that a path
 * missing from the archive reads as null.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

public class VpkTests
{
    [Fact]
    public void BuildsAndReadsBackHeroNamesPackage()
    {
        var files = new Dictionary<string, byte[]>
        {
            { "panorama/images/heroes/hero_names/abrams_localized.vsvg_c", Encoding.ASCII.GetBytes("abrams") },
            { "panorama/images/heroes/hero_names/haze_localized.vsvg_c", Encoding.ASCII.GetBytes("haze!") },
        };
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName() + "_dir.vpk");
        System.IO.File.WriteAllBytes(path, Vpk.Build(files));
        // Reading goes through the file written to disk, not the built bytes held in memory.
        var vpk = new Vpk(path);
        foreach (var file in files)
            Assert.Equal(file.Value, vpk.Get(file.Key));
        Assert.Null(vpk.Get("panorama/images/heroes/hero_names/kelvin_localized.vsvg_c"));
    }
}
