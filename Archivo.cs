namespace Solvivan;

/// <summary>Archivo del papel: un expediente cerrado se mueve fuera de la vista, a su carpeta de
/// archivo, bajo una subcarpeta por año.</summary>
public static class Archivo
{
    /// <summary>Mueve el expediente al archivo y devuelve la ruta nueva.</summary>
    public static string Archivar(string rutaExpediente, string carpetaArchivo)
    {
        // The archive path may contain variables that Config.Expandir resolves, so an empty result
        // after expansion also counts as not configured.
        var destino = Config.Expandir(carpetaArchivo);
        if (string.IsNullOrWhiteSpace(destino))
            throw new InvalidOperationException("No hay carpeta de archivo configurada.");

        // The year comes from the moment of archiving, not from when the case was created or
        // closed.
        var carpetaAno = Path.Combine(destino, DateTime.Now.Year.ToString());
        Directory.CreateDirectory(carpetaAno);

        var destinoFinal = Path.Combine(carpetaAno, Path.GetFileName(rutaExpediente));
        // An existing folder is never overwritten or merged; the move is refused instead.
        if (Directory.Exists(destinoFinal))
            throw new IOException("Ya existe en el archivo:\n" + destinoFinal);

        Mover(rutaExpediente, destinoFinal);
        return destinoFinal;
    }

    /// <summary>Mueve una carpeta; a otro disco, donde Directory.Move no llega, la copia y borra la original.</summary>
    public static void Mover(string origen, string destino)
    {
        try { Directory.Move(origen, destino); }
        catch (IOException) when (Directory.Exists(origen) && !Directory.Exists(destino))
        {
            foreach (var d in Directory.GetDirectories(origen, "*", SearchOption.AllDirectories).Prepend(origen))
                Directory.CreateDirectory(Path.Combine(destino, Path.GetRelativePath(origen, d)));
            foreach (var f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(destino, Path.GetRelativePath(origen, f)));
            Directory.Delete(origen, true);
        }
    }
}
