/*
 * Checks the main window at startup and through its menu. It covers the starting section, what a
 * missing licence hides, switching to English, the dark palette, the deadline banner, a failed
 * move of the templates folder, the new-version link and the remembered size. Idioma and Tema are
 * process-wide, so the tests that change them set them back before ending.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

using static Solvivan.Tests.Pantalla;

namespace Solvivan.Tests;

/// <summary>La ventana principal al arrancar: secciones, menú, idioma, tema, plazos y versiones.</summary>
public class VentanaPrincipalTests
{
    /// <summary>
    /// Reads the Flyout of the ⋯ button, looks at each top item and its direct children, and takes
    /// the first whose Header ends with the given text. Every header it reaches must be a string.
    /// </summary>
    private static MenuItem Menu(Window v, string texto) =>
        ((MenuFlyout)v.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "⋯").Flyout!)
            .Items.OfType<MenuItem>().SelectMany(m => m.Items.OfType<MenuItem>().Prepend(m))
            .First(m => (m.Header as string)!.EndsWith(texto));

    /// <summary>
    /// Sections 0 to 2 show their own content. Sections 3 to 6 open an owned window of the given
    /// type over the create section, so its se.creara text is visible.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(0, "se.creara", null)]
    [InlineData(1, "pl.guardar", null)]
    [InlineData(2, "ex.abrir", null)]
    [InlineData(3, "se.creara", typeof(VentanaOpciones))]
    [InlineData(4, "se.creara", typeof(VentanaMarcas))]
    [InlineData(5, "se.creara", typeof(VentanaAyuda))]
    [InlineData(6, "se.creara", typeof(VentanaLicencia))]
    public void Arranca_EnLaSeccionPedida(int seccion, string texto, Type? encima)
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true });
        e.Pro();
        e.Plantilla("Convenio", [new Campo { Id = "Entidad" }]);
        var v = Abrir(seccion);
        // The expected text may appear in a TextBlock or as a button's content.
        Assert.Contains(v.GetVisualDescendants().OfType<Control>(), c => c is TextBlock t && t.Text == Idioma.T(texto)
            || c is Button b && b.Content as string == Idioma.T(texto));
        Assert.Equal(encima, v.OwnedWindows.SingleOrDefault()?.GetType());
        foreach (var w in v.OwnedWindows.ToList()) w.Close();
        v.Close();
    }

    [AvaloniaFact]
    public void SinLicencia_NoHayProyectosNiSeAbrenSusSecciones()
    {
        using var e = new Entorno(new Opciones { EstadoExpedientes = true });
        e.Plantilla("Convenio", [new Campo { Id = "Entidad" }]);
        var v = Abrir(2);
        // Without e.Pro() the expedientes tab is absent, and asking for section 2 opens the create
        // section instead.
        Assert.DoesNotContain(Idioma.T("tab.expedientes"), v.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string));
        Assert.Contains(Idioma.T("se.creara"), Textos(v));
        v.Close();
    }

    [AvaloniaFact]
    public void MenuIdioma_RehaceLaVentanaEnIngles()
    {
        using var e = new Entorno();
        var v = Abrir();
        Assert.Contains("Crear", v.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string));
        Menu(v, "English").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Choosing English saves en to the config and relabels the window, so Idioma.T now returns
        // English text.
        Assert.Equal("en", Config.Cargar().Idioma);
        Assert.Contains("Create", v.GetVisualDescendants().OfType<Button>().Select(b => b.Content as string));
        Assert.Contains(Idioma.T("listo"), Textos(v));
        v.Close();
        // Idioma is process-wide, so this puts Spanish back for the tests that follow.
        Idioma.Elegir("es");
    }

    [AvaloniaFact]
    public void ModoOscuro_PintaLaVentanaConLaPaletaDeNoche()
    {
        using var e = new Entorno(new Opciones { ModoOscuro = true });
        var v = Abrir();
        Assert.True(Tema.Oscuro);
        // Tema.Oscuro and the window background follow the ModoOscuro option saved in the config.
        Assert.Equal(Avalonia.Media.Color.Parse("#0B1220"), ((Avalonia.Media.ISolidColorBrush)v.Background!).Color);
        v.Close();
        // Resets the process-wide theme.
        Tema.Aplicar(false);
    }

    [AvaloniaFact]
    public void Plazos_AvisaDeLosQueVencenAlArrancar()
    {
        using var e = new Entorno(new Opciones { Plazos = true, DiasAviso = 5 });
        e.Pro();
        var p = e.Plantilla("Obra", [new Campo { Id = "Fin", Plazo = true }], categoria: "", patron: "{Fin}");
        // An empty category and the pattern {Fin} name each folder by its date. With DiasAviso 5
        // only the date 2 days away counts, which gives the banner with 1 and 5.
        Creador.Crear(p, new Dictionary<string, string> { ["Fin"] = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd") }, null, e.Destino);
        Creador.Crear(p, new Dictionary<string, string> { ["Fin"] = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") }, null, e.Destino);
        var v = Abrir();
        var aviso = Idioma.T("plazos.banner", 1, 5);
        Assert.Contains(aviso, Textos(v));
        Menu(v, "English").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));   // se rehace con la ventana
        Dispatcher.UIThread.RunJobs();
        // After the switch the Spanish banner is gone and the English one is present, so the
        // banner is rebuilt along with the window.
        Assert.DoesNotContain(aviso, Textos(v));
        Assert.Contains(Idioma.T("plazos.banner", 1, 5), Textos(v));
        v.Close();
        Idioma.Elegir("es");
    }

    [AvaloniaFact]
    public void MoverPlantillas_SiFallaSeQuedaLaCarpetaAnterior()
    {
        using var e = new Entorno();
        e.Plantilla("Obra", [new Campo { Id = "Nombre" }]);
        var v = Abrir();
        Menu(v, Idioma.T("menu.opciones")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var opciones = Assert.Single(v.OwnedWindows);
        // A plain file is used as the parent of the new path, so moving the templates there fails.
        // After yes and the error dialog, the config still points to the old folder and its
        // template is intact.
        var fichero = Path.Combine(e.Raiz, "fichero.txt");
        File.WriteAllText(fichero, "");
        opciones.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == e.Plantillas).Text = Path.Combine(fichero, "Nueva");
        Pulsar(opciones, Idioma.T("guardar"));
        Pulsar(Assert.Single(v.OwnedWindows), Idioma.T("si"));
        Pulsar(Assert.Single(v.OwnedWindows), Idioma.T("aceptar"));   // el error
        Assert.Equal(e.Plantillas, Config.Cargar().Plantillas);
        Assert.True(File.Exists(Path.Combine(e.Plantillas, "Obra", "plantilla.json")));
        v.Close();
    }

    [AvaloniaTheory]
    [InlineData("99.0.0", "", true)]
    [InlineData("99.0.0", "99.0.0", false)]     // omitida
    [InlineData("0.9.0", "", false)]            // más vieja
    public void VersionNueva_EnlaceEnLaLineaDeEstado(string version, string omitida, bool enlace)
    {
        using var e = new Entorno();
        // UrlActualizaciones points to the temp folder that holds version.json. The link shows for
        // a newer version unless that version was skipped, and never for an older one, and this
        // holds again after switching to English.
        File.WriteAllText(Path.Combine(e.Raiz, "version.json"), $$"""{"version": "{{version}}", "url": "instalar.exe"}""");
        new Config { Plantillas = e.Plantillas, Idioma = "es", VersionOmitida = omitida,
            Opciones = new() { Actualizaciones = true, UrlActualizaciones = e.Raiz } }.Guardar();
        var v = Abrir();
        Assert.Equal(enlace, v.GetVisualDescendants().OfType<Button>().Any(b => b.IsVisible && b.Content as string == Idioma.T("version.nueva", version)));
        Menu(v, "English").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));   // el enlace se rehace en inglés
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(enlace, v.GetVisualDescendants().OfType<Button>().Any(b => b.IsVisible && b.Content as string == Idioma.T("version.nueva", version)));
        v.Close();
        Idioma.Elegir("es");
    }

    [AvaloniaFact]
    public void RecordarVentana_GuardaTamanoAlCerrarYLoRecuperaAlAbrir()
    {
        using var e = new Entorno(new Opciones { RecordarVentana = true });
        var v = Abrir();
        // The size is saved to the config on close, and the next window opens with it.
        v.Width = 900; v.Height = 640;
        v.Close();
        Assert.Equal(900, Config.Cargar().VentanaAncho);
        var otra = Abrir();
        Assert.Equal((900, 640), (otra.Width, otra.Height));
        otra.Close();
    }
}
