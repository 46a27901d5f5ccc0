using System.Collections.Generic;

namespace Solvivan;

/// <summary>Lo que devuelve el motor: la ruta y los avisos.</summary>
public sealed class ResultadoCreacion
{
    public int Carpetas { get; init; }
    public int Ficheros { get; init; }
    public int Sustituciones { get; init; }
    /// <summary>Ficheros que no se han creado por una condición sobre los campos.</summary>
    public int Omitidos { get; init; }
    /// <summary>
    /// The command line prints and opens this path and logs it together with Nombre. Both default
    /// to empty.
    /// </summary>
    public string Ruta { get; init; } = "";
    public string Nombre { get; init; } = "";
    public int Conservados { get; init; }
    public int Sustituidos { get; init; }
    /// <summary>Marcas que han quedado sin valor y se han dejado tal cual, para el aviso.</summary>
    public List<string> MarcasSinValor { get; } = new();
}
