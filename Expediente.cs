namespace Solvivan;

/// <summary>
/// Un expediente ya creado: su carpeta, su marcador y lo que le falta.
/// </summary>
public sealed class Expediente
{
    public string Ruta { get; init; } = "";

    public string Nombre => Path.GetFileName(Ruta);

    public DateTime Modificado { get; init; }

    public Marcador? Marcador { get; init; }

    /// <summary>
    /// A case with no marker has an empty stage, never null.
    /// </summary>
    public string Fase => Marcador?.Fase ?? "";

    public (string etiqueta, DateTime fecha, int dias)? Plazo { get; set; }

    public List<string> Faltan { get; } = [];

    public List<string> Vacias { get; } = [];

    /// <summary>
    /// A case is complete only when nothing is missing and nothing is empty.
    /// </summary>
    public bool Completo => Faltan.Count == 0 && Vacias.Count == 0;

    /// <summary>Nombre, fase y valores de los campos, normalizados para buscar.</summary>
    public string TextoBusqueda
    {
        get
        {
            IEnumerable<string>? valores = Marcador?.Campos.Values;
            // The text is normalized as a whole so a search matches regardless of case and
            // accents.
            return Claves.Normalizar(string.Concat(
                Nombre, " ", Fase, " ", string.Join(" ", valores ?? Enumerable.Empty<string>())));
        }
    }
}
