using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>Plantillas como ficheros .solvivan (un zip con plantilla.json y el árbol) para enviarlas a
/// un compañero. Importarlas crea la plantilla en la carpeta de plantillas si no hay ya una con ese
/// nombre.</summary>
public static class Paquetes
{
    public const string Extension = ".solvivan";

    public static void Exportar(Plantilla p, string ficheroDestino)
    {
        // CreateFromDirectory fails if the target already exists, so the old package is removed
        // first.
        if (File.Exists(ficheroDestino)) File.Delete(ficheroDestino);
        ZipFile.CreateFromDirectory(p.Carpeta, ficheroDestino, CompressionLevel.Optimal, includeBaseDirectory: false);
    }

    /// <summary>Importa el paquete en la carpeta de plantillas; devuelve la carpeta creada.
    /// El nombre de la plantilla y de carpeta se toma de plantilla.json.</summary>
    public static string Importar(string fichero, string carpetaPlantillas)
    {
        using var zip = ZipFile.OpenRead(fichero);

        // Nombre de la plantilla dentro del paquete.
        var entry = zip.GetEntry("plantilla.json")
            ?? throw new InvalidDataException("El fichero no contiene plantilla.json.");
        string nombre;
        using (var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8))
        {
            var texto = reader.ReadToEnd();
            // The name is taken with a regex rather than a JSON parser; escaped quotes inside the
            // name end the match early. If nothing matches, the package file name is used.
            var m = Regex.Match(texto, @"""nombre""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
            nombre = m.Success ? m.Groups[1].Value : Path.GetFileNameWithoutExtension(fichero);
        }

        var destino = Path.Combine(carpetaPlantillas, Creador.LimpiarNombre(nombre));
        // Importing never merges into an existing template.
        if (Directory.Exists(destino))
            throw new IOException("Ya hay una plantilla llamada «" + nombre + "».");

        Directory.CreateDirectory(destino);
        // A trailing separator is added so "Plantillas\Foo" does not accept "Plantillas\FooBar" as
        // a prefix.
        var raiz = Path.GetFullPath(destino).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (var e in zip.Entries)
        {
            var ruta = Path.GetFullPath(Path.Combine(destino, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose resolved path falls outside the new template folder (for example
            // through "..") are skipped without any error.
            if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue; // fuera de la carpeta de destino
            // Zip directory entries end in "/" and have no content to extract.
            if (e.FullName.EndsWith("/"))
                Directory.CreateDirectory(ruta);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                // ExtractToFile without overwrite throws if a duplicate entry name is already
                // written.
                e.ExtractToFile(ruta);
            }
        }
        return destino;
    }
}
