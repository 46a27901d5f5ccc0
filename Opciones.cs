/*
 * Holds the options-window switches as a record of settable properties. Every bool starts false,
 * the strings start empty, and DiasAviso starts at 7. The Crear section reads several of them
 * (VistaPrevia, AltaMasiva, CamposCalculados, TiposDeCampo, Listas, NotaObsidian) to decide which
 * buttons and controls it builds.
 */
namespace Solvivan;

/// <summary>
/// Lo que se activa en la ventana de opciones. Todo apagado de fábrica.
/// </summary>
public sealed record Opciones
{
    public bool MarcasConFormato { get; set; }
    public bool TiposDeCampo { get; set; }
    public bool CamposCalculados { get; set; }
    public bool IndiceExpediente { get; set; }
    public bool EstadoExpedientes { get; set; }
    public bool Archivar { get; set; }
    public string CarpetaArchivo { get; set; } = "";
    public bool NotaObsidian { get; set; }
    /// <summary>
    /// When NotaObsidian is on, CrearAsync passes this folder to Obsidian.EscribirNota.
    /// </summary>
    public string CarpetaNotas { get; set; } = "";
    public bool ActualizarExpediente { get; set; }
    public bool RellenarSuelto { get; set; }
    public bool Listas { get; set; }
    public bool VistaPrevia { get; set; }
    public bool Fases { get; set; }
    public bool Plazos { get; set; }
    public int DiasAviso { get; set; } = 7;
    public bool ExportarLista { get; set; }
    public bool Buscar { get; set; }
    public bool Actualizaciones { get; set; }
    public string UrlActualizaciones { get; set; } = "";
    public bool ExportarImportar { get; set; }
    public bool AvisoEdicionConcurrente { get; set; }
    public bool AltaMasiva { get; set; }
    public bool RecordarVentana { get; set; }
    public bool Atajos { get; set; }
    public bool Validacion { get; set; }
    public bool ModoOscuro { get; set; }
}
