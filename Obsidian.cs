using System.Text;

namespace Solvivan;

/// <summary>
/// Writes a Markdown note with YAML frontmatter, one per case, named after the case folder.
/// </summary>
public static class Obsidian
{
    /// <summary>Genera la nota de Obsidian del expediente: frontmatter con los campos, enlace a la carpeta
    /// y registro de alta. Devuelve la ruta de la nota.</summary>
    public static string EscribirNota(string carpetaNotas, Plantilla p, ResultadoCreacion r, string numero,
        IDictionary<string, string> campos)
    {
        var carpeta = Config.Expandir(carpetaNotas);
        if (string.IsNullOrWhiteSpace(carpeta))
            throw new InvalidOperationException("No hay carpeta de notas configurada.");

        Directory.CreateDirectory(carpeta);
        // Running this again for the same case overwrites the note and loses any log entries added
        // to it.
        var notaPath = Path.Combine(carpeta, Creador.LimpiarNombre(r.Nombre) + ".md");
        StringBuilder nota = new();
        nota.AppendLine("---");
        nota.AppendLine("tipo: expediente");
        nota.AppendLine($"plantilla: \"{p.Nombre}\"");
        if (!string.IsNullOrWhiteSpace(numero)) nota.AppendLine($"numero: \"{numero}\"");
        nota.AppendLine($"creado: {DateTime.Now:yyyy-MM-dd}");
        foreach (var c in p.Campos)
        {
            var clave = Claves.Normalizar(c.Id).Replace(' ', '_');
            // Backslashes are doubled so YAML does not read them as escapes, and double quotes
            // become single quotes so the quoted string is not cut short; fields with no value are
            // still written as "".
            nota.AppendLine($"{clave}: \"{(campos.TryGetValue(c.Id, out var v) ? v.Replace("\\", "\\\\").Replace("\"", "'") : "")}\"");
        }
        // Backslashes become forward slashes so the path is not read as YAML escape sequences.
        nota.AppendLine($"carpeta: \"{r.Ruta.Replace("\\", "/")}\"");
        nota.AppendLine("tags:");
        nota.AppendLine($"  - expediente/{Claves.Normalizar(p.Nombre).Replace(' ', '-')}");
        nota.AppendLine("---");
        nota.AppendLine();
        nota.AppendLine("# " + r.Nombre);
        nota.AppendLine();
        nota.AppendLine($"[{(Idioma.Actual == "en" ? "Open folder" : "Abrir carpeta")}](file:///{Uri.EscapeDataString(r.Ruta.Replace("\\", "/")).Replace("%2F", "/").Replace("%3A", ":")})");
        nota.AppendLine();
        foreach (var c in p.Campos)
            nota.AppendLine($"- **{c.EtiquetaVisible}:** {(campos.TryGetValue(c.Id, out var v) ? v : "")}");
        nota.AppendLine();
        nota.AppendLine("## " + (Idioma.Actual == "en" ? "Log" : "Seguimiento"));
        nota.AppendLine();
        nota.AppendLine($"- {DateTime.Now:yyyy-MM-dd} — {(Idioma.Actual == "en" ? "created" : "creado")}");

        // UTF-8 without a BOM, so the "---" frontmatter is the very first thing in the file.
        File.WriteAllText(notaPath, nota.ToString(), new UTF8Encoding(false));
        return notaPath;
    }
}
