using System.Text;

namespace Solvivan;

/// <summary>Una línea de registro.csv.</summary>
public sealed record Alta(string Fecha, string Plantilla, string Numero, string Nombre, string Ruta);

/// <summary>
/// registro.csv junto al programa: una línea por proyecto creado. Alimenta Recientes.
/// </summary>
public static class Registro
{
    public static string Fichero => Path.Combine(AppContext.BaseDirectory, "registro.csv");

    public static void Apuntar(string plantilla, string? numero, string nombre, string ruta)
    {
        var nuevo = !File.Exists(Fichero);
        var linea = string.Join(";", new[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm"), plantilla, numero ?? "", nombre, ruta }
            .Select(Celda)) + Environment.NewLine;
        File.AppendAllText(Fichero, (nuevo ? "fecha;plantilla;numero;nombre;ruta" + Environment.NewLine : "") + linea,
            new UTF8Encoding(false));
    }

    /// <summary>Entre comillas si lleva el separador, comillas o saltos de línea.</summary>
    public static string Celda(string s) =>
        s.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>Parte una línea CSV respetando las comillas dobles.</summary>
    public static List<string> Partir(string linea, char sep)
    {
        var celdas = new List<string>();
        var sb = new StringBuilder();
        var comillas = false;
        for (var i = 0; i < linea.Length; i++)
        {
            var c = linea[i];
            if (comillas)
            {
                if (c != '"') sb.Append(c);
                else if (i + 1 < linea.Length && linea[i + 1] == '"') { sb.Append('"'); i++; }
                else comillas = false;
            }
            else if (c == '"') comillas = true;
            else if (c == sep) { celdas.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        celdas.Add(sb.ToString());
        return celdas;
    }

    /// <summary>Las últimas altas, la más reciente primero.</summary>
    public static List<Alta> Recientes(int maximo = 50)
    {
        if (!File.Exists(Fichero)) return [];
        return File.ReadAllLines(Fichero, Encoding.UTF8).Skip(1)
            .Select(l => Partir(l, ';')).Where(c => c.Count >= 5)
            .Select(c => new Alta(c[0], c[1], c[2], c[3], c[4]))
            .Reverse().Take(maximo).ToList();
    }
}
