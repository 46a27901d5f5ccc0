using System.Globalization;
using System.Text;

namespace Solvivan;

public static class Claves
{
    // Quita tildes y pasa a minúsculas.
    public static string Normalizar(string? s) =>
        (s ?? "").Trim().Normalize(NormalizationForm.FormD)
           .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
           .Aggregate(new StringBuilder(), (b, c) => b.Append(char.ToLowerInvariant(c)))
           .ToString().Normalize(NormalizationForm.FormC);

    // ¿Un valor que se mira como si fuera un booleano es verdadero? No distingue
    // mayúsculas ni tildes. Lo falso son el vacío y los cinco nombres de siempre
    // ("no", "false", "0", "falso", "off"); todo lo demás se toma por verdadero.
    public static bool EsVerdadero(string? valor)
    {
        // FormD splits "Falso" with an accented "a" into letter plus mark, so dropping marks makes
        // it equal "falso".
        string v = Normalizar(valor);
        // Any other text, including "n" or "nope", counts as true.
        return v.Length > 0 && v != "no" && v != "false" && v != "0" && v != "falso" && v != "off";
    }
}
