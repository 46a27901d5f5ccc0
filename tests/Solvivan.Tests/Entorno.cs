using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Solvivan.Tests.AppDePrueba))]
// config.json, registro.csv y la licencia son del proceso: las pruebas van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvivan.Tests;

public static class AppDePrueba
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Una carpeta temporal con Plantillas, y config.json junto al programa apuntando a ella; al
/// terminar se borra todo y se devuelve el config.json que hubiera.
/// </summary>
public sealed class Entorno : IDisposable
{
    public string Raiz { get; } = Directory.CreateTempSubdirectory("solvivan-").FullName;
    public string Plantillas => Path.Combine(Raiz, "Plantillas");
    public string Destino => Path.Combine(Raiz, "Destino");
    private readonly string? configAntes = File.Exists(Config.Fichero) ? File.ReadAllText(Config.Fichero) : null;
    private readonly string? registroAntes = File.Exists(Registro.Fichero) ? File.ReadAllText(Registro.Fichero) : null;

    public Entorno(Opciones? op = null)
    {
        Directory.CreateDirectory(Plantillas);
        Directory.CreateDirectory(Destino);
        new Config { Plantillas = Plantillas, Idioma = "es", Opciones = op ?? new() }.Guardar();
        File.Delete(Registro.Fichero);
        Idioma.Elegir("es");
    }

    /// <summary>Una plantilla con plantilla.json y los ficheros del árbol que se le den (ruta relativa → contenido).</summary>
    public Plantilla Plantilla(string nombre, List<Campo> campos, Dictionary<string, string>? arbol = null,
        string patron = "{Numero} {Nombre}", string categoria = "26", List<string>? fases = null)
    {
        var p = new Plantilla
        {
            Nombre = nombre, Destino = Destino, Categoria = categoria, Patron = patron, Campos = campos,
            Fases = fases ?? [], Carpeta = Path.Combine(Plantillas, nombre),
        };
        Directory.CreateDirectory(p.Arbol);
        foreach (var (rel, texto) in arbol ?? [])
        {
            var f = Path.Combine(p.Arbol, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            if (!rel.EndsWith('/')) File.WriteAllText(f, texto);
        }
        p.Guardar();
        return p;
    }

    /// <summary>Pone una licencia en memoria, sólo para esta prueba, para llegar a las opciones Pro.</summary>
    public void Pro() => typeof(Licencia).GetProperty(nameof(Licencia.Actual))!
        .SetValue(null, new DatosLicencia { Email = "prueba@example.com", Codigo = "MOLD-PRUEB-AAAAA-BBBBB-CCCCC" });

    public void Dispose()
    {
        typeof(Licencia).GetProperty(nameof(Licencia.Actual))!.SetValue(null, null);
        if (configAntes is null) File.Delete(Config.Fichero); else File.WriteAllText(Config.Fichero, configAntes);
        if (registroAntes is null) File.Delete(Registro.Fichero); else File.WriteAllText(Registro.Fichero, registroAntes);
        try { Directory.Delete(Raiz, true); } catch { }
    }
}

/// <summary>La ventana principal, manejada como lo haría quien la usa.</summary>
public static class Pantalla
{
    public static VentanaPrincipal Abrir(int seccion = 0)
    {
        var v = new VentanaPrincipal(seccion, null);
        v.Show();
        Dispatcher.UIThread.RunJobs();
        return v;
    }

    public static List<string> Textos(Window v) =>
        v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>Pulsa el botón que lleva ese texto y deja que la ventana responda.</summary>
    public static void Pulsar(Window v, string texto)
    {
        v.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == texto)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
