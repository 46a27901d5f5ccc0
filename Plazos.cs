namespace Solvivan;

/// <summary>Los plazos de un expediente: los campos de fecha marcados como plazo.</summary>
public static class Plazos
{
    /// <summary>
    /// El plazo más cercano del expediente, con los días que faltan (negativos si ya pasó); null
    /// sin marcador, sin plazos o en la última fase, que lo cierra.
    /// </summary>
    public static (string etiqueta, DateTime fecha, int dias)? PlazoDe(Plantilla p, Marcador? m)
    {
        if (m is null || (p.Fases.Count > 0 && m.Fase == p.Fases[^1])) return null;
        var valores = m.Normalizados();
        (string etiqueta, DateTime fecha, int dias)? mejor = null;
        foreach (var c in p.Campos.Where(c => c.Plazo))
        {
            if (!valores.TryGetValue(Claves.Normalizar(c.Id), out var v)
                || !DateTime.TryParseExact(v.Trim(), ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy"],
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var f))
                continue;
            if (mejor is null || f < mejor.Value.fecha)
                mejor = (c.EtiquetaVisible, f, (f.Date - DateTime.Today).Days);
        }
        return mejor;
    }

    /// <summary>«vence hoy», «5 días», «vencido hace 3 días».</summary>
    public static string Texto(int dias) =>
        dias == 0 ? Idioma.T("plazos.hoy")
        : dias > 0 ? Idioma.T("plazos.dias", dias)
        : Idioma.T("plazos.vencido", -dias);
}
