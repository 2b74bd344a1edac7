/*
 * About dialog built entirely in code. It shows a logo, the product name, the version line, three
 * text paragraphs from Texte and a right-aligned close button. Colours come from the light or dark
 * palette matching the theme at construction. The version line shows the program version alone, or
 * with the service version if that differs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Cysalix.Converter;

/// <summary>
/// Programmbeschreibung: Marke und Fassung.
/// </summary>
internal sealed class Ueberfenster : Window
{
	public Ueberfenster(string? dienstFassung)
	{
		Title = Texte.T("ueber.titel");
		Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// The theme is read once here, so a later theme switch does not recolour the open dialog.
		var f = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? Karte.Farben.Dunkel : Karte.Farben.Hell;
		Background = Karte.Bauteile.Pinsel(f.Grund);

		var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
		var stapel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
		stapel.Children.Add(new Image { Source = new Bitmap(AssetLoader.Open(
			new Uri("avares://cysalix-converter/Bilder/cysalix-marke-gross.png"))),
			Height = 72, HorizontalAlignment = HorizontalAlignment.Center });
		stapel.Children.Add(new TextBlock { Text = "CYSALIX Converter", FontSize = 16, FontWeight = FontWeight.Bold,
			HorizontalAlignment = HorizontalAlignment.Center, Foreground = Karte.Bauteile.Pinsel(f.Text) });
		// A service version of "1.1.0" against program "1.2.0" shows "1.2.0 / 1.1.0"; a missing or
		// equal one shows only the program version.
		string anzeige = dienstFassung == null || dienstFassung == v ? v : $"{v} / {dienstFassung}";
		stapel.Children.Add(new TextBlock { Text = Texte.T("ueber.fassung", anzeige),
			FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Karte.Bauteile.Pinsel(f.Leise) });
		foreach (var schl in new[] { "ueber.frei", "ueber.daten", "ueber.fremd" })
			stapel.Children.Add(new TextBlock { Text = Texte.T(schl), FontSize = 12,
				Foreground = Karte.Bauteile.Pinsel(f.Text), TextWrapping = TextWrapping.Wrap });
		// Close is passed as the button's action, so clicking it closes the dialog.
		var ok = Karte.Bauteile.Knopf(f, Texte.T("ueber.schliessen"), Close);
		ok.HorizontalAlignment = HorizontalAlignment.Right; ok.Margin = new Thickness(0, 8, 0, 0);
		stapel.Children.Add(ok);
		Content = stapel;
	}
}
