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
		Assert.Equal(3, Directory.GetFiles(store, "*-de*.png").Length);
	}

	[Fact]
	public void SelbsttestLaeuftDurch()
	{
		// Das lange Stück läßt sich beim zweiten Fenster mitten im Lauf abpassen.
		var musik = Hilfen.Musik();
		var (code, ausgabe) = Hilfen.Programm("--selbsttest", musik, Directory.CreateTempSubdirectory().FullName);
		Assert.True(code == 0, ausgabe);
		Assert.Empty(Directory.GetFiles(musik, "*.teil*", SearchOption.AllDirectories));
	}
}
