using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Cysalix.Converter.Tests;

/// <summary>Gemeinsames für die Tests: feste Sprache, Wege zum Quelltext und zum gebauten Programm.</summary>
internal static class Hilfen
{
	/// <summary>Die Texte werden einmal geladen; die Tests rechnen mit den deutschen.</summary>
	[ModuleInitializer]
	internal static void Sprache() => Environment.SetEnvironmentVariable("CYSALIX_SPRACHE", "de");

	public static string Wurzel
	{
		get
		{
			var d = new DirectoryInfo(AppContext.BaseDirectory);
			while (!Directory.Exists(Path.Combine(d.FullName, "src", "Converter"))) d = d.Parent!;
			return d.FullName;
		}
	}

	/// <summary>Startet das gebaute Programm mit den Argumenten und gibt Ausgabe und Rückgabewert.</summary>
	public static (int code, string ausgabe) Programm(params string[] args)
	{
		var si = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
		si.Environment["CYSALIX_CONVERTER_DIENST"] = Path.Combine(AppContext.BaseDirectory, "cysalix-converter-dienst");
		si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cysalix-converter.dll"));
		foreach (var a in args) si.ArgumentList.Add(a);
		using var p = Process.Start(si)!;
		var ausgabe = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return (p.ExitCode, ausgabe);
	}

	/// <summary>Ein neuer Ordner unter /tmp mit drei Stücken, von sox erzeugt; eins.flac dauert fünf Minuten.</summary>
	public static string Musik()
	{
		var d = Directory.CreateTempSubdirectory("cysalix-musik-").FullName;
		foreach (var (datei, hz, sekunden) in new[] { ("eins.flac", 440, 300), ("zwei.wav", 330, 2), ("drei.mp3", 220, 2) })
		{
			using var p = Process.Start("sox", ["-n", "-r", "44100", "-c", "2", Path.Combine(d, datei), "synth", sekunden.ToString(), "sine", hz.ToString()]);
			p.WaitForExit();
		}
		return d;
	}
}
