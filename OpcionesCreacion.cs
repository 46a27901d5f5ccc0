namespace Solvivan;

/// <summary>Las opciones con que se crea un expediente.</summary>
public sealed record OpcionesCreacion
{
    /// <summary>Formatear las marcas que lo piden.</summary>
    public bool Formato { get; init; }
    /// <summary>Los tipos de campo.</summary>
    public bool Condiciones { get; init; }
    /// <summary>El índice del expediente.</summary>
    public bool Indice { get; init; }
    /// <summary>Las listas.</summary>
    public bool Listas { get; init; }
    /// <summary>El idioma del resultado.</summary>
    public string Idioma { get; init; } = "es";
    /// <summary>Qué hacer con una carpeta que ya está ahí.</summary>
    public SiExiste SiExiste { get; init; }

    /// <summary>La que corresponde a la configuración de Solvivan.</summary>
    public static OpcionesCreacion De(Opciones o) => new()
    {
        Formato = o.MarcasConFormato,
        Condiciones = o.TiposDeCampo,
        Indice = o.IndiceExpediente,
        Listas = o.Listas,
        Idioma = Solvivan.Idioma.Actual
    };
}
