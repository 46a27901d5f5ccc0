using System.Text.Json.Serialization;

namespace Solvivan;

/// <summary>
/// Un dato que pide la plantilla: se escribe en el formulario y se pone en las marcas {Id} y {{Id}}.
/// </summary>
public sealed class Campo
{
    public string Id { get; set; } = "";
    public string Etiqueta { get; set; } = "";
    /// <summary>texto, fecha, opciones, sino, importe, numero o lista.</summary>
    public string Tipo { get; set; } = "";
    public List<string> Opciones { get; set; } = new();
    public bool Obligatorio { get; set; }
    /// <summary>Recuerda lo escrito otras veces y lo sugiere.</summary>
    public bool Historial { get; set; }
    public string Defecto { get; set; } = "";
    /// <summary>Expresión regular que debe cumplir el valor.</summary>
    public string Patron { get; set; } = "";
    /// <summary>Se añade al mensaje cuando el valor no cumple el patrón.</summary>
    public string Ayuda { get; set; } = "";
    public string Formula { get; set; } = "";
    /// <summary>Un campo de fecha que es un plazo.</summary>
    public bool Plazo { get; set; }

    [JsonIgnore] public string EtiquetaVisible => Idioma.EtiquetaCampo(Id, Etiqueta);

    /// <summary>El tipo sin tildes ni mayúsculas; vacío es «texto».</summary>
    [JsonIgnore] public string TipoNormalizado => Claves.Normalizar(Tipo) is { Length: > 0 } t ? t : "texto";
}
