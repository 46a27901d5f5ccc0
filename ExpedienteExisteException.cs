using System.IO;

namespace Solvivan;

/// <summary>
/// El destino del expediente ya existe.
/// </summary>
public sealed class ExpedienteExisteException : IOException
{
    /// <summary>El destino que estaba ocupado.</summary>
    public string Ruta { get; }
    /// <summary>
    /// The message is localised in the language active when the exception is thrown. Catching
    /// IOException also catches this.
    /// </summary>
    public ExpedienteExisteException(string ruta) : base(Idioma.T("crear.existe", ruta)) => Ruta = ruta;
}
