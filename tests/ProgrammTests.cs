/*
 * Runs the built program as a separate dotnet process through Hilfen.Programm and checks exit
 * codes, output and written files for the switches --fassung, --abbild, --storebilder and
 * --selbsttest.
 */
namespace Cysalix.Converter.Tests;

public class ProgrammTests
{
	[Fact]
	public void FassungGibtDreiteiligeNummer()
	{
		var (code, ausgabe) = Hilfen.Programm("--fassung");
		Assert.Equal(0, code);
		Assert.Matches(@"^\d+\.\d+\.\d+$", ausgabe.Trim());
	}

	[Fact]
	public void AbbildUndStorebilderSchreibenIhreBilder()
	{
		var ordner = Directory.CreateTempSubdirectory().FullName;
		Assert.Equal(0, Hilfen.Programm("--abbild", ordner).code);
		Assert.Equal(10, Directory.GetFiles(ordner, "*.png").Length);
		var store = Directory.CreateTempSubdirectory().FullName;
		Assert.Equal(0, Hilfen.Programm("--storebilder", store).code);
		// Of the store images, three must carry the German marker in their names.
		Assert.Equal(3, Directory.GetFiles(store, "*-de*.png").Length);
	}

	[Fact]
	public void SelbsttestLaeuftDurch()
	{
		// Das lange Stück läßt sich beim zweiten Fenster mitten im Lauf abpassen.
		var musik = Hilfen.Musik();
		// Es liegt im Albenordner, wie in einer Sammlung.
		Directory.CreateDirectory(Path.Combine(musik, "Album Eins"));
		File.Move(Path.Combine(musik, "eins.flac"), Path.Combine(musik, "Album Eins", "eins.flac"));
		var (code, ausgabe) = Hilfen.Programm("--selbsttest", musik, Directory.CreateTempSubdirectory().FullName);
		Assert.True(code == 0, ausgabe);
		// The self-test must leave no partial .teil file in any subfolder.
		Assert.Empty(Directory.GetFiles(musik, "*.teil*", SearchOption.AllDirectories));
	}
}
