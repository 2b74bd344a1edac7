/*
 * Loads display texts once, in the static constructor, from embedded key/value tables chosen by
 * language. The "linux" table is loaded after the main one and overwrites duplicate keys. T
 * returns a text or its key, and the overload fills printf-style placeholders, formatting numbers
 * with Kultur.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Cysalix.Converter;

/// <summary>
/// Die Anzeigetexte, aus eingebetteten <c>.strings</c>-Tabellen.
/// </summary>
internal static class Texte
{
	private static readonly Dictionary<string, string> tabelle = new();
	/// <summary>
	/// Matches lines of the form "key" = "value"; and allows escaped characters inside the quotes;
	/// any other line is skipped.
	/// </summary>
	private static readonly Regex Eintrag = new(
		@"^\s*""((?:[^""\\]|\\.)*)""\s*=\s*""((?:[^""\\]|\\.)*)""\s*;",
		RegexOptions.Multiline);

	public static readonly CultureInfo Kultur;
	public static string Sprache { get; }

	static Texte()
	{
		Sprache = WaehleSprache();
		Kultur = BaueKultur();
		Lade($"texte.{Sprache}");
		// Ohne Liste bliebe auf Linux nur der Schlüsselname stehen.
		Lade($"linux.{Sprache}");
	}

	private static string WaehleSprache()
	{
		// The first variable that is set and is not "C" decides. For example LANG=de_DE.UTF-8
		// gives "de", while "en_US" or "fr" gives "en"; with none set the result is "de".
		foreach (var n in new[] { "CYSALIX_SPRACHE", "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
		{
			var w = Environment.GetEnvironmentVariable(n);
			if (string.IsNullOrWhiteSpace(w) || w == "C" || w.StartsWith("C.")) continue;
			return w.StartsWith("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
		}
		return "de";
	}

	private static void Lade(string name)
	{
		using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
		// A missing resource is skipped, and its keys then show as plain key names.
		if (s == null) return;
		using var r = new StreamReader(s, System.Text.Encoding.UTF8);
		foreach (Match m in Eintrag.Matches(r.ReadToEnd()))
			tabelle[Entschaerfe(m.Groups[1].Value)] = Entschaerfe(m.Groups[2].Value);
	}

	/// <summary>Die Strings-Datei schreibt Anführungszeichen im Text als <c>\"</c>; der Text selbst kann
	/// Zeilenumbrüche enthalten. Auf der Platte bleibt Quelltext, er wird zur Laufzeit entschärft.</summary>
	private static string Entschaerfe(string s) => Regex.Replace(s, @"\\([""n\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

	/// <summary>Fehlt ein Text, zeigt das Fenster den Schlüsselnamen; das fällt auf und lässt nichts leer (#130).</summary>
	public static string T(string schluessel) => tabelle.TryGetValue(schluessel, out var t) ? t : schluessel;

	/// <summary>
	/// Dazu <c>String(format:)</c> in Swift (#103): eine <c>.strings</c> hält <c>%@</c>, <c>%d</c>, <c>%f</c> und
	/// die <c>%N$@</c>-Zählung.
	/// </summary>
	public static string T(string schluessel, params object?[] werte)
	{
		string s = T(schluessel);
		int naechster = 0;
		return Regex.Replace(s, @"%%|%(?:(\d+)\$)?(\.\d+)?([@dfis])", m =>
		{
			if (m.Value == "%%") return "%";
			// "%2$@" takes value index 1, while unnumbered placeholders use a running counter. A
			// placeholder without a matching value stays as written.
			int i = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : naechster++;
			if (i < 0 || i >= werte.Length) return m.Value;
			var w = werte[i];
			if (m.Groups[3].Value == "f" && w is IFormattable zahl)
			{
				// Without a precision, six decimals are used as in printf; in German "%.2f" with
				// 432.5 gives "432,50".
				var stellen = m.Groups[2].Success ? m.Groups[2].Value.TrimStart('.') : "6";
				return zahl.ToString("F" + stellen, Kultur);
			}
			// A value that is not formattable uses ToString, and null becomes empty.
			return (w as IFormattable)?.ToString(null, Kultur) ?? w?.ToString() ?? "";
		});
	}

	private static CultureInfo BaueKultur()
	{
		// Deutsch rechnet mit Komma, Englisch mit Punkt.
		var k = (CultureInfo)CultureInfo.InvariantCulture.Clone();
		// Only the decimal and group separators change; everything else stays invariant.
		if (Sprache == "de")
		{
			k.NumberFormat.NumberDecimalSeparator = ",";
			k.NumberFormat.NumberGroupSeparator = ".";
		}
		return k;
	}
}
