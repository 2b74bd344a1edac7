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
}
