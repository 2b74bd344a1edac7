/*
 * Feeds Modell hand-written helper events through Verarbeite, with no window or helper involved,
 * and checks the resulting state: targets, probe counters, list entries, the step of each entry,
 * hints, derived totals, and how single entries are read. MitPosten builds the usual starting
 * point, a model whose entries have indexes 0, 1, … and the given Absicht values.
 */
using System.Text.Json;

namespace Cysalix.Converter.Tests;

public class ModellTests
{
	/// <summary>
	/// Clone gives an element that no longer depends on the parsed document.
	/// </summary>
	private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

	private static Modell MitPosten(params string[] absichten)
	{
		var m = new Modell();
		for (int i = 0; i < absichten.Length; i++)
			m.Verarbeite(J("{\"art\":\"posten\",\"posten\":{\"index\":" + i + ",\"pfad\":\"/m/a/" + i + ".flac\",\"absicht\":\"" + absichten[i] + "\"}}"));
		return m;
	}

	[Fact]
	public void ZieleUndStandUndPostenAusserDerReihe()
	{
		var m = new Modell();
		m.Verarbeite(J("""{"art":"ziele","ziele":[{"id":"174","name":"174","a4Hz":437.1,"erklaerung":"","hervorgehoben":false}]}"""));
		Assert.Equal("174", Assert.Single(m.Ziele).Id);
		// An empty target list leaves the previous list in place.
		m.Verarbeite(J("""{"art":"ziele","ziele":[]}"""));
		Assert.Equal("174", Assert.Single(m.Ziele).Id);
		// Eine unbekannte ZielId fällt auf das erste Ziel.
		Assert.Equal("174", m.AktuellesZiel.Id);

		m.Verarbeite(J("""{"art":"stand","nummer":3,"von":12}"""));
		Assert.Equal((3, 12), (m.MessNr, m.MessVon));
		// A stand event carrying text "aussteuerung" sets the level flag and its fraction instead
		// of the counters.
		m.Verarbeite(J("""{"art":"stand","text":"aussteuerung","anteil":0.4}"""));
		Assert.True(m.Aussteuerung);
		Assert.Equal(0.4, m.Aussteuerungsanteil);

		// An entry with index 2 arriving first pads the list, so that Posten[i].Index equals i. A
		// later entry for index 0 fills that slot in place, and the count stays 3.
		m.Verarbeite(J("""{"art":"posten","posten":{"index":2,"name":"c.flac"}}"""));
		Assert.Equal(new[] { 0, 1, 2 }, m.Posten.Select(p => p.Index));
		Assert.Equal("c.flac", m.Posten[2].Name);
		m.Verarbeite(J("""{"art":"posten","posten":{"index":0,"name":"a.flac"}}"""));
		Assert.Equal(3, m.Posten.Count);
		Assert.Equal("a.flac", m.Posten[0].Name);

		// Ohne "art" ändert sich nichts.
		int geaendert = 0;
		m.Geaendert += () => geaendert++;
		m.Verarbeite(J("""{"text":"x"}"""));
		Assert.Equal(0, geaendert);
	}

	[Fact]
	public void ProbelaufFertigOhnePostenGibtLeerMitHinweis()
	{
		var m = new Modell { Lage = Lage.Misst };
		// A finished probe with no entries gives Leer and the liste.leer hint. An existing hint is
		// kept instead, and with entries the result is Liste with the hint cleared.
		m.Verarbeite(J("""{"art":"probelaufFertig"}"""));
		Assert.Equal(Lage.Leer, m.Lage);
		Assert.Equal(Texte.T("liste.leer"), m.Hinweis);

		var k = new Modell { Lage = Lage.Misst, Hinweis = "alt" };
		k.Verarbeite(J("""{"art":"probelaufFertig"}"""));
		Assert.Equal("alt", k.Hinweis);

		var n = MitPosten("umrechnen");
		n.Verarbeite(J("""{"art":"probelaufFertig"}"""));
		Assert.Equal(Lage.Liste, n.Lage);
		Assert.Null(n.Hinweis);
	}

	[Fact]
	public void FortschrittJePostenUndEndeNachDemAnhalten()
	{
		var m = MitPosten("umrechnen", "umrechnen", "schonAmZiel");
		m.LaufBeginnt();
		// LaufBeginnt marks only the entries to convert as Wartet; the others become Bleibt.
		Assert.Equal(new[] { Schritt.Wartet, Schritt.Wartet, Schritt.Bleibt }, m.Posten.Select(p => p.Schritt));
		Posten? zeile = null;
		m.ZeileGeaendert += p => zeile = p;

		// An index outside the list is ignored and raises no ZeileGeaendert.
		m.Verarbeite(J("""{"art":"beginnt","index":7}"""));
		Assert.Null(zeile);
		// A progress value of 1.7 is capped at 1.0, and the entry moves to Laeuft.
		m.Verarbeite(J("""{"art":"teil","index":0,"wert":1.7}"""));
		Assert.Same(m.Posten[0], zeile);
		Assert.Equal((Schritt.Laeuft, 1.0), (m.Posten[0].Schritt, m.Posten[0].Teil));
		Assert.False(m.Aussteuerung);

		// An entry becomes Fertig only with a result path and an absicht other than fehler. A
		// missing path or absicht fehler gives Fehler, even if a path is present.
		m.Verarbeite(J("""{"art":"beendet","posten":{"index":0,"absicht":"umrechnen","bemerkung":"ohne Datei"}}"""));
		Assert.Equal(Schritt.Fehler, m.Posten[0].Schritt);
		Assert.Equal("ohne Datei", m.Posten[0].Bemerkung);
		m.Verarbeite(J("""{"art":"beendet","posten":{"index":0,"absicht":"fehler","ergebnisPfad":"/m/x.flac"}}"""));
		Assert.Equal(Schritt.Fehler, m.Posten[0].Schritt);
		m.Verarbeite(J("""{"art":"beendet","posten":{"index":0,"absicht":"umrechnen","ergebnisPfad":"/m/x.flac"}}"""));
		Assert.Equal(Schritt.Fertig, m.Posten[0].Schritt);

		// Entry 1 has begun when the stopped run ends, so it goes back to Wartet rather than
		// failing. Umgestimmt counts only entry 0.
		m.Verarbeite(J("""{"art":"beginnt","index":1}"""));
		m.HaeltAn = true;
		m.Verarbeite(J("""{"art":"umwandelnFertig","angehalten":true,"bericht":"/tmp/b.txt"}"""));
		Assert.Equal(Schritt.Wartet, m.Posten[1].Schritt);
		Assert.True(m.Angehalten);
		Assert.False(m.HaeltAn);
		Assert.Equal(Lage.Fertig, m.Lage);
		Assert.Equal("/tmp/b.txt", m.Bericht);
		Assert.Equal(1, m.Umgestimmt);

		// A bericht event without pfad keeps the earlier report path.
		m.Verarbeite(J("""{"art":"bericht"}"""));
		Assert.Equal("/tmp/b.txt", m.Bericht);
		m.Verarbeite(J("""{"art":"bericht","pfad":"/tmp/c.txt"}"""));
		Assert.Equal("/tmp/c.txt", m.Bericht);
	}

	[Fact]
	public void FehlerKeinZugriffUndEsLaeuftSchonEtwas()
	{
		var m = MitPosten("umrechnen", "umrechnen", "umrechnen");
		// The keinZugriff hint is filled with the reported folder name.
		m.Verarbeite(J("""{"art":"fehler","text":"keinZugriff","name":"Geheim"}"""));
		Assert.Equal(Texte.T("stand.keinZugriff", "Geheim"), m.Hinweis);

		m.LaufBeginnt();
		m.Verarbeite(J("""{"art":"beginnt","index":0}"""));
		m.Verarbeite(J("""{"art":"beendet","posten":{"index":1,"ergebnisPfad":"/m/y.flac"}}"""));
		// The "already running" error undoes a run that never really started. The entry that began
		// goes back to Wartet, the entry that finished stays Fertig, and Lage returns to Liste.
		// When Lage is already Fertig, Lage is left unchanged.
		m.Verarbeite(J("""{"art":"fehler","text":"Es laeuft schon etwas."}"""));
		Assert.Equal(new[] { Schritt.Wartet, Schritt.Fertig, Schritt.Wartet }, m.Posten.Select(p => p.Schritt));
		Assert.Equal(Lage.Liste, m.Lage);

		m.Lage = Lage.Fertig;
		m.Verarbeite(J("""{"art":"fehler","text":"Es laeuft schon etwas."}"""));
		Assert.Equal(Lage.Fertig, m.Lage);
	}

	[Fact]
	public void GesamtanteilUndRestMinuten()
	{
		var m = MitPosten("umrechnen", "umrechnen", "umrechnen", "umrechnen", "schonAmZiel");
		Assert.Equal(0, m.Gesamtanteil);
		Assert.Null(m.RestMinuten);
		m.Posten[0].Schritt = Schritt.Fertig;
		m.Posten[1].Schritt = Schritt.Laeuft;
		m.Posten[1].Teil = 0.5;
		m.Posten[4].Schritt = Schritt.Fertig;
		// Only the four entries to convert count toward the total: (1 + 0.5) / 4 = 0.375. The
		// finished schonAmZiel entry adds nothing.
		Assert.Equal(0.375, m.Gesamtanteil);
		m.Beginn = DateTime.Now - TimeSpan.FromMinutes(2.9);
		// 2,9 × 0,625 / 0,375 = 4,83, aufgerundet 5
		Assert.Equal(5, m.RestMinuten);
		// A model with no entries gives 0 rather than dividing by zero.
		Assert.Equal(0, new Modell().Gesamtanteil);
	}

	[Fact]
	public void OrdnernameNachZahlDerQuellen()
	{
		Assert.Equal("", new Modell().Ordnername);
		// One source gives its own folder name, even with a trailing slash. For two sources the
		// test expects musik, the folder above the first one.
		Assert.Equal("a", new Modell { Quellen = ["/musik/a/"] }.Ordnername);
		Assert.Equal("musik", new Modell { Quellen = ["/musik/a", "/anders/b"] }.Ordnername);
	}

	[Fact]
	public void PostenAusAnzeigeUndGruppe()
	{
		// Fields of the wrong type fall back to defaults: a string index gives 0, a numeric pfad
		// gives "". Without a title, Anzeige shows the name without folder or extension, and a
		// blank album gives the group "—".
		var p = Posten.Aus(J("""{"index":"3","pfad":5,"name":"/x/Lied.flac","titel":null,"album":"  "}"""));
		Assert.Equal((0, "", "", ""), (p.Index, p.Pfad, p.Absicht, p.AbsichtText));
		Assert.Null(p.ErgebnisPfad);
		Assert.Equal("Lied", p.Anzeige(true));
		Assert.Equal("—", p.Gruppe);

		p = Posten.Aus(J("""{"index":4,"pfad":"/musik/Live/a.flac","titel":"Titel","stueckNr":"3/12","cdNr":"2/2"}"""));
		Assert.Equal(4, p.Index);
		// With both numbers, Anzeige(true) shows disc·track, three spaces and the title, taking
		// only the part before each slash. Anzeige(false) drops the disc. Without a track number
		// only the title remains. Gruppe is the folder holding the file until an album is set.
		Assert.Equal("2·3   Titel", p.Anzeige(true));
		Assert.Equal("3   Titel", p.Anzeige(false));
		Assert.Equal("Live", p.Gruppe);
		p.StueckNr = null;
		Assert.Equal("Titel", p.Anzeige(true));
		p.Album = "Ghost";
		Assert.Equal("Ghost", p.Gruppe);
	}
}
