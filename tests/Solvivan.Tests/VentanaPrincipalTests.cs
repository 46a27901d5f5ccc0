using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace Solvivan.Tests;

public class VentanaPrincipalTests
{
    private static List<string> Textos(Window v) =>
        v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public void Arranca_ConCabeceraYSecciones()
    {
        using var e = new Entorno();
        var v = new VentanaPrincipal(0, null);
        v.Show();
        Assert.Contains(Idioma.T("lema"), Textos(v));
        Assert.Contains(Idioma.T("listo"), Textos(v));
        v.Close();
    }
}
