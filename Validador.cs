using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Comprueba los valores de los campos antes de crear. Una regla mal escrita no bloquea.
/// </summary>
public static class Validador
{
    /// <summary>El mensaje del primer fallo, o null si todo vale.</summary>
    public static string? Comprobar(Plantilla p, IDictionary<string, string> campos, Opciones op)
    {
        foreach (var c in p.Campos)
        {
            campos.TryGetValue(c.Id, out var valor);
            // An absent value and whitespace are both treated as empty, and the checks use the
            // trimmed value.
            string v = (valor ?? "").Trim();

            if (c.Obligatorio && v.Length == 0)
                return Idioma.T("obligatorio", c.EtiquetaVisible);

            // Only non-empty values are checked against the pattern, so an empty optional field
            // passes.
            if (op.Validacion && v.Length > 0 && !string.IsNullOrWhiteSpace(c.Patron))
            {
                // The first failure in field order wins. An invalid pattern throws, and the throw
                // is swallowed so the field is accepted.
                try { if (!Regex.IsMatch(v, c.Patron)) return Idioma.T("validacion.fallo", c.EtiquetaVisible) + (c.Ayuda.Length > 0 ? " " + c.Ayuda : ""); }
                catch { /* patrón inválido: no bloquea */ }
            }

            // Choices are compared case-insensitively. An empty choice list accepts any value.
            if (op.TiposDeCampo && v.Length > 0 && c.TipoNormalizado == "opciones" && c.Opciones.Count > 0
                && !c.Opciones.Any(o => o.Equals(v, StringComparison.OrdinalIgnoreCase)))
                return Idioma.T("validacion.opcion", c.EtiquetaVisible, string.Join(", ", c.Opciones));
        }
        return null;
    }
}
