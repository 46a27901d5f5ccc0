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

        Directory.Move(rutaExpediente, destinoFinal);
        return destinoFinal;
    }
}
