using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;

namespace Solvivan;

internal static class Program
{
    /// <summary>Sección con la que arranca la ventana (--ver-…) y destino pedido con «--destino».</summary>
    public static int Seccion;
    public static string? Destino;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    /// <summary>Fichero donde se apuntan los fallos no atrapados.</summary>
    public static string FicheroErrores => Path.Combine(Path.GetTempPath(), "Solvivan", "errores.log");

    public static void Apuntar(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FicheroErrores)!);
            File.AppendAllText(FicheroErrores,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Solvivan {Licencia.VersionApp()} {Environment.OSVersion}\n{ex}\n\n");
        }
        catch { }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Crashes are appended to the temp log before the process dies; Apuntar swallows its own
        // errors so logging never throws again.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Apuntar(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Apuntar(e.Exception);
        Plataforma.Actual = PlataformaEscritorio.Detectar();
        Licencia.Cargar();

        // Modo de órdenes: sin ventana
        if (Cli.EsCli(args))
        {
            // En Windows, imprimir en la consola del padre.
            if (OperatingSystem.IsWindows())
                try { AttachConsole(-1); } catch { }
            // UTF-8 output so accented text survives in the console.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            int codigoCli = Cli.Ejecutar(args);
            // Flush before returning the exit code so nothing buffered is lost when the process
            // ends.
            Console.Out.Flush();
            return codigoCli;
        }

        // `Solvivan --ver-plantillas|--ver-expedientes|--ver-opciones|--ver-marcas|--ver-ayuda|--ver-licencia`
        // ARRANCA la aplicación en esa sección.
        Seccion = args.Contains("--ver-plantillas") ? 1
            : args.Contains("--ver-expedientes") ? 2
            : args.Contains("--ver-opciones") ? 3
            : args.Contains("--ver-marcas") ? 4
            : args.Contains("--ver-ayuda") ? 5
            : args.Contains("--ver-licencia") ? 6 : 0;
        // The loop stops one short of the end so args[i + 1] always exists; a trailing «--destino»
        // with no value is ignored, and if repeated the last one wins. A relative path is taken from
        // the current folder, as on the command line.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--destino") Destino = Path.GetFullPath(args[i + 1]);

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new Avalonia.Media.FontManagerOptions
            {
                DefaultFamilyName = "fonts:Inter#Inter",
            })
            .LogToTrace();
}
