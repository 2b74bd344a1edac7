/*
 * Checks the German and English text tables against each other and against the converter sources,
 * and checks how Texte.T fills placeholders. Tabelle reads lines of the form "key" = "value";
 * where the value may contain escaped characters. Platzhalter lists the printf-style placeholders
 * in order, so both languages must use the same placeholders in the same order.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Cysalix.Converter.Tests;

public class TexteTests
{
	private static Dictionary<string, string> Tabelle(string sprache)
	{
		var d = new Dictionary<string, string>();
		var text = File.ReadAllText(Path.Combine(Hilfen.Wurzel, "src", "Texte", "texte." + sprache));
		foreach (Match m in Regex.Matches(text, @"^""([^""]+)"" = ""((?:[^""\\]|\\.)*)"";", RegexOptions.Multiline))
			d[m.Groups[1].Value] = m.Groups[2].Value;
		return d;
	}

	private static string Platzhalter(string s) =>
		string.Join(" ", Regex.Matches(s, @"%(?:\d+\$)?(?:\.\d+)?[@dfis%]").Select(m => m.Value));

	[Fact]
	public void JederSchluesselDesQuelltextsStehtInBeidenTabellenMitGleichenPlatzhaltern()
	{
		var de = Tabelle("de");
		var en = Tabelle("en");
		Assert.Equal(de.Keys.Order(), en.Keys.Order());
		foreach (var (k, v) in de)
			Assert.True(Platzhalter(v) == Platzhalter(en[k]), k);
		// Jedes Zeichenkettenliteral, das wie ein Schlüssel aus einer der Gruppen aussieht, muss es geben.
		var gruppen = de.Keys.Select(k => k.Split('.')[0]).ToHashSet();
		var quellen = Directory.GetFiles(Path.Combine(Hilfen.Wurzel, "src", "Converter"), "*.cs");
		// Every string literal shaped like group.key whose group appears in the table must be a
		// defined key. More than 60 hits shows that the scan really finds literals.
		var benutzt = quellen.SelectMany(q => Regex.Matches(File.ReadAllText(q), @"""([a-z]+)\.([A-Za-z.]+)""")
			.Where(m => gruppen.Contains(m.Groups[1].Value)).Select(m => m.Groups[1].Value + "." + m.Groups[2].Value)).ToHashSet();
		Assert.True(benutzt.Count > 60);
		Assert.Equal("", string.Join(" ", benutzt.Where(k => !de.ContainsKey(k))));
	}

	[Fact]
	public void DieTabelleIstEingebettetUndFuelltPlatzhalter()
	{
		Assert.Equal("Deine Musik klingt jetzt in 432 Hz.", Texte.T("feier.untertitel", "432"));
		Assert.Equal("Prüfe 3 von 12 …", Texte.T("stand.messen", 3, 12));
		// An unknown key comes back unchanged, and its argument is ignored.
		Assert.Equal("gibt.es.nicht", Texte.T("gibt.es.nicht", 1));
	}

	[Fact]
	public void FormatNimmtZaehlungGenauigkeitUndDeutschesKomma()
	{
		// Reaches the private table by reflection to add a test key. This changes the shared table
		// for the whole test process.
		var tabelle = (Dictionary<string, string>)typeof(Texte)
			.GetField("tabelle", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
		tabelle["probe.format"] = "%2$@ %1$@";
		Assert.Equal("b a", Texte.T("probe.format", "a", "b"));
		tabelle["probe.format"] = "%.2f %f %d%% %@ %@";
		// %.2f gives two decimals with a German comma and %f gives six. %% is a literal percent
		// sign, a null %@ gives an empty string, and a %@ with no argument left stays as written.
		Assert.Equal("432,50 1,000000 7%  %@", Texte.T("probe.format", 432.5, 1.0, 7, null));
	}
}
