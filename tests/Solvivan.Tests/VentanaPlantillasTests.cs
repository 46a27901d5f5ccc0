/*
 * Drives the templates section, opened as section 1: editing and saving a template, creating one,
 * the prompt when the file changed on disk, folders in the tree and the width of the field table.
 * Caja finds a text box by its current text, so it must run before that text is changed. Dialogo
 * requires exactly one owned window, and that window must show the given text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

using static Solvivan.Tests.Pantalla;

namespace Solvivan.Tests;

public class VentanaPlantillasTests
{
    private static IEnumerable<T> De<T>(Avalonia.Visual v) => v.GetVisualDescendants().OfType<T>();

    private static TextBox Caja(Window v, string texto) => De<TextBox>(v).First(t => t.Text == texto);

    private static Window Dialogo(Window v, string texto)
    {
        var d = v.OwnedWindows.Single();
        Assert.Contains(texto, De<TextBlock>(d).Select(t => t.Text));
        return d;
    }

    [AvaloniaFact]
    public void EditarYGuardar_EscribePlantillaJson()
    {
        using var e = new Entorno();
        var p = e.Plantilla("Obra", [new Campo { Id = "Cliente", Etiqueta = "Cliente", Patron = "^x$", Formula = "1" }]);
        var v = Abrir(1);
        Caja(v, "Obra").Text = "Obra nueva";
        Caja(v, "{Numero} {Nombre}").Text = "{Numero} {Cliente}";

        // Adding a field names it Campo2. Editing column 0 of the grid puts that name into an
        // editor TextBox, which is then renamed to Importe.
        Pulsar(v, Idioma.T("pl.campo.anadir"));
        var tabla = De<DataGrid>(v).Single();
        tabla.CurrentColumn = tabla.Columns[0];
        Assert.True(tabla.BeginEdit());
        Dispatcher.UIThread.RunJobs();
        De<TextBox>(tabla).Single(t => t.Text == "Campo2").Text = "Importe";
        Pulsar(v, Idioma.T("pl.guardar"));

        // Read back from disk, so the checks see what Guardar wrote.
        var leida = Plantilla.Cargar(p.Carpeta);
        Assert.Equal("Obra nueva", leida.Nombre);
        Assert.Equal("{Numero} {Cliente}", leida.Patron);
        Assert.Equal(["Cliente", "Importe"], leida.Campos.Select(c => c.Id));
        // Sin Validación ni Campos calculados esas columnas no se ven, pero lo guardado se conserva.
        Assert.Equal(("^x$", "1"), (leida.Campos[0].Patron, leida.Campos[0].Formula));
        Assert.Contains(Idioma.T("pl.guardada"), De<TextBlock>(v).Select(t => t.Text));
        // Tras Recargar sigue elegida la misma plantilla, con su nombre nuevo.
        Assert.Equal("Obra nueva", De<ListBox>(v).Single().SelectedItem);
        v.Close();
    }

    [AvaloniaFact]
    public void Nueva_SinLicenciaYConDosPropias_OfreceLaLicencia()
    {
        using var e = new Entorno();
        e.Plantilla("A", []);
        e.Plantilla("B", []);
        var v = Abrir(1);
        Pulsar(v, Idioma.T("pl.nueva"));
        // Without a licence and with two templates, Nueva first asks, quoting the limit 2.
        // Answering yes opens the licence window, and closing that window creates no third folder.
        Pulsar(Dialogo(v, Idioma.T("pro.limite", 2)), Idioma.T("si"));

        var licencia = Assert.Single(v.OwnedWindows.OfType<VentanaLicencia>());
        licencia.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, Directory.GetDirectories(e.Plantillas).Length);
        v.Close();
    }

    [AvaloniaFact]
    public void Nueva_ConUnaPropia_CreaCarpetaConPlantillaJsonYArbol()
    {
        using var e = new Entorno();
        e.Plantilla("A", []);
        var v = Abrir(1);
        Pulsar(v, Idioma.T("pl.nueva"));
        var d = Dialogo(v, Idioma.T("pl.nueva.nombre"));
        // The "/" becomes "-" in the folder name, while the template keeps its name as typed.
        De<TextBox>(d).Single().Text = "Obra/menor";
        Pulsar(d, Idioma.T("aceptar"));

        var carpeta = Path.Combine(e.Plantillas, "Obra-menor");
        Assert.True(Directory.Exists(Path.Combine(carpeta, "Arbol")));
        Assert.Equal("Obra/menor", Plantilla.Cargar(carpeta).Nombre);
        Assert.Equal("Obra/menor", De<ListBox>(v).Single().SelectedItem);
        v.Close();
    }

    [AvaloniaFact]
    public void Guardar_ConPlantillaCambiadaEnDisco_PreguntaAntes()
    {
        using var e = new Entorno(new Opciones { AvisoEdicionConcurrente = true });
        e.Pro();
        var p = e.Plantilla("Obra", []);
        var v = Abrir(1);
        // Moving the write time five minutes ahead makes the file look changed since the window
        // loaded it. Answering no keeps the disk copy, and answering yes overwrites it.
        File.SetLastWriteTimeUtc(p.FicheroJson, DateTime.UtcNow.AddMinutes(5));
        Caja(v, "Obra").Text = "Cambiada";

        Pulsar(v, Idioma.T("pl.guardar"));
        Pulsar(Dialogo(v, Idioma.T("concurrente")), Idioma.T("no"));
        Assert.Equal("Obra", Plantilla.Cargar(p.Carpeta).Nombre);

        Pulsar(v, Idioma.T("pl.guardar"));
        Pulsar(Dialogo(v, Idioma.T("concurrente")), Idioma.T("si"));
        Assert.Equal("Cambiada", Plantilla.Cargar(p.Carpeta).Nombre);
        v.Close();
    }

    [AvaloniaFact]
    public void NuevaCarpetaEnLaRaiz_SinArbol_LaCreaDentroDeArbol()
    {
        using var e = new Entorno();
        var p = e.Plantilla("Obra", []);
        // With Arbol deleted and the root selected, the new folder goes into a recreated Arbol,
        // not into the template folder.
        Directory.Delete(p.Arbol);
        var v = Abrir(1);
        var arbol = De<TreeView>(v).Single();
        arbol.SelectedItem = arbol.Items[0];
        Pulsar(v, Idioma.T("arbol.carpeta"));
        var d = v.OwnedWindows.Single();
        De<TextBox>(d).Single().Text = "Extra";
        Pulsar(d, Idioma.T("aceptar"));
        Assert.True(Directory.Exists(Path.Combine(p.Arbol, "Extra")));
        Assert.False(Directory.Exists(Path.Combine(p.Carpeta, "Extra")));
        v.Close();
    }

    [AvaloniaFact]
    public void TablaDeCampos_ConTodasLasColumnas_SeDesplazaEnVezDeEstrecharlas()
    {
        using var e = new Entorno(new Opciones { TiposDeCampo = true, Validacion = true, CamposCalculados = true, Plazos = true });
        e.Pro();
        e.Plantilla("Obra", [new Campo { Id = "Entidad" }]);
        var v = Abrir(1);
        var tabla = De<DataGrid>(v).Single();
        // With every column shown, the widths add up to more than the grid, so the grid scrolls
        // instead of shrinking them.
        Assert.True(tabla.Columns.Sum(c => c.ActualWidth) > tabla.Bounds.Width);
        v.Close();
    }
}
