using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solvivan;

/// <summary>
/// El fichero oculto .solvivan.json de cada expediente: de qué plantilla salió, con qué datos,
/// y su fase.
/// </summary>
public sealed class Marcador
{
    public const string NombreFichero = ".solvivan.json";

    public string Plantilla { get; set; } = "";
    public string? Numero { get; set; }
    public string Creado { get; set; } = "";
    public string Usuario { get; set; } = "";
    public Dictionary<string, string> Campos { get; set; } = new();
    public string Fase { get; set; } = "";
    public string FaseFecha { get; set; } = "";
    public List<string> Historial { get; set; } = new();

    /// <summary>La carpeta del expediente.</summary>
    [JsonIgnore] public string Ruta { get; set; } = "";

    /// <summary>El marcador de un expediente, o null si no tiene o no se puede leer.</summary>
    public static Marcador? Leer(string ruta)
    {
        try
        {
            var f = Path.Combine(ruta, NombreFichero);
            if (!File.Exists(f)) return null;
            var m = JsonSerializer.Deserialize<Marcador>(File.ReadAllText(f), Config.Json);
            if (m is not null) m.Ruta = ruta;
            return m;
        }
        catch { return null; }
    }

    public void Guardar() => Guardar(Ruta);

    public void Guardar(string ruta)
    {
        Ruta = ruta;
        var f = Path.Combine(ruta, NombreFichero);
        // Windows no deja escribir encima de un fichero oculto.
        if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
        File.WriteAllText(f, JsonSerializer.Serialize(this, Config.Json));
        File.SetAttributes(f, FileAttributes.Hidden);
    }

    public void CambiarFase(string fase)
    {
        Fase = fase;
        FaseFecha = DateTime.Now.ToString("yyyy-MM-dd");
        Historial.Add($"{FaseFecha} fase: {fase}");
    }

    /// <summary>Los campos con la clave normalizada, y el número.</summary>
    public Dictionary<string, string> Normalizados()
    {
        var d = new Dictionary<string, string>();
        foreach (var (k, v) in Campos) d[Claves.Normalizar(k)] = v ?? "";
        d["numero"] = Numero ?? "";
        return d;
    }
}
