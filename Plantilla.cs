using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solvivan;

// Una plantilla de expediente: dónde se archiva, qué se recoge (árbol del
// expediente) y qué se guarda en plantilla.json para reutilizarlo.
public sealed class Plantilla
{
    public bool Muestra { get; set; }
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Destino { get; set; } = "";
    public string Categoria { get; set; } = "";         // prefijo para autonumerar ("02" + "." + Numero = "02.12")
    public string Patron { get; set; } = "{Numero} {Nombre}";
    public List<Campo> Campos { get; set; } = new();
    public List<string> Fases { get; set; } = new();
    // La unidad de esta plantilla.
    public string Unidad { get; set; } = "";

    // Solo en memoria: la carpeta de donde se cargó.
    [JsonIgnore] public string Carpeta { get; set; } = "";
    [JsonIgnore] public string Arbol => Path.Combine(Carpeta, "Arbol");
    [JsonIgnore] public string FicheroJson => Path.Combine(Carpeta, "plantilla.json");
    /// <summary>
    /// Holds the UTC write time of plantilla.json as last read or written here; ModificadoPorOtro
    /// compares the file against it.
    /// </summary>
    [JsonIgnore] public DateTime CargadoEn { get; set; }

    public string DestinoExpandido() => Config.Expandir(Destino);

    // ¿El patrón usa {Numero} o su sinónimo {Número}?
    public bool UsaNumero =>
        Patron.Contains("{Numero}", StringComparison.OrdinalIgnoreCase)
        || Patron.Contains("{Número}", StringComparison.OrdinalIgnoreCase);

    // Lee todas las plantillas de una carpeta. En `avisos` vuelven las anomalías
    // que no impiden cargarlas (sin carpeta Arbol, campos sin id…) y las que sí
    // impiden una (plantilla.json corrupta).
    public static List<Plantilla> CargarTodas(string carpetaPlantillas, out List<string> avisos)
    {
        avisos = new List<string>();
        var lista = new List<Plantilla>();
        if (!Directory.Exists(carpetaPlantillas)) return lista;
        // Sorted ignoring case in the current culture, so templates always come back in a fixed
        // order whatever the file system returns.
        foreach (string dir in Directory.GetDirectories(carpetaPlantillas).OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
        {
            string f = Path.Combine(dir, "plantilla.json");
            if (!File.Exists(f)) continue;   // carpeta sin plantilla.json: no es una plantilla
            try
            {
                var p = Cargar(dir);
                if (!Directory.Exists(p.Arbol)) avisos.Add($"«{p.Nombre}»: no tiene carpeta Arbol; creará el expediente vacío.");
                foreach (var campo in p.Campos.Where(c => string.IsNullOrWhiteSpace(c.Id)))
                    avisos.Add($"«{p.Nombre}»: hay un campo sin id en plantilla.json.");
                // Fields without an id are dropped only after being warned about, one warning
                // each, so the list that comes back never holds them.
                p.Campos.RemoveAll(c => string.IsNullOrWhiteSpace(c.Id));
                lista.Add(p);
            }
            catch (Exception e) { avisos.Add($"«{Path.GetFileName(dir)}»: plantilla.json no se puede leer: {e.Message}"); }
        }
        return lista;
    }

    public static Plantilla Cargar(string dir)
    {
        var f = Path.Combine(dir, "plantilla.json");
        // A file holding the JSON literal null deserializes to null, which is turned into an
        // exception so the caller's warning path handles it.
        var p = JsonSerializer.Deserialize<Plantilla>(File.ReadAllText(f, System.Text.Encoding.UTF8), Config.Json) ?? throw new InvalidDataException("vacío");
        p.Carpeta = dir;
        p.CargadoEn = File.GetLastWriteTimeUtc(f);
        // With no name in the JSON, the folder name is used, so warnings and lists always have a
        // label.
        if (string.IsNullOrWhiteSpace(p.Nombre)) p.Nombre = Path.GetFileName(dir);
        return p;
    }

    /// <summary>
    /// The one-second margin keeps timestamp rounding on our own save from reading as a change made
    /// by someone else.
    /// </summary>
    public bool ModificadoPorOtro() => File.Exists(FicheroJson) && File.GetLastWriteTimeUtc(FicheroJson) > CargadoEn.AddSeconds(1);

    public void Guardar()
    {
        File.WriteAllText(FicheroJson, JsonSerializer.Serialize(this, Config.Json), System.Text.Encoding.UTF8);
        // Stores the time the file system actually recorded, not the clock, so the next
        // ModificadoPorOtro check starts from our own write.
        CargadoEn = File.GetLastWriteTimeUtc(FicheroJson);
    }

    // ── Autonumeración ──────────────────────────────────────────────────────
    // Mira las carpetas que ya cuelgan de "destino" y devuelve el siguiente
    // "Numero" para la categoría: con Categoria = "02" → "02.13" si la mayor
    // carpeta de esa categoría es "02.12 …". El número se rellena con ceros
    // hasta el ancho del más ancho usado, como mínimo 2.
    public string SiguienteNumero(string destino)
    {
        if (string.IsNullOrWhiteSpace(Categoria)) return "";
        string cat = Categoria.Trim();
        int siguiente = 0, ancho = 2;
        if (Directory.Exists(destino))
            foreach (string dir in Directory.GetDirectories(destino))
            {
                // The lookahead requires a space or the end after the digits: "02.12 Foo" matches,
                // "02.12b" does not.
                var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(dir), @"^(\d+)\.(\d+)(?=\s|$)");
                // Compared as text, so Categoria "2" does not match folders "02.x".
                if (!m.Success || m.Groups[1].Value != cat) continue;
                // A run of digits too long for int makes Parse throw; the call does not catch it.
                int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (n > siguiente) siguiente = n;
                ancho = Math.Max(ancho, m.Groups[2].Value.Length);
            }
        // With no matching folder this gives cat + ".01"; with "02.7" and "02.012" present it
        // gives "02.013".
        return cat + "." + (siguiente + 1).ToString(CultureInfo.InvariantCulture).PadLeft(ancho, '0');
    }
}
