/*
 * Tests for the projects window, run headless with Avalonia, plus one plain test of project
 * status. Each test builds a temporary `Entorno` with the options it needs and creates projects
 * from the `Obra` template through `Crear`. It then opens the window with `Abrir(2)` and checks
 * what the grid, the detail text and the owned dialogs show, and what ends up on disk.
 * `Dispatcher.UIThread.RunJobs` is called after each selection, drop or dialog close so that
 * pending UI work runs before the next assertion. The last test calls `Estado.Listar` directly and
 * needs no window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

using static Solvivan.Tests.Pantalla;

namespace Solvivan.Tests;

public class VentanaProyectosTests
{
    /// <summary>
    /// Fills `Nombre` and `Tipo` as field values and sets `Condiciones = true`, so entries prefixed
    /// with a `{si …}` condition are decided by `Tipo`. It returns the created project folder. With
    /// the default empty `Tipo`, the tests below do not count the licence as missing.
    /// </summary>
    private static string Crear(Entorno e, Plantilla p, string numero, string nombre, string tipo = "") =>
        Creador.Crear(p, new Dictionary<string, string> { ["Nombre"] = nombre, ["Tipo"] = tipo }, numero, e.Destino,
            new OpcionesCreacion { Condiciones = true }).Ruta;

    /// <summary>
    /// The template has a file holding the `{{Nombre}}` placeholder, an empty folder (the key ends
    /// in a slash) and `Licencia.txt`, which applies only when `Tipo` is `obra`.
    /// </summary>
    private static Plantilla Obra(Entorno e, List<string>? fases = null) => e.Plantilla("Obra",
        [new Campo { Id = "Nombre" }, new Campo { Id = "Tipo" }],
        new() { ["Contrato.txt"] = "{{Nombre}}", ["Planos/"] = "", ["{si Tipo=obra} Licencia.txt"] = "L" }, fases: fases);

    [AvaloniaFact]
    public void Lista_MuestraElEstadoDeCadaProyecto()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, Fases = true });
        e.Pro();
        var p = Obra(e, ["Oferta", "Obra"]);
        var ana = Crear(e, p, "26.01", "Ana");
        var luis = Crear(e, p, "26.02", "Luis");
        // Ana loses `Contrato.txt` and keeps an empty `Planos`, giving one missing entry and one
        // empty one. Luis gets a file in `Planos`, so he shows as complete.
        File.Delete(Path.Combine(ana, "Contrato.txt"));
        File.WriteAllText(Path.Combine(luis, "Planos", "p1.txt"), "");

        var v = Abrir(2);
        var textos = Textos(v);
        Assert.Contains("26.01 Ana", textos);
        Assert.Contains(Idioma.T("ex.completo"), textos);
        Assert.Contains(Idioma.T("ex.faltan", 1) + " · " + Idioma.T("ex.vacias", 1), textos);
        Assert.Contains("Oferta", textos);

        v.GetVisualDescendants().OfType<DataGrid>().Single().SelectedIndex = 1;   // «26.01 Ana», la lista va de más nuevo a más viejo
        // Lets the detail panel update for the new selection before its text is read.
        Dispatcher.UIThread.RunJobs();
        textos = Textos(v);
        Assert.Contains(Idioma.T("ex.detalle.faltan"), textos);
        Assert.Contains(textos, t => t.Contains("Contrato.txt"));
        v.Close();
    }

    [AvaloniaFact]
    public void Lista_VaciaDiceDondeMira()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true });
        e.Pro();
        Obra(e);
        var v = Abrir(2);
        // The empty-list message includes the destination folder being scanned.
        Assert.Contains(Idioma.T("ex.ninguno", e.Destino), Textos(v));
        v.Close();
    }

    [AvaloniaFact]
    public void SoltarUnDocumento_EnUnaFilaVaASuProyectoYFueraAlElegido()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, RellenarSuelto = true });
        e.Pro();
        var p = Obra(e);
        var ana = Crear(e, p, "26.01", "Ana");
        var luis = Crear(e, p, "26.02", "Luis");
        var suelto = Path.Combine(e.Raiz, "Carta.txt");
        File.WriteAllText(suelto, "Para {{Nombre}}");
        var v = Abrir(2);
        var tabla = v.GetVisualDescendants().OfType<DataGrid>().Single();
        tabla.SelectedIndex = 0;   // «26.02 Luis», la lista va de más nuevo a más viejo
        Dispatcher.UIThread.RunJobs();
        var datos = new DataTransfer();
        // Builds a drag payload holding the loose file. `.Result` blocks until the storage item is
        // resolved.
        datos.Add(DataTransferItem.CreateFile(v.StorageProvider.TryGetFileFromPathAsync(new Uri(suelto)).Result!));
        void Soltar(Control sobre, Point donde)
        {
            // Headless `DragDrop` takes window coordinates, so the point is translated from the
            // target control. A drag enter is raised before each drop, as in a real drag.
            var punto = sobre.TranslatePoint(donde, v)!.Value;
            v.DragDrop(punto, RawDragEventType.DragEnter, datos, DragDropEffects.Copy, RawInputModifiers.None);
            v.DragDrop(punto, RawDragEventType.Drop, datos, DragDropEffects.Copy, RawInputModifiers.None);
            Dispatcher.UIThread.RunJobs();
        }
        var filaAna = tabla.GetVisualDescendants().OfType<DataGridRow>().Single(f => f.DataContext is VentanaPrincipal.FilaProyecto { Nombre: "26.01 Ana" });
        // A point 20 px in and at half height falls inside Ana's row, not the selected Luis row.
        // The placeholder is filled with Ana's name.
        Soltar(filaAna, new(20, filaAna.Bounds.Height / 2));
        Assert.Equal("Para Ana", File.ReadAllText(Path.Combine(ana, "Carta.txt")));
        Assert.False(File.Exists(Path.Combine(luis, "Carta.txt")));
        // The drop lands on the grid but on no row, so it goes to the selected project, Luis.
        Soltar(tabla, new(20, tabla.Bounds.Height - 20));   // bajo las filas
        Assert.Equal("Para Luis", File.ReadAllText(Path.Combine(luis, "Carta.txt")));
        v.Close();
    }

    [AvaloniaFact]
    public void CambiarFase_LaEscribeEnElMarcador()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, Fases = true });
        e.Pro();
        var ruta = Crear(e, Obra(e, ["Oferta", "Obra", "Cierre"]), "26.01", "Ana");
        var v = Abrir(2);

        Pulsar(v, Idioma.T("ex.cambiar.fase"));
        var dialogo = Assert.Single(v.OwnedWindows);
        // The dialog lists the template phases as buttons, and clicking `Obra` chooses that phase.
        Pulsar(dialogo, "Obra");

        var m = Marcador.Leer(ruta)!;
        Assert.Equal("Obra", m.Fase);
        // The marker keeps a history, and the change is appended as its last entry.
        Assert.EndsWith("fase: Obra", m.Historial[^1]);
        Assert.Contains("Obra", Textos(v));
        v.Close();
    }

    [AvaloniaFact]
    public void Archivar_SinCarpetaDeArchivo_AvisaYNoMueve()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, Archivar = true });
        e.Pro();
        var ruta = Crear(e, Obra(e), "26.01", "Ana");
        var v = Abrir(2);

        Pulsar(v, Idioma.T("ex.archivar"));
        var dialogo = Assert.Single(v.OwnedWindows);
        // With no archive folder set, archiving only opens an error dialog.
        Assert.Contains(Idioma.T("error"), dialogo.Title);
        Assert.True(Directory.Exists(ruta));
        // Destination still holds exactly the one project folder.
        Assert.Single(Directory.GetDirectories(e.Destino));
        dialogo.Close();
        v.Close();
    }

    [AvaloniaFact]
    public void Archivar_AOtroDisco_LoCopiaBajoElAnoYQuitaElOriginal()
    {
        // On Linux, `/dev/shm` is usually a separate in-memory file system, so the archive cannot
        // be reached by a same-volume directory move. The assertions expect the project to be
        // copied and then the original removed.
        var archivo = Path.Combine("/dev/shm", "solvivan-" + Guid.NewGuid().ToString("N"));   // otro sistema de ficheros que el temporal
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, Archivar = true, CarpetaArchivo = archivo });
        e.Pro();
        var ruta = Crear(e, Obra(e), "26.01", "Ana");
        var v = Abrir(2);
        try
        {
            Pulsar(v, Idioma.T("ex.archivar"));
            Pulsar(Assert.Single(v.OwnedWindows), Idioma.T("si"));
            // The project is archived under a subfolder named for the current year.
            Assert.Equal("Ana", File.ReadAllText(Path.Combine(archivo, DateTime.Now.Year.ToString(), "26.01 Ana", "Contrato.txt")));
            Assert.False(Directory.Exists(ruta));
        }
        finally { v.Close(); if (Directory.Exists(archivo)) Directory.Delete(archivo, true); }
    }

    [AvaloniaFact]
    public void SinFasesNiMarcador_LoDiceSinTocarNada()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true, Fases = true, ActualizarExpediente = true });
        e.Pro();
        Obra(e);
        // A folder made by hand has no marker and the template has no phases.
        var ruta = Directory.CreateDirectory(Path.Combine(e.Destino, "26.09 A mano")).FullName;
        var v = Abrir(2);

        Pulsar(v, Idioma.T("ex.cambiar.fase"));
        var dialogo = Assert.Single(v.OwnedWindows);
        // The message names the template that lacks phases.
        Assert.Contains(Idioma.T("ex.fase.sin", "Obra"), Textos(dialogo));
        dialogo.Close();
        // Lets the closed dialog leave `OwnedWindows`, so the next `Assert.Single` sees only the
        // new one.
        Dispatcher.UIThread.RunJobs();

        Pulsar(v, Idioma.T("ex.actualizar"));
        dialogo = Assert.Single(v.OwnedWindows);
        Assert.Contains(Idioma.T("ex.sin.marcador"), Textos(dialogo));
        // Updating without a marker must not create one.
        Assert.Null(Marcador.Leer(ruta));
        dialogo.Close();
        v.Close();
    }

    [Fact]
    public void Estado_FaltanVaciasYCondiciones()
    {
        // Default options and no UI. `Estado.Listar` is called directly with the template.
        using var e = new Entorno();
        var p = Obra(e);
        var obra = Crear(e, p, "26.01", "Ana", "obra");
        var servicio = Crear(e, p, "26.02", "Luis", "servicio");
        Directory.CreateDirectory(Path.Combine(e.Destino, "_papelera"));
        // Neither this folder nor `_papelera` is expected in the list, which names only the two
        // projects.
        Directory.CreateDirectory(Path.Combine(e.Destino, "Varios"));   // ni ordinal ni marcador
        File.Delete(Path.Combine(obra, "Licencia.txt"));
        File.WriteAllText(Path.Combine(servicio, "Planos", "p1.txt"), "");

        var lista = Estado.Listar(p);
        // Newest number first.
        Assert.Equal(["26.02 Luis", "26.01 Ana"], lista.Select(x => x.Nombre));
        var a = lista[1];
        // Type `obra` makes the conditional licence required.
        Assert.Equal(["Licencia.txt"], a.Faltan);
        // The folder entry may carry either separator, so it is trimmed before comparing.
        Assert.Equal("Planos", Assert.Single(a.Vacias).TrimEnd('\\', '/'));
        Assert.True(lista[0].Completo);   // «servicio» no necesita la licencia

        // Once the folder is deleted, it moves from empty to missing.
        Directory.Delete(Path.Combine(servicio, "Planos"), true);
        Assert.Equal("Planos", Assert.Single(Estado.Listar(p)[0].Faltan).TrimEnd('\\', '/'));
    }
}
