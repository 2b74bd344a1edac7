/*
 * Stand-in for the helper program cysalix-converter-dienst, which is not part of this repository.
 * It reads one JSON command a line on stdin and writes one JSON event a line on stdout, as the
 * window's Dienst class expects. Tags are read with TagLibSharp, audio is retuned with Debian's
 * sox (pitch effect, 1200·log2(a4/440) cents), and the report is a plain-text file in the temp
 * folder. Sources count as standard pitch A4 = 440 Hz.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cysalix.Dienst;

internal sealed record Ziel(string id, string name, double a4Hz, string erklaerung, bool hervorgehoben);

/// <summary>Eine Datei des letzten Probelaufs und was mit ihr geschah.</summary>
internal sealed class Eintrag
{
	public int Index;
	public string Pfad = "", Name = "", Absicht = "";
	public string? Bemerkung, ErgebnisPfad, Album, Titel, StueckNr, CdNr;
}

internal static class Programm
{
	private static readonly Ziel[] Ziele =
	[
		new("432", "432", 432.0, "A4 = 432 Hz", true),
		new("528", "528", 444.0, "A4 = 444 Hz", true),
		new("174", "174", 437.1, "A4 = 437,1 Hz", false),
		new("440", "440", 440.0, "A4 = 440 Hz", false),
	];
	private static readonly string[] Endungen = [".flac", ".wav", ".aif", ".aiff", ".mp3"];
	private static readonly bool Deutsch = (Environment.GetEnvironmentVariable("LANGUAGE") ?? "de").StartsWith("de");

	private static readonly object sperre = new();
	private static readonly List<Eintrag> liste = new();
	private static Ziel ziel = Ziele[0];
	private static Task? arbeit;
	private static volatile bool anhalten;
	private static Process? sox;
	private static string? teilDatei;

	private static int Main()
	{
		Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
		Schreibe(new { art = "bereit", fassung = typeof(Programm).Assembly.GetName().Version?.ToString(3) });
		while (Console.In.ReadLine() is { } zeile)
		{
			JsonElement j;
			try { using var d = JsonDocument.Parse(zeile); j = d.RootElement.Clone(); }
			catch (JsonException) { continue; }
			var befehl = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("befehl", out var b) ? b.GetString() : null;
			switch (befehl)
			{
				case "ziele":
					Schreibe(new { art = "ziele", ziele = Ziele });
					break;
				case "probelauf" or "umwandeln" when arbeit is { IsCompleted: false }:
					Schreibe(new { art = "fehler", text = "Es laeuft schon etwas." });
					break;
				case "probelauf":
					var pfade = j.TryGetProperty("pfade", out var p) && p.ValueKind == JsonValueKind.Array
						? p.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToArray() : [];
					var id = j.TryGetProperty("ziel", out var z) ? z.GetString() : null;
					ziel = Ziele.FirstOrDefault(x => x.id == id) ?? Ziele[0];
					anhalten = false;
					arbeit = Task.Run(() => Probelauf(pfade));
					break;
				case "umwandeln":
					anhalten = false;
					arbeit = Task.Run(Umwandeln);
					break;
				case "anhalten":
					anhalten = true;
					break;
				case "bericht":
					Schreibe(new { art = "bericht", pfad = Bericht() });
					break;
				case "ende":
					Ende();
					break;
			}
		}
		Ende();
		return 0;
	}

	private static void Schreibe(object ereignis)
	{
		lock (sperre)
		{
			Console.Out.WriteLine(JsonSerializer.Serialize(ereignis));
			Console.Out.Flush();
		}
	}

	/// <summary>Hält sox an, löscht seine halbe Datei und beendet den Dienst sofort.</summary>
	private static void Ende()
	{
		lock (sperre)
		{
			try { if (sox is { HasExited: false }) { sox.Kill(); sox.WaitForExit(2000); } } catch { }
			try { if (teilDatei != null) File.Delete(teilDatei); } catch { }
			Environment.Exit(0);
		}
	}

	private static bool Musik(string pfad) => Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant());

	private static string Ergebnis(string pfad, string zusatz = "") => Path.Combine(Path.GetDirectoryName(pfad) ?? "",
		$"{Path.GetFileNameWithoutExtension(pfad)} ({ziel.id} Hz){zusatz}{Path.GetExtension(pfad)}");

	private static void Sammle(string ordner, List<(string, bool)> dateien)
	{
		string[] inhalt;
		try { inhalt = Directory.GetFileSystemEntries(ordner); }
		catch (Exception e) when (e is UnauthorizedAccessException or IOException)
		{
			Schreibe(new { art = "fehler", text = "keinZugriff", name = Path.GetFileName(ordner.TrimEnd('/')) });
			return;
		}
		foreach (var e in inhalt.Order(StringComparer.Ordinal))
			if (Directory.Exists(e)) Sammle(e, dateien);
			else if (Musik(e)) dateien.Add((e, false));
	}

	private static void Probelauf(string[] pfade)
	{
		var dateien = new List<(string pfad, bool direkt)>();
		foreach (var p in pfade)
			if (Directory.Exists(p)) Sammle(p, dateien);
			else dateien.Add((p, true));
		lock (liste) liste.Clear();
		for (int i = 0; i < dateien.Count && !anhalten; i++)
		{
			Schreibe(new { art = "stand", nummer = i + 1, von = dateien.Count });
			var e = Pruefe(i, dateien[i].pfad, dateien[i].direkt);
			lock (liste) liste.Add(e);
			Schreibe(new
			{
				art = "posten",
				posten = new
				{
					index = e.Index, pfad = e.Pfad, name = e.Name, absicht = e.Absicht, absichtText = Wort(e.Absicht),
					bemerkung = e.Bemerkung, ergebnisPfad = e.ErgebnisPfad, album = e.Album, titel = e.Titel,
					stueckNr = e.StueckNr, cdNr = e.CdNr,
				},
			});
		}
		Schreibe(new { art = "probelaufFertig" });
	}

	private static Eintrag Pruefe(int index, string pfad, bool direkt)
	{
		var e = new Eintrag { Index = index, Pfad = pfad, Name = Path.GetFileName(pfad) };
		if (!Musik(pfad)) { e.Absicht = "formatUnbekannt"; return e; }
		try
		{
			using var datei = TagLib.File.Create(pfad);
			var t = datei.Tag;
			e.Album = string.IsNullOrWhiteSpace(t.Album) ? null : t.Album;
			e.Titel = string.IsNullOrWhiteSpace(t.Title) ? null : t.Title;
			e.StueckNr = t.Track > 0 ? $"{t.Track}/{t.TrackCount}" : null;
			e.CdNr = t.Disc > 0 ? $"{t.Disc}/{t.DiscCount}" : null;
		}
		catch (Exception x)
		{
			e.Absicht = "fehler";
			e.Bemerkung = x.Message;
			return e;
		}
		e.Absicht = Regex.IsMatch(Path.GetFileNameWithoutExtension(pfad), @" \(\d+(?:[.,]\d+)? Hz\)") ? "bereitsUmgestimmt"
			: ziel.a4Hz == 440 ? "schonAmZiel"
			: File.Exists(Ergebnis(pfad)) ? "zielVorhanden"
			: "umrechnen";
		return e;
	}

	private static void Umwandeln()
	{
		Eintrag[] arbeitsliste;
		lock (liste) arbeitsliste = liste.Where(e => e.Absicht == "umrechnen").ToArray();
		var cent = (1200 * Math.Log2(ziel.a4Hz / 440)).ToString("0.###", CultureInfo.InvariantCulture);
		bool angehalten = false;
		foreach (var e in arbeitsliste)
		{
			if (anhalten) { angehalten = true; break; }
			Schreibe(new { art = "beginnt", index = e.Index });
			var teil = Ergebnis(e.Pfad, ".teil");
			string? fehler = Sox(e.Index, e.Pfad, teil, cent);
			if (fehler == null)
			{
				File.Move(teil, Ergebnis(e.Pfad), true);
				e.ErgebnisPfad = Ergebnis(e.Pfad);
			}
			else
			{
				try { File.Delete(teil); } catch { }
				e.Absicht = "fehler";
				e.Bemerkung = fehler;
			}
			Schreibe(new { art = "beendet", posten = new { index = e.Index, absicht = e.Absicht, ergebnisPfad = e.ErgebnisPfad, bemerkung = e.Bemerkung } });
		}
		Schreibe(new { art = "umwandelnFertig", bericht = Bericht(), angehalten });
	}

	/// <summary>Rechnet eine Datei mit sox um und meldet den Fortschritt; gibt null oder den Grund des Fehlers.</summary>
	private static string? Sox(int index, string quelle, string teil, string cent)
	{
		var si = new ProcessStartInfo("sox") { RedirectStandardError = true, UseShellExecute = false };
		foreach (var a in new[] { "-S", "-G", quelle, teil, "pitch", cent }) si.ArgumentList.Add(a);
		Process p;
		lock (sperre)
		{
			try { p = Process.Start(si)!; }
			catch (Exception x) { return x.Message; }
			sox = p;
			teilDatei = teil;
		}
		var zeile = new StringBuilder();
		var letzte = new StringBuilder();
		double gemeldet = 0;
		int c;
		while ((c = p.StandardError.Read()) >= 0)
		{
			if (c != '\r' && c != '\n') { zeile.Append((char)c); continue; }
			var m = Regex.Match(zeile.ToString(), @"In:(\d+(?:\.\d+)?)%");
			if (m.Success && double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 100 is var wert && wert - gemeldet >= 0.01)
			{
				gemeldet = wert;
				Schreibe(new { art = "teil", index, wert = Math.Min(wert, 1) });
			}
			else if (zeile.Length > 0 && !m.Success) letzte.Clear().Append(zeile);
			zeile.Clear();
		}
		p.WaitForExit();
		lock (sperre) { sox = null; teilDatei = null; }
		return p.ExitCode == 0 && File.Exists(teil) ? null : $"sox: {letzte}".Trim();
	}

	/// <summary>Schreibt den Bericht der jetzigen Liste als Textdatei und gibt ihren Pfad.</summary>
	private static string Bericht()
	{
		var b = new StringBuilder();
		b.AppendLine($"CYSALIX Converter – {(Deutsch ? "Bericht" : "Report")} {DateTime.Now:yyyy-MM-dd HH:mm}");
		b.AppendLine($"{(Deutsch ? "Ziel" : "Target")}: {ziel.name} Hz ({ziel.erklaerung})");
		b.AppendLine();
		lock (liste)
			foreach (var e in liste)
			{
				var geschehen = e.ErgebnisPfad != null ? (Deutsch ? "umgestimmt" : "retuned") : Wort(e.Absicht);
				b.AppendLine($"{e.Name}\t{geschehen}\t{e.ErgebnisPfad ?? e.Bemerkung ?? ""}".TrimEnd());
			}
		var pfad = Path.Combine(Path.GetTempPath(), $"cysalix-converter-bericht-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
		File.WriteAllText(pfad, b.ToString());
		return pfad;
	}

	private static string Wort(string absicht) => (absicht, Deutsch) switch
	{
		("umrechnen", true) => "umzurechnen",
		("umrechnen", false) => "to convert",
		("schonAmZiel", true) => "schon am Ziel",
		("schonAmZiel", false) => "already at target",
		("bereitsUmgestimmt", true) => "bereits umgestimmt",
		("bereitsUmgestimmt", false) => "already retuned",
		("zielVorhanden", true) => "Ziel schon vorhanden",
		("zielVorhanden", false) => "target exists",
		("formatUnbekannt", true) => "Format unbekannt",
		("formatUnbekannt", false) => "unknown format",
		(_, true) => "Fehler",
		_ => "error",
	};
}
