using System.Diagnostics;

namespace Solvivan;

// Lo que el motor necesita de la plataforma anfitriona.
public interface IPlataforma
{
    // Identificador estable de este equipo.
    string IdEquipo();

    string RutaEjecutable { get; }
}

public sealed class PlataformaGenerica : IPlataforma
{
    public string IdEquipo()
    {
        var f = Path.Combine(Licencia.Carpeta, "equipo.id");
        try
        {
            // An empty or blank file is treated as absent and replaced with a new id.
            if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } id) return id;
            Directory.CreateDirectory(Licencia.Carpeta);
            // Format "N" gives 32 hex digits without dashes.
            string nuevo = Guid.NewGuid().ToString("N");
            File.WriteAllText(f, nuevo);
            return nuevo;
        }
        catch { return Environment.MachineName; }   // último recurso
    }

    public string RutaEjecutable => Environment.ProcessPath ?? "";
}

public static class Plataforma
{
    // Implementación de la plataforma en uso.
    public static IPlataforma Actual { get; set; } = new PlataformaGenerica();

    // Abre con la aplicación que el SO asocia a la extensión; si falla,
    // recurre a "open", "explorer.exe" o "xdg-open".
    public static void Abrir(string ruta)
    {
        try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch
        {
            // The path goes as a single argument, so spaces in it need no quoting.
            try { Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : OperatingSystem.IsWindows() ? "explorer.exe" : "xdg-open", new[] { ruta }) { UseShellExecute = false }); }
            catch { /* sin asociación */ }
        }
    }
}
