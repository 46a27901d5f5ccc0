using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Compares the folders under a template's destination against the template tree and reports, per
/// case folder, what is missing or left empty.
/// </summary>
public static class Estado
{
    /// <summary>Lista los expedientes creados con la plantilla (carpetas bajo el destino que llevan el ordinal
    /// de su categoría o un marcador).</summary>
    public static List<Expediente> Listar(Plantilla p)
    {
        List<Expediente> lista = [];
        var destino = p.DestinoExpandido();
        if (!Directory.Exists(destino)) return lista;

        var categoria = p.Categoria.Trim();
        // With category "Civil" the pattern accepts "Civil.12" or "Civil.12 Smith" but not
        // "Civil.12b" or "Civil12"; an empty category disables the filter, so every visible folder
        // counts.
        var prefijo = categoria.Length > 0
            ? new Regex("^" + Regex.Escape(categoria) + @"\.\d+(\s|$)")
            : null;

        foreach (var dir in Directory.GetDirectories(destino))
        {
            var nombre = Path.GetFileName(dir);
            // Folders starting with "_" or "." are skipped before the marker is read, so they
            // never show up as case folders even if they carry a marker.
            if (nombre.StartsWith('_') || nombre.StartsWith('.')) continue;
            var marcador = Marcador.Leer(dir);
            var campos = marcador?.Normalizados();
            // Reconoce los expedientes de la plantilla por su ordinal o por su marcador oculto.
            if (prefijo is not null && !prefijo.IsMatch(nombre) && campos is null) continue;

            Expediente e = new()
            {
                Ruta = dir,
                Modificado = Directory.GetLastWriteTime(dir),
                Marcador = marcador,
            };
            // Without a template tree there is nothing to compare against, so the case is listed
            // with empty Faltan and Vacias.
            if (Directory.Exists(p.Arbol))
                Comparar(p.Arbol, dir, "", e, campos);
            e.Plazo = Plazos.PlazoDe(p, marcador);
            lista.Add(e);
        }

        // Newest-looking names first, ignoring case under the current culture.
        return lista.OrderByDescending(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Una entrada condicional solo cuenta si su condición se cumple con esos campos.</summary>
    private static bool Aplica(string nombreConMarcas, Dictionary<string, string>? valores) =>
        !Regex.IsMatch(nombreConMarcas, @"\{(si|no|if|unless)\s*[:| ]", RegexOptions.IgnoreCase)
        || (valores is not null && Creador.EvaluarCondiciones(nombreConMarcas, valores).ok);

    /// <summary>Patrón del nombre de una entrada de la plantilla: las marcas {campo:fmt} se comportan como
    /// un comodín; las condiciones ({si:...} o ;;... dentro) se quitan, porque no nombran nada que ver.</summary>
    private static Regex Patron(string nombreConMarcas)
    {
        // Conditions are stripped first, then the remaining {…} marks split the name; "Informe
        // {cliente}.docx" becomes "^Informe .*\.docx$", so any client name matches.
        var trozos = Regex.Split(Regex.Replace(nombreConMarcas, @"\{(si|no|if|unless)\s*[:| ][^{}]*\}\s*",
            "", RegexOptions.IgnoreCase), @"\{[^{}]*\}");
        return new Regex("^" + string.Join(".*", trozos.Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Gives the readable name reported for a missing entry, with each field mark shown as "…".
    /// </summary>
    private static string SinMarcas(string nombre) =>
        Regex.Replace(Regex.Replace(nombre, @"\{(si|no|if|unless)\s*[:| ][^{}]*\}\s*", "",
            RegexOptions.IgnoreCase), @"\{[^{}]*\}", "…").Trim();

    /// <summary>
    /// Walks the template tree and the case folder side by side; when the case folder is absent,
    /// every template entry below it is reported missing.
    /// </summary>
    private static void Comparar(string arbol, string real, string relativo, Expediente e,
        Dictionary<string, string>? valores)
    {
        var hijosReales = Directory.Exists(real) ? Directory.GetDirectories(real).Select(Path.GetFileName).ToList() : [];
        var ficherosReales = Directory.Exists(real) ? Directory.GetFiles(real).Select(Path.GetFileName).ToList() : [];

        foreach (var carpeta in Directory.GetDirectories(arbol))
        {
            var nombre = Path.GetFileName(carpeta);
            if (!Aplica(nombre, valores)) continue;   // esta carpeta condicional no toca para este expediente
            var esperado = SinMarcas(nombre);
            var rel = relativo.Length == 0 ? esperado : relativo + "\\" + esperado;
            var rx = Patron(nombre);
            // The first real folder that matches is used, so two template folders with overlapping
            // patterns can both resolve to the same real folder.
            var encontrada = hijosReales.FirstOrDefault(x => x is not null && rx.IsMatch(x));
            if (encontrada is null)
            {
                e.Faltan.Add(rel + "\\");
                continue;
            }
            var subReal = Path.Combine(real, encontrada);
            // Una carpeta que la plantilla trae vacía y que sigue vacía en el expediente se señala aparte.
            if (!Directory.EnumerateFileSystemEntries(carpeta).Any()
                && !Directory.EnumerateFileSystemEntries(subReal).Any())
                e.Vacias.Add((relativo.Length == 0 ? encontrada : relativo + "\\" + encontrada) + "\\");
            Comparar(carpeta, subReal,
                relativo.Length == 0 ? encontrada : relativo + "\\" + encontrada, e, valores);
        }
        foreach (var fichero in Directory.GetFiles(arbol))
        {
            var nombre = Path.GetFileName(fichero);
            // Hidden files, "._" resource forks and desktop.ini in the template are never required
            // in the case.
            if (nombre.StartsWith("._") || nombre.StartsWith('.') || nombre.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Aplica(nombre, valores)) continue;
            var rx = Patron(nombre);
            if (ficherosReales.Any(x => x is not null && rx.IsMatch(x))) continue;
            e.Faltan.Add(relativo.Length == 0 ? SinMarcas(nombre) : relativo + "\\" + SinMarcas(nombre));
        }
    }
}
