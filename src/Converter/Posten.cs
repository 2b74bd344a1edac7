/*
 * Holds the data types for targets and per-file items. A Posten is built from one JSON object of
 * the service by Aus, and missing or wrongly typed keys fall back to defaults instead of failing.
 * Its display helpers derive a visible title, the CD number, and a group key from the tags,
 * falling back to the file or folder name.
 */
namespace Cysalix.Converter;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

internal sealed record Ziel(
    string Id,
    string Name,
    double A4,
    string Erklaerung,
    bool Vorn) { }

internal sealed class Posten
{
    /// <summary>
    /// The five fields initialised with "" are never null after Aus. The tag fields below may be
    /// null.
    /// </summary>
    public int Index;
    public string Pfad = "";
    public string Name = "";
    public string Absicht = "";
    public string AbsichtText = "";
    public string Bemerkung;
    public string ErgebnisPfad;
    public string Album;
    public string Titel;
    public string StueckNr;
    public string CdNr;

    public Schritt Schritt;
    public double Teil = 0;

    public string Anzeige(bool mitCd)
    {
        // Keeps the part before '/', so "3/12" becomes "3".
        static string Vorn(string s) => s.Split('/')[0];
        // With no title, the file name without its extension is shown.
        if (string.IsNullOrWhiteSpace(Titel))
            return System.IO.Path.GetFileNameWithoutExtension(Name);
        if (!string.IsNullOrWhiteSpace(StueckNr))
        {
            var stueck = Vorn(StueckNr);
            // With StueckNr "3/12", CdNr "2/2" and mitCd true, the text is "2·3   " followed by
            // the title. Without a track number, only the title is shown.
            if (mitCd && !string.IsNullOrWhiteSpace(CdNr)) stueck = Vorn(CdNr) + "·" + stueck;
            return stueck + "   " + Titel;
        }
        return Titel;
    }

    public string Cd => string.IsNullOrWhiteSpace(CdNr) ? null : CdNr.Split('/')[0];
    /// <summary>
    /// Without an album, the name of the containing folder is used: Pfad "/music/Live/a.flac" gives
    /// "Live". "—" appears when that name is empty.
    /// </summary>
    public string Gruppe => string.IsNullOrWhiteSpace(Album)
        ? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Pfad) ?? "") is { Length: > 0 } o ? o : "—"
        : Album;

    public static Posten Aus(System.Text.Json.JsonElement j)
    {
        return new Posten
        {
            Index = Zahl("index") ?? 0,
            Pfad = Zeile("pfad") ?? "",
            Name = Zeile("name") ?? "",
            Absicht = Zeile("absicht") ?? "",
            AbsichtText = Zeile("absichtText") ?? "",
            Bemerkung = Zeile("bemerkung"),
            ErgebnisPfad = Zeile("ergebnisPfad"),
            Album = Zeile("album"),
            Titel = Zeile("titel"),
            StueckNr = Zeile("stueckNr"),
            CdNr = Zeile("cdNr"),
        };

        string Zeile(string k) =>
            j.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                ? e.GetString() : null;
        // A number that is not a whole Int32, such as 1.5, makes GetInt32 throw. A missing index
        // becomes 0.
        int? Zahl(string k) =>
            j.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number
                ? e.GetInt32() : null;
    }
}
