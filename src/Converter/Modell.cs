/*
 * Keeps the window's state and updates it from JSON events sent by the service. Verarbeite reads
 * each event's "art" field and branches on it. List, target and status events raise Geaendert so
 * the whole view redraws. Per-item progress events ("beginnt", "teil", "beendet") raise only
 * ZeileGeaendert for the affected item. MessungBeginnt is called before a scan and LaufBeginnt
 * before a conversion; the Beginn time set by LaufBeginnt feeds RestMinuten and Dauer.
 */
using System.Text.Json;

namespace Cysalix.Converter;

/// <summary>
/// Der Stand des Fensters, gespeist aus den Ereignissen des Dienstes.
/// </summary>
internal sealed class Modell
{
	/// <summary>
	/// Each item sits at the list position given by its Index; "posten" events fill any gap with
	/// placeholder items so this holds.
	/// </summary>
	public readonly List<Posten> Posten = new();
	public Lage Lage = Lage.Leer;
	public string? Bericht;
	public string? Hinweis;

	/// <summary>Zielfrequenz und hervorgehoben von jedem Ziel, aus dem Stand des Dienstes.</summary>
	public List<Ziel> Ziele = new() { new("432", "432", 432, "", true), new("528", "528", 444, "", true) };
	public string ZielId = "432";

	public string[] Quellen = Array.Empty<string>();

	/// <summary>
	/// Scan counter, reset to 0 by MessungBeginnt and set from "stand" events that carry "nummer"
	/// and "von".
	/// </summary>
	public int MessNr, MessVon;

	/// <summary>
	/// Set by LaufBeginnt and by "stand" events whose text is "aussteuerung"; cleared as soon as an
	/// item starts or reports progress.
	/// </summary>
	public bool Aussteuerung;
	public double Aussteuerungsanteil;

	/// <summary>Anhalten hält am nächsten Posten an, der Dienst sagt es zurück (#132).</summary>
	public bool HaeltAn, Angehalten;

	public event Action? Geaendert;
	public event Action<Posten>? ZeileGeaendert;

	public void Geaendert_Ausloesen() => Geaendert?.Invoke();

	/// <summary>
	/// If ZielId matches no target, the first one is used; a "ziele" event never replaces the list
	/// with an empty one.
	/// </summary>
	public Ziel AktuellesZiel => Ziele.FirstOrDefault(z => z.Id == ZielId) ?? Ziele[0];

	public DateTime Beginn;
	public TimeSpan Dauer;

	/// <summary>
	/// A single source yields its own last path segment, and several yield the parent folder of the
	/// first. For example "/musik/a/" gives "a", and "/musik/a" plus another gives "musik". TrimEnd
	/// stops a trailing slash from producing an empty name.
	/// </summary>
	public string Ordnername => Quellen.Length switch
	{
		0 => "",
		1 => Path.GetFileName(Quellen[0].TrimEnd('/')),
		_ => Path.GetFileName(Path.GetDirectoryName(Quellen[0].TrimEnd('/')) ?? ""),
	};

	/// <summary>Nur umzurechnende Stücke zählen, nicht die schon passenden.</summary>
	public int Umzurechnen => Posten.Count(p => p.Absicht == "umrechnen");
	/// <summary>
	/// Broken items count as done, so this can exceed Umgestimmt.
	/// </summary>
	public int Erledigt => Posten.Count(p =>
		p.Schritt == Schritt.Fertig || p.Schritt == Schritt.Fehler);
	public int Umgestimmt => Posten.Count(p => p.Schritt == Schritt.Fertig);
	public int PasstenSchon => Posten.Count(p =>
		p.Absicht == "schonAmZiel" || p.Absicht == "bereitsUmgestimmt");
	public int Alben => Posten.Where(p => p.Schritt == Schritt.Fertig).Select(p => p.Gruppe).Distinct().Count();

	/// <summary>
	/// Mean progress over items to convert: a running item adds its Teil, and finished or broken
	/// items add 1. With 4 such items, one finished and one at 0.5, this gives 1.5 / 4 = 0.375.
	/// </summary>
	public double Gesamtanteil
	{
		get
		{
			int n = Umzurechnen;
			return n == 0 ? 0
				: Math.Clamp(Posten.Where(p => p.Absicht == "umrechnen").Sum(p => p.Schritt switch
				{
					Schritt.Laeuft => p.Teil,
					Schritt.Fertig or Schritt.Fehler => 1.0,
					_ => 0.0,
				}) / n, 0, 1);
		}
	}

	public int? RestMinuten
	{
		get
		{
			double a = Gesamtanteil;
			// Extrapolates linearly from elapsed time: 10 minutes at a = 0.25 gives 10 × 0.75 /
			// 0.25 = 30. Below 3% no estimate is given.
			return a < 0.03 ? null : (int)Math.Ceiling((DateTime.Now - Beginn).TotalMinutes * (1 - a) / a);
		}
	}

	/// <summary>
	/// Wendet ein Ereignis des Dienstes an.
	/// </summary>
	public void Verarbeite(JsonElement m)
	{
		// An event without "art" matches no branch and changes nothing.
		string a = m.TryGetProperty("art", out var art) ? art.GetString() ?? "" : "";

		if (a == "ziele")
		{
			var liste = new List<Ziel>();
			foreach (var z in m.GetProperty("ziele").EnumerateArray())
				liste.Add(new(z.GetProperty("id").GetString() ?? "",
					z.GetProperty("name").GetString() ?? "", z.GetProperty("a4Hz").GetDouble(),
					z.GetProperty("erklaerung").GetString() ?? "",
					z.GetProperty("hervorgehoben").GetBoolean()));
			// An empty list keeps the previous targets.
			if (liste.Count > 0) Ziele = liste;
			Geaendert?.Invoke();
			return;
		}

		if (a == "stand")
		{
			if (m.TryGetProperty("text", out var st) && st.GetString() == "aussteuerung")
			{
				Aussteuerung = true;
				Aussteuerungsanteil = m.TryGetProperty("anteil", out var an) ? an.GetDouble() : 0;
			}
			else if (m.TryGetProperty("nummer", out var nr))
			{
				MessNr = nr.GetInt32();
				MessVon = m.GetProperty("von").GetInt32();
			}
			Geaendert?.Invoke();
			return;
		}

		if (a == "posten")
		{
			var neu = Cysalix.Converter.Posten.Aus(m.GetProperty("posten"));
			// Items may arrive out of order. With Count 2 and Index 4, placeholders 2, 3 and 4 are
			// added, then 4 is replaced.
			while (Posten.Count <= neu.Index)
				Posten.Add(new Posten { Index = Posten.Count });
			Posten[neu.Index] = neu;
			Geaendert?.Invoke();
			return;
		}

		if (a == "probelaufFertig")
		{
			Lage = Posten.Count == 0 ? Lage.Leer : Lage.Liste;
			if (Posten.Count == 0 && Hinweis == null)
				Hinweis = Texte.T("liste.leer");
			Geaendert?.Invoke();
			return;
		}

		if (a == "beginnt")
		{
			// Progress for an unknown index is ignored without raising any event.
			var p = Bei(m.GetProperty("index").GetInt32());
			if (p == null) return;
			Aussteuerung = false;
			p.Schritt = Schritt.Laeuft;
			p.Teil = 0;
			ZeileGeaendert?.Invoke(p);
		}
		else if (a == "teil")
		{
			var p = Bei(m.GetProperty("index").GetInt32());
			if (p == null) return;
			Aussteuerung = false;
			p.Schritt = Schritt.Laeuft;
			p.Teil = Math.Clamp(m.GetProperty("wert").GetDouble(), 0, 1);
			ZeileGeaendert?.Invoke(p);
		}
		else if (a == "beendet")
		{
			var p = Cysalix.Converter.Posten.Aus(m.GetProperty("posten"));
			var eigene = Bei(p.Index);
			if (eigene == null) return;
			eigene.ErgebnisPfad = p.ErgebnisPfad;
			eigene.Bemerkung = p.Bemerkung;
			// Only the result path and remark are taken from the event. The item counts as broken
			// if its Absicht is "fehler" or it has no result path.
			eigene.Schritt = p.Absicht == "fehler" || p.ErgebnisPfad == null ? Schritt.Fehler : Schritt.Fertig;
			eigene.Teil = 1;
			ZeileGeaendert?.Invoke(eigene);
		}
		else if (a == "umwandelnFertig")
		{
			Bericht = m.TryGetProperty("bericht", out var ber) ? ber.GetString() : null;
			Angehalten = m.TryGetProperty("angehalten", out var ang) && ang.GetBoolean();
			// Items still marked running when the run ends, for example after stopping, go back to
			// waiting.
			foreach (var p in Posten.Where(x => x.Schritt == Schritt.Laeuft))
				p.Schritt = Schritt.Wartet;
			Dauer = DateTime.Now - Beginn;
			HaeltAn = false;
			Lage = Lage.Fertig;
			Geaendert?.Invoke();
		}
		else if (a == "bericht")
		{
			// Without "pfad" the previous report is kept.
			Bericht = m.TryGetProperty("pfad", out var ber) ? ber.GetString() : Bericht;
			Geaendert?.Invoke();
		}
		else if (a == "fehler")
		{
			string? t = m.TryGetProperty("text", out var te) ? te.GetString() : null;
			if (t == "keinZugriff")
				Hinweis = Texte.T("stand.keinZugriff", m.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "");
			else if (t == "Es laeuft schon etwas.")
			{
				// This service message is matched literally; running items return to waiting and a
				// running view falls back to the list.
				foreach (var z in Posten.Where(x => x.Schritt == Schritt.Wartet || x.Schritt == Schritt.Laeuft))
					z.Schritt = Schritt.Wartet;
				if (Lage == Lage.Laeuft) Lage = Lage.Liste;
			}
			Geaendert?.Invoke();
		}
	}

	private Posten? Bei(int i) => i >= 0 && i < Posten.Count ? Posten[i] : null;

	public void LaufBeginnt()
	{
		foreach (var p in Posten)
		{
			// Items that need no conversion are marked Bleibt, so only the "umrechnen" ones wait.
			p.Schritt = p.Absicht == "umrechnen"
				? Schritt.Wartet : Schritt.Bleibt;
			p.Teil = 0;
		}
		Beginn = DateTime.Now;
		Aussteuerung = true;
		Aussteuerungsanteil = 0;
		HaeltAn = false;
		Angehalten = false;
		Lage = Lage.Laeuft;
		Geaendert?.Invoke();
	}

	public void MessungBeginnt(string[] quellen)
	{
		Quellen = quellen;
		Posten.Clear();
		Hinweis = null;
		Bericht = null;
		MessNr = MessVon = 0;
		HaeltAn = false;
		Lage = Lage.Misst;
		Geaendert?.Invoke();
	}

	public void Zuruecksetzen()
	{
		Posten.Clear();
		Quellen = Array.Empty<string>();
		Hinweis = null;
		Lage = Lage.Leer;
		Geaendert?.Invoke();
	}
}
