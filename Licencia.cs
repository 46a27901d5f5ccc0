using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Fallo de la activación, con su código ("formato", "red", "no_existe", "email", "revocada",
/// "liberada", "sin_equipos", "firma", "servidor"); con "sin_equipos", en cuántos equipos está ya.
/// </summary>
public sealed class ErrorLicencia(string codigo, int equipos = 0) : Exception("licencia: " + codigo)
{
    public string Codigo { get; } = codigo;
    public int Equipos { get; } = equipos;
}

public static class Equipo
{
    /// <summary>El nombre de este equipo, tal como se le muestra al usuario y al servidor.</summary>
    public static string Nombre => Environment.MachineName;
}

/// <summary>
/// La licencia tal como la firma el servidor y se guarda en licencia.json.
/// </summary>
public sealed class DatosLicencia
{
    public string Email { get; set; } = "";
    public string Codigo { get; set; } = "";

    /// <summary>La fecha de activación en ISO 8601, tal como llegó: es lo que va firmado.</summary>
    [JsonPropertyName("activadaEn")]
    public string Fecha { get; set; } = "";

    /// <summary>La fecha de activación leída de <see cref="Fecha"/>.</summary>
    [JsonIgnore]
    public DateTime ActivadaEn
    {
        get => DateTime.TryParse(Fecha, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? (d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d) : default;
        set => Fecha = value.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>El identificador del equipo activado (Plataforma.Actual.IdEquipo()).</summary>
    public string Equipo { get; set; } = "";

    /// <summary>Firma ECDSA P-256 / SHA-256 del servidor, en base64.</summary>
    public string Firma { get; set; } = "";

    /// <summary>
    /// El texto firmado: una línea fija y luego email, código, fecha y equipo, unidos por "\n".
    /// </summary>
    public string TextoFirmado() => string.Join("\n", "solvivan-licencia-1", Email, Codigo, Fecha, Equipo);
}

/// <summary>
/// Solvivan Pro en este equipo: la licencia guardada, su activación y su liberación.
/// </summary>
public static class Licencia
{
    /// <summary>
    /// Clave pública del servidor (SubjectPublicKeyInfo, P-256). La privada no está en este
    /// programa ni en su repositorio.
    /// </summary>
    private const string ClavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEI/FN1eWoWWSo2vYmj+qL7hLRokDFtsftyvdtoTLV31ZJggUhGdBRtVGnMfc0BF81kMhCywo3lLRdSFzU2YB9oQ==";

    private static readonly Regex FormaCodigo = new(@"^MOLD(-[A-Z0-9]{5}){4}\z");

    private static readonly string[] Codigos =
        ["formato", "red", "no_existe", "email", "revocada", "liberada", "sin_equipos", "firma", "servidor"];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>La carpeta de datos del usuario (ApplicationData/Solvivan).</summary>
    public static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvivan");

    public static string Fichero => Path.Combine(Carpeta, "licencia.json");

    /// <summary>La licencia comprobada de este equipo, o null. Solo la ponen Cargar y ActivarAsync.</summary>
    public static DatosLicencia? Actual { get; private set; }

    public static bool Activa => Actual != null;

    public static string VersionApp() => typeof(Licencia).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// Lee licencia.json y la da por buena solo si su firma es válida y es de este equipo.
    /// </summary>
    public static void Cargar()
    {
        Actual = null;
        try
        {
            if (!File.Exists(Fichero)) return;
            var d = JsonSerializer.Deserialize<DatosLicencia>(File.ReadAllText(Fichero), Config.Json);
            if (d != null && Vale(d)) Actual = d;
        }
        catch { }
    }

    /// <summary>¿Firmada por el servidor y para este equipo?</summary>
    private static bool Vale(DatosLicencia d)
    {
        try
        {
            // A missing field or a newline inside one (two licences could share one signed text)
            // fails at once.
            if (new[] { d.Email, d.Codigo, d.Fecha, d.Equipo, d.Firma }.Any(c => c is null || c.Contains('\n'))
                || d.Equipo.Length == 0 || d.Equipo != Plataforma.Actual.IdEquipo()) return false;
            var firma = Convert.FromBase64String(d.Firma);
            var datos = Encoding.UTF8.GetBytes(d.TextoFirmado());
            using var clave = ECDsa.Create();
            clave.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClavePublica), out _);
            // The server may send the raw r||s form or the DER form.
            return clave.VerifyData(datos, firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                || clave.VerifyData(datos, firma, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    /// <summary>
    /// Activa la licencia en este equipo: pide al servidor la licencia firmada, la comprueba y
    /// la guarda. Cada fallo es un <see cref="ErrorLicencia"/>.
    /// </summary>
    public static async Task ActivarAsync(string email, string codigo)
    {
        email = (email ?? "").Trim();
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        if (email.Length == 0 || !FormaCodigo.IsMatch(codigo)) throw new ErrorLicencia("formato");

        var (estado, texto) = await Enviar(new JsonObject
        {
            ["email"] = email, ["codigo"] = codigo, ["equipo"] = Plataforma.Actual.IdEquipo(),
            ["nombre"] = Equipo.Nombre, ["version"] = VersionApp(),
        });

        JsonObject respuesta;
        try { respuesta = JsonNode.Parse(texto) as JsonObject ?? throw new ErrorLicencia("servidor"); }
        catch (Exception e) when (e is not ErrorLicencia) { throw new ErrorLicencia("servidor"); }

        if (Texto(respuesta["error"]) is { Length: > 0 } error)
        {
            // The window tells of three computers; the server's own number wins when it sends one.
            int equipos = respuesta["equipos"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 3;
            throw new ErrorLicencia(error, equipos);
        }
        if (estado < 200 || estado > 299 || respuesta["licencia"] is not JsonObject lic)
            throw new ErrorLicencia("servidor");

        DatosLicencia? datos;
        try { datos = lic.Deserialize<DatosLicencia>(Config.Json); }
        catch { throw new ErrorLicencia("firma"); }
        if (datos == null || !Vale(datos)) throw new ErrorLicencia("firma");

        Actual = datos;
        // A licence that verified stays on for this run even if the file cannot be written.
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Fichero, JsonSerializer.Serialize(datos, Config.Json));
        }
        catch { }
    }

    /// <summary>
    /// Avisa al servidor de que este equipo deja la licencia (si falla, da igual) y la olvida aquí.
    /// </summary>
    public static async Task LiberarAsync()
    {
        if (Actual is { } d)
            try
            {
                await Enviar(new JsonObject
                {
                    ["accion"] = "liberar", ["email"] = d.Email, ["codigo"] = d.Codigo,
                    ["equipo"] = d.Equipo, ["nombre"] = Equipo.Nombre, ["version"] = VersionApp(),
                });
            }
            catch { }
        try { File.Delete(Fichero); } catch { }
        Actual = null;
    }

    /// <summary>El texto "lic.err.*" del fallo; un código desconocido da "lic.err.servidor".</summary>
    public static string MensajeError(ErrorLicencia e)
        => Codigos.Contains(e.Codigo)
            ? Idioma.T("lic.err." + e.Codigo, e.Equipos)
            : Idioma.T("lic.err.servidor");

    /// <summary>
    /// POST del JSON al servidor de licencias; devuelve el estado HTTP y el cuerpo. Sin respuesta
    /// (sin conexión, rechazada, tiempo agotado, dirección inválida): ErrorLicencia("red").
    /// </summary>
    private static async Task<(int estado, string texto)> Enviar(JsonObject cuerpo)
    {
        try
        {
            using var contenido = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
            using var r = await Http.PostAsync(Config.Cargar().ServidorLicencias, contenido);
            return ((int)r.StatusCode, await r.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or IOException or InvalidOperationException or UriFormatException or NotSupportedException)
        {
            throw new ErrorLicencia("red");
        }
    }

    private static string Texto(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
}
