using System.Text.Encodings.Web;
using System.Text.Json;

namespace Solvivan;

/// <summary>
/// config.json junto al programa: la carpeta de plantillas, el idioma, las opciones y lo que
/// recuerda la ventana.
/// </summary>
public sealed class Config
{
    public static string Fichero => Path.Combine(AppContext.BaseDirectory, "config.json");

    /// <summary>Nombres en camelCase, lectura sin distinguir mayúsculas y tildes escritas tal cual.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>La carpeta de plantillas tal como se escribió.</summary>
    public string Plantillas { get; set; } = "Plantillas";
    public string Idioma { get; set; } = "auto";
    public Opciones Opciones { get; set; } = new();
    public string ServidorLicencias { get; set; } = "https://sitio-producto.example/licencia";
    public string VersionOmitida { get; set; } = "";
    public double? VentanaX { get; set; }
    public double? VentanaY { get; set; }
    public double? VentanaAncho { get; set; }
    public double? VentanaAlto { get; set; }
    public bool VentanaMaximizada { get; set; }

    [System.Text.Json.Serialization.JsonIgnore] public string CarpetaPlantillas => Expandir(Plantillas);

    /// <summary>
    /// Las opciones con que se trabaja: sin licencia, las Pro van apagadas aunque estén guardadas.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Opciones OpcionesEfectivas => Licencia.Activa ? Opciones : Opciones with
    {
        MarcasConFormato = false, TiposDeCampo = false, CamposCalculados = false, IndiceExpediente = false,
        EstadoExpedientes = false, Archivar = false, NotaObsidian = false, ActualizarExpediente = false,
        RellenarSuelto = false, Listas = false, VistaPrevia = false, Fases = false, Plazos = false,
        ExportarLista = false, Buscar = false, ExportarImportar = false, AvisoEdicionConcurrente = false,
        AltaMasiva = false,
    };

    /// <summary>Sin fichero, o si no se puede leer, los valores de fábrica.</summary>
    public static Config Cargar()
    {
        try
        {
            if (File.Exists(Fichero))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(Fichero), Json) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Guardar() => File.WriteAllText(Fichero, JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Expande variables de entorno y «~»; una ruta relativa se toma desde la carpeta del programa.
    /// </summary>
    public static string Expandir(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return "";
        var r = Environment.ExpandEnvironmentVariables(ruta.Trim());
        if (r == "~" || r.StartsWith("~/") || r.StartsWith("~\\"))
            r = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + r[1..];
        return Path.GetFullPath(r, AppContext.BaseDirectory);
    }
}
