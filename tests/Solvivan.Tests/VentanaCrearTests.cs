/*
 * Drives the create section of the headless main window as a user would. Fields are found by their
 * label and buttons by their text, and each step is checked in the output folder, the registro
 * file and the window. Abrir(e) writes a template Obra with a required Nombre and an optional
 * Cliente, then opens section 0.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

using static Solvivan.Tests.Pantalla;

namespace Solvivan.Tests;

public class VentanaCrearTests
{
    private static VentanaPrincipal Abrir(Entorno e)
    {
        // Single braces fill file and folder names and double braces fill file contents, as the
        // created Doc Ana.txt shows.
        e.Plantilla("Obra", [new Campo { Id = "Nombre", Obligatorio = true }, new Campo { Id = "Cliente" }],
            new() { ["Doc {Nombre}.txt"] = "Obra {{Nombre}} para {{Cliente}}, n.º {{Numero}}" });
        return Pantalla.Abrir();
    }

    /// <summary>El control de la fila del formulario cuya etiqueta es ese texto.</summary>
    private static T Fila<T>(Window v, string etiqueta) where T : Control
    {
        // Takes the first TextBlock with exactly that text, then the first T inside another child
        // of its Grid on the same row. It throws if the label's parent is not a Grid or if no such
        // control exists.
        var l = v.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == etiqueta);
        return ((Grid)l.Parent!).Children.Where(c => c != l && Grid.GetRow(c) == Grid.GetRow(l))
            .SelectMany(c => c.GetSelfAndVisualDescendants()).OfType<T>().First();
    }

    [AvaloniaFact]
    public void Crear_RellenaApuntaYSaleEnRecientes()
    {
        using var e = new Entorno();
        var v = Abrir(e);
        // The first number is category 26 plus sequence 01, because Entorno deleted the registro.
        // A required field's label gains " *".
        Assert.Equal("26.01", Fila<TextBox>(v, Idioma.T("numero")).Text);
        Fila<TextBox>(v, "Nombre *").Text = "Ana";
        Fila<TextBox>(v, "Cliente").Text = "Acme";
        // RunJobs lets the change handlers update the preview before it is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("26.01 Ana", Textos(v));   // «se creará», en vivo

        // Creating names the folder by the pattern {Numero} {Nombre}, logs it in the registro and
        // adds a recent item whose Tag is the folder path. It then advances the number to 26.02.
        Pulsar(v, Idioma.T("crear"));
        var carpeta = Path.Combine(e.Destino, "26.01 Ana");
        Assert.Equal("Obra Ana para Acme, n.º 26.01", File.ReadAllText(Path.Combine(carpeta, "Doc Ana.txt")));
        Assert.Contains("26.01 Ana", File.ReadAllText(Registro.Fichero));
        Assert.Contains(Textos(v), t => t.StartsWith("Creado 26.01 Ana"));
        Assert.Contains(v.GetVisualDescendants().OfType<ListBoxItem>(), i => (string?)i.Tag == carpeta);
        Assert.Equal("26.02", Fila<TextBox>(v, Idioma.T("numero")).Text);
        v.Close();
    }

    [AvaloniaFact]
    public void CarpetaExistente_PreguntaYCompleta()
    {
        using var e = new Entorno();
        // A folder that already has the new folder's name and holds a user file.
        var carpeta = Directory.CreateDirectory(Path.Combine(e.Destino, "26.01 Ana")).FullName;
        File.WriteAllText(Path.Combine(carpeta, "mio.txt"), "mío");
        var v = Abrir(e);
        Fila<TextBox>(v, Idioma.T("numero")).Text = "26.01";
        Fila<TextBox>(v, "Nombre *").Text = "Ana";
        Pulsar(v, Idioma.T("crear"));

        var dialogo = Assert.Single(v.OwnedWindows);
        var cancelar = dialogo.GetVisualDescendants().OfType<Button>().Last();   // el alto sigue al contenido
        Assert.True(cancelar.TranslatePoint(new(0, cancelar.Bounds.Height), dialogo)!.Value.Y <= dialogo.ClientSize.Height);
        var opciones = dialogo.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string).ToList();
        Assert.Contains(Idioma.T("existe.sobrescribir"), opciones);
        Assert.Contains(Idioma.T("existe.otro"), opciones);
        // Completar keeps mio.txt, adds the template's file into the same folder, makes no "(2)"
        // copy and logs a single entry.
        Pulsar(dialogo, Idioma.T("existe.completar"));

        Assert.Empty(v.OwnedWindows);
        Assert.Equal("mío", File.ReadAllText(Path.Combine(carpeta, "mio.txt")));
        Assert.StartsWith("Obra Ana", File.ReadAllText(Path.Combine(carpeta, "Doc Ana.txt")));
        Assert.False(Directory.Exists(carpeta + " (2)"));
        Assert.Single(Registro.Recientes());
        v.Close();
    }

    [AvaloniaFact]
    public void UnaLista_SeVeEnUnaLineaYCtrlIntroCreaSinSaltoDeLinea()
    {
        using var e = new Entorno(new Opciones { Atajos = true, TiposDeCampo = true, Listas = true });
        e.Pro();
        e.Plantilla("Obra", [new Campo { Id = "Nombre" }, new Campo { Id = "Lotes", Tipo = "lista" }], patron: "{Numero} {Nombre} {Lotes}");
        var v = Pantalla.Abrir();
        Fila<TextBox>(v, "Nombre").Text = "Ana";
        var lotes = Fila<TextBox>(v, "Lotes");
        lotes.Text = "A\nB";
        lotes.Focus();
        Dispatcher.UIThread.RunJobs();
        // The list's lines are joined with ", " both in the preview and in the folder name.
        Assert.Contains("26.01 Ana A, B", Pantalla.Textos(v));   // «Se creará», en una línea como la carpeta
        // Ctrl+Enter pressed while the list box has focus creates the folder and adds no line
        // break to its text.
        v.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Assert.Equal("A\nB", lotes.Text);
        Assert.True(Directory.Exists(Path.Combine(e.Destino, "26.01 Ana A, B")));
        v.Close();
    }

    [AvaloniaFact]
    public void FormulaQueFalla_CreaSinValorYAvisaUnaVez()
    {
        using var e = new Entorno(new Opciones { CamposCalculados = true });
        e.Pro();
        e.Plantilla("Obra", [new Campo { Id = "PBL" }, new Campo { Id = "Anios" }, new Campo { Id = "Total", Formula = "redondear(PBL * Anios * 1.21, 2)" }],
            new() { ["total.txt"] = "Total: {{Total}}" }, patron: "{Numero}");
        var v = Pantalla.Abrir();
        Fila<TextBox>(v, "PBL").Text = "1000,50";
        Fila<TextBox>(v, "Anios").Text = "2";
        Dispatcher.UIThread.RunJobs();
        // 1000,50 × 2 × 1.21 = 2421.21, shown in the calculated field, whose label ends in
        // "(calculado)".
        Assert.Equal("2421.21", Fila<TextBox>(v, "Total (calculado)").Text);
        Fila<TextBox>(v, "Anios").Text = "x";
        Dispatcher.UIThread.RunJobs();
        Pulsar(v, Idioma.T("crear"));
        // With Anios = x the formula fails. The folder 26.01 is still created, and the placeholder
        // {{Total}} stays as written.
        Assert.Equal("Total: {{Total}}", File.ReadAllText(Path.Combine(e.Destino, "26.01", "total.txt")));
        Assert.Contains(Textos(v), t => t.StartsWith("Creado 26.01"));
        v.Close();
    }

    [AvaloniaFact]
    public void SinObligatorioNiNumero_AvisaYNoCrea()
    {
        using var e = new Entorno();
        var v = Abrir(e);
        // The first press stops on the empty required Nombre and the second on the emptied number.
        // Neither press creates anything or writes the registro file.
        Pulsar(v, Idioma.T("crear"));
        Assert.Contains(Idioma.T("obligatorio", "Nombre"), Textos(v));

        Fila<TextBox>(v, "Nombre *").Text = "Ana";
        Fila<TextBox>(v, Idioma.T("numero")).Text = "";
        Pulsar(v, Idioma.T("crear"));
        Assert.Contains(Idioma.T("numero.obligatorio"), Textos(v));
        Assert.Empty(Directory.EnumerateFileSystemEntries(e.Destino));
        Assert.False(File.Exists(Registro.Fichero));
        v.Close();
    }
}
