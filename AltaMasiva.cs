/*
 * Creates one expediente per data row of a CSV file, with the header row naming the fields. Each
 * row is turned into a case-insensitive field map, completed with template defaults and the
 * optional preparar hook, then checked by validar. If it passes, it gets a number and is created
 * with Creador.Crear and recorded with Registro.Apuntar. A failing row adds a line-tagged message
 * to Errores and the loop moves on to the next row.
 */
namespace Solvivan;

public sealed class ResultadoMasivo
{
    public int Creados { get; set; }
    public List<string> Errores { get; } = [];
    public List<string> Rutas { get; } = [];
}

/// <summary>Alta masiva desde CSV (separador «;» o «,»): una cabecera con las claves de los campos
/// y una fila por expediente. Si la cabecera incluye «numero», se respeta;
/// si no, el numerador lo asigna.</summary>
public static class AltaMasiva
{
    public static ResultadoMasivo DesdeCsv(string fichero, Plantilla p, string destino, OpcionesCreacion op,
        Func<Plantilla, IDictionary<string, string>, string?> validar,
        Action<Plantilla, IDictionary<string, string>>? preparar = null)
    {
        ResultadoMasivo res = new();
        // Blank lines are dropped before indexing, so the "Line i + 1" in error messages counts
        // only non-blank lines.
        var lineas = File.ReadAllLines(fichero, System.Text.Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList();
        // An empty file or a header-only file returns at once with one error and Creados at zero.
        if (lineas.Count < 2) { res.Errores.Add("El CSV no tiene datos."); return res; }

        // Separador: el que más aparece en la cabecera.
        var sep = lineas[0].Count(c => c == ';') >= lineas[0].Count(c => c == ',') ? ';' : ',';
        var cabeceras = Registro.Partir(lineas[0], sep).Select(c => c.Trim()).ToList();

        for (var i = 1; i < lineas.Count; i++)
        {
            var celdas = Registro.Partir(lineas[i], sep);
            Dictionary<string, string> valores = new(StringComparer.OrdinalIgnoreCase);
            string numero = "";
            // Only columns present in both header and row are read; extra cells are ignored and
            // missing trailing cells leave that field absent.
            for (var c = 0; c < cabeceras.Count && c < celdas.Count; c++)
            {
                if (Claves.Normalizar(cabeceras[c]) == "numero") numero = celdas[c].Trim();
                else valores[cabeceras[c]] = celdas[c].Trim();
            }
            foreach (var campo in p.Campos)
                if (!valores.ContainsKey(campo.Id) && campo.Defecto.Length > 0) valores[campo.Id] = campo.Defecto;
            preparar?.Invoke(p, valores);

            var error = validar(p, valores);
            if (error is not null)
            {
                res.Errores.Add($"{(Idioma.Actual == "en" ? "Line" : "Línea")} {i + 1}: {error}");
                continue;
            }
            // A number is requested only after validation passes, so rejected rows do not take
            // one.
            if (numero.Length == 0) numero = p.SiguienteNumero(destino);

            // A row counts as created only when both Crear and Apuntar succeed; an exception from
            // either is stored as that line's error.
            try
            {
                var r = Creador.Crear(p, valores, numero, destino, op);
                Registro.Apuntar(p.Nombre, numero, r.Nombre, r.Ruta);
                res.Creados++;
                res.Rutas.Add(r.Ruta);
            }
            catch (Exception ex) { res.Errores.Add($"{(Idioma.Actual == "en" ? "Line" : "Línea")} {i + 1}: {ex.Message}"); }
        }
        return res;
    }
}
