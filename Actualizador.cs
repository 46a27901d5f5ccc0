using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Solvivan;

/// <summary>Un fichero de la plantilla candidato a copiarse a un expediente ya creado.</summary>
public sealed class CambioFichero
{
    /// <summary>Ruta relativa al expediente (con los nombres de la versión actual).</summary>
    public string Relativo { get; init; } = "";
    /// <summary>Ruta completa del fichero actual dentro del expediente (puede no existir).</summary>
    public string RutaActual { get; init; } = "";
    /// <summary>Ruta completa del fichero en la plantilla (se rellenará con los datos nuevos).</summary>
    public string RutaPlantilla { get; init; } = "";
    public string NombreNuevo { get; init; } = "";
    public bool Existe { get; init; }
    /// <summary>El usuario lo ha modificado: su contenido difiere del de la plantilla rellena con los
    /// datos de entonces.</summary>
    public bool Editado { get; init; }
    public bool Seleccionado { get; set; }
    public string Estado => !Existe ? "nuevo"
        : Editado ? "editado"
        : "sin tocar";
}

/// <summary>Plan para llevar un expediente ya creado a la versión actual de su plantilla: los ficheros
/// que copiar (los editados por el usuario se marcan y vienen sin tildar) y las carpetas cuyo nombre
/// cambia con los datos nuevos.</summary>
public sealed class PlanActualizacion
{
    public Plantilla Plantilla { get; init; } = null!;
    public Marcador Marcador { get; init; } = null!;
    public Dictionary<string, string> Nuevos { get; init; } = new();
    public Dictionary<string, string> CamposNuevos { get; init; } = new();
    public List<CambioFichero> Ficheros { get; } = [];

    /// <summary>Carpetas cuyo nombre debe cambiar: (ruta relativa vieja, ruta relativa nueva).</summary>
    public List<(string Viejo, string Nuevo)> Carpetas { get; } = [];

    /// <summary>El expediente ya no tiene el nombre que le tocaría.</summary>
    public bool RenombraExpediente => !string.Equals(Path.GetFileName(Marcador.Ruta), NombreExpedienteNuevo, StringComparison.Ordinal);

    public string NombreExpedienteNuevo { get; init; } = "";
}

/// <summary>
/// Brings an existing case folder in line with the current template: Planificar only reads, and
/// Aplicar makes the changes.
/// </summary>
public static class Actualizador
{
    /// <summary>Prepara la actualización del expediente con los campos nuevos, sin tocar nada aún.</summary>
    public static PlanActualizacion Planificar(Plantilla p, string rutaExpediente,
        IDictionary<string, string> camposNuevos, OpcionesCreacion op)
    {
        var marcador = Marcador.Leer(rutaExpediente)
            ?? throw new InvalidOperationException("Este expediente no tiene marcador de Solvivan; no se puede actualizar.");
        // Both value sets keep the case's original number, so only field changes alter the names.
        var viejos = Creador.PrepararValores(p, marcador.Campos, marcador.Numero);
        var nuevos = Creador.PrepararValores(p, camposNuevos, marcador.Numero);
        List<string> sinValor = [];
        // sinValor is collected but never read here.
        Func<string, string> resolverViejo = c => ResolverCon(c, viejos, op, sinValor);
        Func<string, string> resolverNuevo = c => ResolverCon(c, nuevos, op, sinValor);

        PlanActualizacion plan = new()
        {
            Plantilla = p,
            Marcador = marcador,
            Nuevos = nuevos,
            CamposNuevos = camposNuevos.ToDictionary(k => k.Key, v => v.Value),
            NombreExpedienteNuevo = Creador.LimpiarNombre(Creador.SustituirEnNombre(p.Patron, resolverNuevo)),
        };
        if (Directory.Exists(p.Arbol))
            Recorrer(p.Arbol, "", "", plan, viejos, nuevos, op, resolverViejo, resolverNuevo);
        return plan;
    }

    /// <summary>Resuelve una clave [Campo] o [Campo.:fmt] con los valores dados; null si es desconocida.</summary>
    private static string? ResolverCon(string clave, Dictionary<string, string> valores, OpcionesCreacion op,
        List<string> sinValor) => Creador.ResolverMarca(clave, valores, op, sinValor);

    /// <summary>El nombre de una entrada de la plantilla con los campos sustituidos.</summary>
    private static string NombreCon(string nombreOriginal, Dictionary<string, string> valores, OpcionesCreacion op,
        Func<string, string> resolver)
    {
        var nombre = nombreOriginal;
        if (op.Condiciones) nombre = Creador.EvaluarCondiciones(nombre, valores).nombre;
        var r = Creador.LimpiarNombre(Creador.SustituirEnNombre(nombre, resolver));
        // If cleaning empties the name, the raw template name is kept so the entry still has a
        // path.
        return r.Length == 0 ? nombreOriginal : r;
    }

    private static void Recorrer(string arbol, string relViejo, string relNuevo, PlanActualizacion plan,
        Dictionary<string, string> viejos, Dictionary<string, string> nuevos, OpcionesCreacion op,
        Func<string, string> resolverViejo, Func<string, string> resolverNuevo)
    {
        foreach (var carpeta in Directory.GetDirectories(arbol))
        {
            var original = Path.GetFileName(carpeta);
            // Entries whose conditions fail with the new data are left out of the plan; existing
            // copies in the case folder are left as they are.
            if (op.Condiciones && !Creador.EvaluarCondiciones(original, nuevos).ok) continue; // con estos cambios, fuera
            // Paths are tracked twice: the old names locate what is on disk now, and the new names
            // give the rename targets.
            var viejo = Path.Combine(relViejo, NombreCon(original, viejos, op, resolverViejo));
            var nuevo = Path.Combine(relNuevo, NombreCon(original, nuevos, op, resolverNuevo));
            // Only the last segment is compared, because a parent rename is already listed as its
            // own entry.
            if (!string.Equals(Path.GetFileName(viejo), Path.GetFileName(nuevo), StringComparison.Ordinal))
                plan.Carpetas.Add((viejo, nuevo));
            Recorrer(carpeta, viejo, nuevo, plan, viejos, nuevos, op, resolverViejo, resolverNuevo);
        }
        foreach (var fichero in Directory.GetFiles(arbol))
        {
            var original = Path.GetFileName(fichero);
            if (original.StartsWith("._") || original.StartsWith('.') || original.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            if (op.Condiciones && !Creador.EvaluarCondiciones(original, nuevos).ok) continue;
            var anterior = NombreCon(original, viejos, op, resolverViejo);
            var siguiente = NombreCon(original, nuevos, op, resolverNuevo);
            // The file is looked for under the old folder names, because folders are renamed only
            // after the files.
            var enExpediente = Path.Combine(plan.Marcador.Ruta, relViejo, anterior);
            var existe = File.Exists(enExpediente);
            // Editado: si al rellenar la plantilla con los datos de entonces sale el mismo contenido que
            // hay en el expediente, no lo ha tocado nadie.
            var editado = existe && !MismoContenido(fichero, enExpediente, viejos, op);
            plan.Ficheros.Add(new CambioFichero
            {
                Relativo = Path.Combine(relViejo, anterior),
                RutaActual = enExpediente,
                RutaPlantilla = fichero,
                NombreNuevo = siguiente,
                Existe = existe,
                Editado = editado,
                Seleccionado = !editado,    // lo que tú has escrito no se toca sin preguntar
            });
        }
    }

    /// <summary>Si la plantilla rellena con estos datos da el mismo contenido que el fichero del
    /// expediente, este no ha cambiado desde la creación.</summary>
    private static bool MismoContenido(string plantilla, string actual, Dictionary<string, string> viejos,
        OpcionesCreacion op)
    {
        // The extension is kept so RellenarFichero handles the copy the same way as the real file.
        var temp = Path.Combine(Path.GetTempPath(), "Solvivan", Guid.NewGuid().ToString("N") + Path.GetExtension(actual));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            File.Copy(plantilla, temp, overwrite: true);
            // Clears read-only attributes copied from the template so the fill can write to the
            // copy.
            File.SetAttributes(temp, FileAttributes.Normal);
            Creador.RellenarFichero(temp, viejos, op, null);
            // If the fill fails, the file counts as edited, so it is left unticked.
            return Huella(temp) == Huella(actual);
        }
        catch { return false; }     // sin poder mirar, se ofrece
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>El contenido a efectos de decidir: en los Office, las partes XML sin los metadatos de
    /// docProps; en el resto, el fichero entero.</summary>
    public static string Huella(string ruta)
    {
        var ext = Path.GetExtension(ruta).ToLowerInvariant();
        using var sha = SHA256.Create();
        // Office files are zips whose timestamps and docProps change on every save, so only the
        // sorted XML parts are hashed.
        if (!Office.Contains(ext))
            return Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(ruta)));

        StringBuilder sb = new();
        using (var zip = ZipFile.OpenRead(ruta))
            foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                                                     && !e.FullName.StartsWith("docProps"))
                                         .OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                using var r = new StreamReader(e.Open(), Encoding.UTF8);
                sb.Append(e.FullName).Append('\n').Append(r.ReadToEnd()).Append('\n');
            }
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static readonly string[] Office = [".docx", ".dotx", ".xlsx", ".xltx", ".pptx", ".potx"];

    /// <summary>Aplica: copia y rellena los ficheros marcados, renombra los no marcados cuyo nombre cambia
    /// y renombra carpetas. Devuelve la ruta del expediente (cambia si se renombra) y lo hecho.</summary>
    public static (string expediente, int copiados, int movidos) Aplicar(PlanActualizacion plan,
        OpcionesCreacion op, bool renombrarExpediente)
    {
        string expediente = plan.Marcador.Ruta;
        int copiados = 0, movidos = 0;
        List<string> pendientes = [];

        // Files are handled before folders, so each RutaActual still points to a path under the
        // old folder names.
        foreach (var f in plan.Ficheros)
        {
            var carpeta = Path.GetDirectoryName(f.RutaActual)!;
            var destino = Path.Combine(carpeta, f.NombreNuevo);
            if (f.Seleccionado)
            {
                Directory.CreateDirectory(carpeta);
                // Si el nombre cambia, sale el viejo y entra el nuevo.
                if (f.Existe && !string.Equals(f.RutaActual, destino, StringComparison.Ordinal))
                    File.Delete(f.RutaActual);
                File.Copy(f.RutaPlantilla, destino, overwrite: true);
                File.SetAttributes(destino, FileAttributes.Normal);
                Creador.RellenarFichero(destino, plan.Nuevos, op, pendientes);
                copiados++;
            }
            else if (f.Existe && !string.Equals(f.RutaActual, destino, StringComparison.Ordinal) && !File.Exists(destino))
            {
                // No marcado: su contenido se respeta, pero toma el nombre nuevo.
                File.Move(f.RutaActual, destino);
                movidos++;
            }
        }

        // Deepest paths are renamed first, so each parent still has its old name when its children
        // are moved. A child is renamed in place under its old parent path.
        foreach (var c in plan.Carpetas.OrderByDescending(x => x.Viejo.Count(ch => ch == Path.DirectorySeparatorChar)))
        {
            var viejo = Path.Combine(expediente, c.Viejo);
            var nuevo = Path.Combine(expediente, Path.GetDirectoryName(c.Viejo) ?? "", Path.GetFileName(c.Nuevo));
            // A rename is skipped when the source is gone or the target is taken; it is not an
            // error.
            if (!Directory.Exists(viejo) || Directory.Exists(nuevo)) continue;
            Directory.Move(viejo, nuevo);
            movidos++;
        }

        // The marker is saved under the old folder name before the case folder itself is renamed.
        plan.Marcador.Campos = plan.CamposNuevos;
        plan.Marcador.Historial.Add($"{DateTime.Now:yyyy-MM-dd} actualizado");
        plan.Marcador.Guardar(expediente);

        if (renombrarExpediente && plan.RenombraExpediente)
        {
            var nuevaRuta = Path.Combine(Path.GetDirectoryName(expediente)!, plan.NombreExpedienteNuevo);
            // When a folder with the new name already exists, the case folder keeps its name and
            // no error is raised.
            if (!Directory.Exists(nuevaRuta))
            {
                Directory.Move(expediente, nuevaRuta);
                expediente = nuevaRuta;
                movidos++;
            }
        }
        return (expediente, copiados, movidos);
    }

    /// <summary>Rellena un fichero suelto con los datos del expediente (el mismo motor que usa la
    /// plantilla) y, si se le da carpeta de destino, lo deja en ella. Devuelve la ruta del fichero rellenado.</summary>
    public static string RellenarSuelto(string fichero, string rutaExpediente, Plantilla? p,
        OpcionesCreacion op, string? carpetaDestino = null)
    {
        var marcador = Marcador.Leer(rutaExpediente)
            ?? throw new InvalidOperationException("Este expediente no tiene marcador de Solvivan.");
        // Con plantilla, los valores se preparan como al crear el expediente; sin ella, los del marcador.
        var valores = p is not null
            ? Creador.PrepararValores(p, marcador.Campos, marcador.Numero)
            : marcador.Normalizados();
        // Without a destination folder, the file is written into the case folder itself.
        var dirFinal = carpetaDestino ?? rutaExpediente;
        Directory.CreateDirectory(dirFinal);
        var destino = Path.Combine(dirFinal, Creador.LimpiarNombre(
            Creador.SustituirEnNombre(Path.GetFileName(fichero), c => ResolverCon(c, valores, op, []))));
        // When the file already sits at its target name, it is filled in place instead of copied.
        if (!string.Equals(Path.GetFullPath(fichero), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
        {
            // An existing file at the destination is never overwritten.
            if (File.Exists(destino))
                throw new IOException("Ya existe " + Path.GetFileName(destino) + " en el expediente.");
            File.Copy(fichero, destino);
            File.SetAttributes(destino, FileAttributes.Normal);
        }
        Creador.RellenarFichero(destino, valores, op, null);
        return destino;
    }
}
