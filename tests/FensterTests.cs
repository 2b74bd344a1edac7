/*
 * Opens a real Hauptfenster without a screen, with the helper program running as a separate
 * process, and checks the window's Modell after calling its Handlungen directly. The window
 * changes only when queued UI jobs run, so every test waits through Warte, which pumps the
 * dispatcher until a condition holds or time runs out. Fenster returns once the helper's targets
 * have arrived, and Liste goes on to run a probe over a fresh folder from Hilfen.Musik so that
 * three entries stand in the list. Each test closes its own windows. One test kills the helper,
 * and another points CYSALIX_CONVERTER_DIENST at a file that cannot be started.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(Cysalix.Converter.Tests.TestApp))]

namespace Cysalix.Converter.Tests;

/// <summary>Derselbe Aufbau ohne Bildschirm wie in der Vorschau.</summary>
public class TestApp
{
	public static AppBuilder BuildAvaloniaApp() => Vorschau.OhneBildschirm();
}

/// <summary>
/// Ein echtes Hauptfenster mit dem Hilfsprogramm neben den Tests; die Handlungen sind, was die Knöpfe auslösen.
/// </summary>
public class FensterTests
{
	/// <summary>
	/// Polls every 20 ms until the deadline, 60 s by default, running queued UI jobs before each
	/// check so that pending updates reach the Modell. After success it runs the jobs once more, so
	/// work queued together with the finishing change is applied too. On timeout it returns false,
	/// and callers wrap it in Assert.True.
	/// </summary>
	private static bool Warte(Func<bool> fertig, int sekunden = 60)
	{
		var ende = DateTime.Now.AddSeconds(sekunden);
		while (DateTime.Now < ende)
		{
			Dispatcher.UIThread.RunJobs();
			if (fertig()) { Dispatcher.UIThread.RunJobs(); return true; }
			Thread.Sleep(20);
		}
		return false;
	}

	private static Hauptfenster Fenster()
	{
		var f = new Hauptfenster();
		f.Show();
		// More than two targets in the list is taken as the sign that the helper has answered;
		// acting earlier would find no targets to choose from.
		Assert.True(Warte(() => f.Modell.Ziele.Count > 2));
		return f;
	}

	/// <summary>Fenster mit der Testmusik, nach dem Probelauf.</summary>
	private static (Hauptfenster f, string musik) Liste()
	{
		var f = Fenster();
		var musik = Hilfen.Musik();
		f.Gewaehlt([musik]);
		f.Handlungen.Probelauf();
		// Waiting for Lage.Liste rather than a fixed count works because the probe run ends in
		// Liste only when at least one entry arrived.
		Assert.True(Warte(() => f.Modell.Lage == Lage.Liste));
		return (f, musik);
	}

	/// <summary>
	/// Imitates dropping a folder: the folder is wrapped as a storage item from the window's own
	/// StorageProvider, then DragEnter and Drop are raised in that order at the same point inside
	/// the window, as a real drag would deliver them.
	/// </summary>
	private static void Fallen(Hauptfenster f, string pfad)
	{
		var daten = new DataObject();
		// Result blocks on the asynchronous lookup, and the ! assumes the folder exists, which
		// holds for the temp folders used here.
		daten.Set(DataFormats.Files, new[] { f.StorageProvider.TryGetFolderFromPathAsync(new Uri(pfad)).Result! });
		foreach (var art in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
			f.DragDrop(new Point(20, 20), art, daten, DragDropEffects.Copy, RawInputModifiers.None);
	}

	[AvaloniaFact]
	public void FallenGelassenerOrdnerGibtImProbelaufJedeDateiMitAbsicht()
	{
		var f = Fenster();
		var musik = Hilfen.Musik();
		Fallen(f, musik);
		Assert.Equal([musik], f.Modell.Quellen);
		f.Handlungen.Probelauf();
		Assert.True(Warte(() => f.Modell.Lage == Lage.Liste));
		// Names are sorted before comparing, so the assertion does not depend on the order in
		// which the helper reports the files.
		Assert.Equal(["drei.mp3", "eins.flac", "zwei.wav"], f.Modell.Posten.Select(p => p.Name).Order());
		Assert.All(f.Modell.Posten, p => Assert.Equal("umrechnen", p.Absicht));
		f.Close();
	}

	[AvaloniaFact]
	public void AnhaltenImProbelaufEndetIhnFrueh()
	{
		var f = Fenster();
		var m = f.Modell;
		f.Gewaehlt([Hilfen.Musik()]);
		f.Handlungen.Probelauf();
		// Anhalten is sent straight after Probelauf, before all three files have been checked, so
		// fewer than three entries shows that the stop was honoured.
		f.Handlungen.Anhalten();
		Assert.True(Warte(() => m.Lage is Lage.Liste or Lage.Leer));
		Assert.True(m.Posten.Count < 3);
		// Der nächste Probelauf beginnt ohne das alte Anhalten.
		f.Handlungen.Probelauf();
		// HaeltAn must already be false the moment the new run starts, not only after the helper
		// answers.
		Assert.False(m.HaeltAn);
		Assert.True(Warte(() => m.Lage == Lage.Liste));
		Assert.Equal(3, m.Posten.Count);
		f.Close();
	}

	[AvaloniaFact]
	public void ZielwechselMitListeProbtNeu()
	{
		var f = Fenster();
		// Without a list, changing the target only records it and the window stays in Leer. With a
		// list, the change starts a new probe (Misst) that rebuilds all three entries for the new
		// target.
		f.Handlungen.ZielWaehlen("174");
		Assert.Equal(Lage.Leer, f.Modell.Lage);
		f.Close();

		var (g, _) = Liste();
		g.Handlungen.ZielWaehlen("440");
		Assert.Equal(Lage.Misst, g.Modell.Lage);
		Assert.True(Warte(() => g.Modell.Lage == Lage.Liste));
		Assert.Equal("440", g.Modell.AktuellesZiel.Id);
		Assert.Equal(3, g.Modell.Posten.Count);
		g.Close();
	}

	[AvaloniaFact]
	public void UmwandelnSchreibtErgebnisseUndBericht()
	{
		var (f, musik) = Liste();
		var m = f.Modell;
		f.Handlungen.Umwandeln();
		// Während des Laufs wird nichts angenommen, was fallen gelassen wird.
		Fallen(f, Path.GetTempPath());
		Assert.Equal([musik], m.Quellen);
		// 120 s, because eins.flac is five minutes long and has to be converted completely.
		Assert.True(Warte(() => m.Lage == Lage.Fertig, 120));
		Assert.False(m.Angehalten);
		Assert.Equal(3, m.Umgestimmt);
		Assert.All(m.Posten, p => Assert.True(File.Exists(p.ErgebnisPfad)));
		Assert.True(File.Exists(m.Bericht));

		// Geöffnet wird mit xdg-open; hier schreibt ein Ersatz den Pfad auf.
		var ersatz = Directory.CreateTempSubdirectory().FullName;
		var mitschrift = Path.Combine(ersatz, "geoeffnet");
		// The fake xdg-open appends its first argument to a transcript file. Putting its folder
		// first in PATH makes the process lookup find it before any real one, and the finally
		// block restores PATH so that later tests are not affected.
		File.WriteAllText(Path.Combine(ersatz, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {mitschrift}\n");
		File.SetUnixFileMode(Path.Combine(ersatz, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
		var pfad = Environment.GetEnvironmentVariable("PATH");
		Environment.SetEnvironmentVariable("PATH", ersatz + ":" + pfad);
		try
		{
			f.Handlungen.BerichtOeffnen();
			Assert.True(Warte(() => File.Exists(mitschrift), 10));
			Assert.Equal(m.Bericht, File.ReadAllText(mitschrift).Trim());
		}
		finally { Environment.SetEnvironmentVariable("PATH", pfad); }

		// Weiter resets the window completely: no entries, no sources, Lage.Leer.
		f.Handlungen.Weiter();
		Assert.Equal((Lage.Leer, 0, 0), (m.Lage, m.Posten.Count, m.Quellen.Length));
		f.Close();
	}

	[AvaloniaFact]
	public void AnhaltenImLaufHaeltNachDemLaufendenStueck()
	{
		var (f, _) = Liste();
		var m = f.Modell;
		f.Handlungen.Umwandeln();
		// Stopping only after a piece is running checks that the running piece is still finished,
		// so exactly one file ends up retuned.
		Assert.True(Warte(() => m.Posten.Any(p => p.Schritt == Schritt.Laeuft)));
		f.Handlungen.Anhalten();
		Assert.True(m.HaeltAn);
		Assert.True(Warte(() => m.Lage == Lage.Fertig, 120));
		Assert.True(m.Angehalten);
		Assert.Equal(1, m.Umgestimmt);
		f.Close();
	}

	[AvaloniaFact]
	public void ImLaufSchliessenWartetAufDasHilfsprogramm()
	{
		var (f, musik) = Liste();
		f.Handlungen.Umwandeln();
		// Waiting until the long eins.flac passes 5 % makes sure that the close lands in the
		// middle of a conversion.
		Assert.True(Warte(() => f.Modell.Posten.Any(p => p.Name == "eins.flac" && p.Schritt == Schritt.Laeuft && p.Teil > 0.05), 120));
		f.Close();
		// Close does not end the window at once; it shows the stopping hint and waits for the
		// helper.
		Assert.Equal(Texte.T("fenster.haeltAn"), f.Modell.Hinweis);
		// Ein Knopf während des Wartens schreibt in die geschlossene Eingabe und darf nicht werfen.
		f.Handlungen.BerichtSichern();
		Assert.True(Warte(() => !f.IsVisible, 40));
		// No .teil file may remain, so the partial output of the interrupted piece must have been
		// removed.
		Assert.Empty(Directory.GetFiles(musik, "*.teil*"));
	}

	[AvaloniaFact]
	public void UeberZeigtDieFassung()
	{
		var f = Fenster();
		f.Handlungen.Ueber();
		Dispatcher.UIThread.RunJobs();
		// RunJobs lets the owned About window open before it is looked up; exactly one owned
		// window is expected.
		var ueber = Assert.IsType<Ueberfenster>(Assert.Single(f.OwnedWindows));
		var texte = ueber.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
		Assert.Contains(Texte.T("ueber.fassung", "1.0.0"), texte);
		ueber.Close();
		f.Close();
	}

	[AvaloniaFact]
	public void OhneOderNachDemHilfsprogrammEinHinweis()
	{
		var f = Fenster();
		// Finds the helper among the test host's children through /proc. After splitting
		// /proc/<pid>/stat on spaces, field 3 is the parent pid, which is compared with this
		// process.
		var kind = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit))
			.Where(d => File.Exists($"/proc/{d}/cmdline") && File.ReadAllText($"/proc/{d}/cmdline").Contains("cysalix-converter-dienst")
				&& File.ReadAllText($"/proc/{d}/stat").Split(' ')[3] == Environment.ProcessId.ToString())
			.Select(int.Parse).ToList();
		foreach (var k in kind) System.Diagnostics.Process.GetProcessById(k).Kill();
		// Losing the helper must show dienst.weg and return the window to Leer.
		Assert.True(Warte(() => f.Modell.Hinweis == Texte.T("dienst.weg")));
		Assert.Equal(Lage.Leer, f.Modell.Lage);
		f.Close();

		// Eine Datei, die sich nicht starten läßt, zählt wie eine fehlende.
		var keinProgramm = Path.GetTempFileName();
		Environment.SetEnvironmentVariable("CYSALIX_CONVERTER_DIENST", keinProgramm);
		try
		{
			Assert.Equal(keinProgramm, Dienst.Pfad());
			var g = new Hauptfenster();
			Assert.Equal(Texte.T("dienst.fehlt"), g.Modell.Hinweis);
			g.Close();
			// Ein Pfad, den es nicht gibt, fällt auf das Programm neben der Anwendung zurück.
			Environment.SetEnvironmentVariable("CYSALIX_CONVERTER_DIENST", keinProgramm + ".weg");
			Assert.Equal(Path.Combine(AppContext.BaseDirectory, "cysalix-converter-dienst"), Dienst.Pfad());
		}
		finally { Environment.SetEnvironmentVariable("CYSALIX_CONVERTER_DIENST", null); }
	}
}
