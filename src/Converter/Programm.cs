/*
 * Entry point that handles command-line modes before any window exists. "--fassung" prints the
 * version, and the other modes hand off to Vorschau with their arguments. Without a mode it starts
 * Avalonia's desktop lifetime with the Fluent theme, the main window and the embedded Inter font
 * as the default. Aufbau applies the same font option to another builder.
 */
using Avalonia;

namespace Cysalix.Converter;

public sealed class App : Avalonia.Application
{
	public override void Initialize()
	{
		Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
	}

	public override void OnFrameworkInitializationCompleted()
	{
		// A main window is created only under the classic desktop lifetime.
		if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
			d.MainWindow = new Hauptfenster();
		base.OnFrameworkInitializationCompleted();
	}
}

internal static class Programm
{
	/// <summary>
	/// Embedded resource URI of the default font family, shared by Main and Aufbau.
	/// </summary>
	public const string Inter = "avares://cysalix-converter/Schrift#Inter";

	[STAThread]
	static int Main(string[] args)
	{
		// Die Fassung sagt nicht, was das Programm je gesehen hat, sondern was es ist (#128). Und sie nimmt
		// das Fenstersystem nicht in Anspruch, denn sie steht auch bei denen, die keins haben.
		if (args.Length >= 1 && args[0] == "--fassung")
		{
			Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly()
				.GetName().Version?.ToString(3));
			return 0;
		}
		// The argument counts are checked so that args[1] and args[2] exist before they are used.
		if (args.Length >= 3 && args[0] == "--selbsttest")
			return Vorschau.Selbsttest(args[1], args[2]);
		if (args.Length >= 2 && args[0] == "--abbild")
			return Vorschau.Abbild(args[1]);
		if (args.Length >= 2 && args[0] == "--storebilder")
			return Vorschau.Storebilder(args[1]);
		AppBuilder.Configure<App>().UsePlatformDetect()
			.With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = Inter })
			.StartWithClassicDesktopLifetime(args);
		return 0;
	}

	/// <summary>Auch der Vorschau-Aufbau nimmt diese Schrift, sonst rechnen die Bildschirmfotos ohne sie.</summary>
	public static AppBuilder Aufbau(AppBuilder b) => b.With(
		new Avalonia.Media.FontManagerOptions { DefaultFamilyName = Inter });
}
