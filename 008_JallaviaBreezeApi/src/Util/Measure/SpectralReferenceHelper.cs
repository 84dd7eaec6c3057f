/*
 * Finds a dark or white reference file next to a raw file by trying fixed name patterns in order
 * and returning the first path that exists, or null. For a file named scan, the dark search tries
 * scan.drw, then darkref_scan, scan_darkref and scan_dark.
 */
using System.IO;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.Util.Measure;

public class SpectralReferenceHelper {
    public static string GetReferenceFile(RawFile rawFile, bool dark) {
        var folder = rawFile.Folder;
        var name = rawFile.FileName;
        var ext = rawFile.Ext;

        (string Prefix, string Suffix, string OnlyExt)[] patterns = [
            ("", "", dark ? "drw" : "wrw"),
            ((dark ? "darkref_" : "whiteref_"), "", null),
            ("", (dark ? "_darkref" : "_whiteref"), null),
            ("", (dark ? "_dark" : "_white"), null)
        ];

        // Each pattern without a fixed extension is tried with the raw file's own extension first,
        // then img, then raw.
        var extLookUp = new[] { ext, "img", "raw" };

        foreach (var (Prefix, Suffix, OnlyExt) in patterns) {
            if (OnlyExt is not null) {
                var path = Path.Combine(
                    folder,
                    $"{Prefix}{name}{Suffix}.{OnlyExt}");
                if (File.Exists(path))
                    return path;
            }
            else {
                foreach (var tryExt in extLookUp) {
                    var path = Path.Combine(
                        folder,
                        $"{Prefix}{name}{Suffix}.{tryExt}");
                    if (File.Exists(path))
                        return path;
                }
            }
        }
        return null;
    }
}
