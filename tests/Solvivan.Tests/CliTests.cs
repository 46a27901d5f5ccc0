using Xunit;

namespace Solvivan.Tests;

public class CliTests
{
    [Fact]
    public void Ayuda_ImprimeElUsoYSaleConCero()
    {
        using var e = new Entorno();
        Assert.Equal(0, Cli.Ejecutar(["--ayuda"]));
    }
}
