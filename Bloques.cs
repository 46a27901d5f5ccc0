using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Listas y bloques repetidos: lo que va entre <c>{{#Id}}</c> y <c>{{/Id}}</c> se repite por cada
/// elemento del campo Id; dentro, <c>{{.}}</c> es el elemento, <c>{{.1}}</c> <c>{{.2}}</c> sus partes
/// separadas por <c>|</c> y <c>{{#}}</c> su número de orden. Las demás marcas se dejan para después.
/// </summary>
public static class Bloques
{
    private static readonly Regex Marca = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
    private static readonly Regex Apertura = new(@"\{\{\s*#\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
    private static readonly Regex Cierre = new(@"\{\{\s*/\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);
    // A block mark of the XML, once read past the tags, becomes \u0001index\u0002: a control
    // character that XML 1.0 does not allow, so it cannot clash with the document.
    private static readonly Regex Ficha = new("\u0001(\\d+)\u0002", RegexOptions.Compiled);

    /// <summary>Los elementos de un valor de lista: uno por línea o separados por «;;», sin blancos
    /// alrededor y sin los vacíos.</summary>
    public static List<string> Elementos(string valor) =>
        (valor ?? "").Replace(";;", "\n").Split('\n')
            .Select(e => e.Trim()).Where(e => e.Length > 0).ToList();

    /// <summary>Un valor de lista en una línea, sus elementos unidos con comas (nombres, índice); otro
    /// valor, tal cual.</summary>
    public static string EnUnaLinea(string valor) =>
        valor.Contains('\n') || valor.Contains(";;") ? string.Join(", ", Elementos(valor)) : valor;

    /// <summary>Expande los bloques de un fichero de texto. Un bloque cuyo campo no tiene valor se
    /// queda tal cual; una lista vacía lo quita. Una marca de bloque sola en su línea se va con
    /// la línea.</summary>
    public static string ExpandirTexto(string texto, Dictionary<string, string> valores, ref int n)
    {
        var sb = new StringBuilder(texto.Length);
        var i = 0;
        for (var a = Apertura.Match(texto); a.Success; a = Apertura.Match(texto, i))
        {
            var id = Claves.Normalizar(a.Groups[1].Value);
            var c = id.Length > 0 && valores.ContainsKey(id) ? Cierre.Match(texto, a.Index + a.Length) : Match.Empty;
            while (c.Success && Claves.Normalizar(c.Groups[1].Value) != id) c = c.NextMatch();
            if (!c.Success)
            {
                // Unknown field or no closing mark: the opening mark stays as written.
                sb.Append(texto, i, a.Index + a.Length - i);
                i = a.Index + a.Length;
                continue;
            }
            int ini = a.Index, cuerpo = a.Index + a.Length, finCuerpo = c.Index, fin = c.Index + c.Length;
            if (SolaEnLinea(texto, a.Index, cuerpo, out var li, out var lf)) (ini, cuerpo) = (li, lf);
            if (SolaEnLinea(texto, c.Index, fin, out li, out lf)) (finCuerpo, fin) = (li, lf);
            sb.Append(texto, i, ini - i);
            var bloque = texto[cuerpo..finCuerpo];
            var hechos = 0;
            var elementos = Elementos(valores[id]);
            for (var k = 0; k < elementos.Count; k++)
                sb.Append(Marca.Replace(bloque, m =>
                {
                    if (Parte(m.Groups[1].Value, elementos[k], k + 1) is not { } v) return m.Value;
                    hechos++;
                    return v;
                }));
            // A block that filled nothing (an empty list) still counts, so that the file is written.
            n += Math.Max(1, hechos);
            i = fin;
        }
        sb.Append(texto, i, texto.Length - i);
        return sb.ToString();
    }

    /// <summary>Expande los bloques del XML de Word. Si las dos marcas están en una fila de tabla se
    /// repite la fila; si no, los párrafos del de la primera marca al de la segunda, sin los que
    /// solo tenían una marca. Cada copia se rellena con <see cref="Creador.ReemplazarEnXml"/>.</summary>
    public static string ExpandirXml(string xml, Dictionary<string, string> valores, ref int n)
    {
        var marcas = new List<string>();
        var (s, _) = Creador.ReemplazarEnXml(xml, clave =>
        {
            if (clave.Length < 2 || clave[0] is not ('#' or '/') || !valores.ContainsKey(Claves.Normalizar(clave[1..])))
                return null;
            marcas.Add(clave);
            return $"\u0001{marcas.Count - 1}\u0002";
        });
        if (marcas.Count == 0) return xml;

        var sb = new StringBuilder(s.Length);
        var i = 0;
        var expandidos = 0;
        for (var a = Ficha.Match(s); a.Success; a = Ficha.Match(s, i))
        {
            var clave = marcas[int.Parse(a.Groups[1].Value)];
            var id = Claves.Normalizar(clave[1..]);
            var c = clave[0] == '#' ? a.NextMatch() : Match.Empty;
            while (c.Success && marcas[int.Parse(c.Groups[1].Value)] is var otra
                   && !(otra[0] == '/' && Claves.Normalizar(otra[1..]) == id)) c = c.NextMatch();
            if (!c.Success)
            {
                sb.Append(s, i, a.Index + a.Length - i);
                i = a.Index + a.Length;
                continue;
            }
            var (ini, fin, bloque) = Zona(s, a.Index, a.Index + a.Length, c.Index, c.Index + c.Length);
            if (ini < i) (ini, fin, bloque) = (a.Index, c.Index + c.Length, s[(a.Index + a.Length)..c.Index]);
            sb.Append(s, i, ini - i);
            var hechos = 0;
            var elementos = Elementos(valores[id]);
            for (var k = 0; k < elementos.Count; k++)
            {
                var (copia, m) = Creador.ReemplazarEnXml(bloque, x => Parte(x, elementos[k], k + 1));
                sb.Append(copia);
                hechos += m;
            }
            n += Math.Max(1, hechos);
            expandidos++;
            i = fin;
        }
        if (expandidos == 0) return xml;
        sb.Append(s, i, s.Length - i);
        // Block marks left without a partner go back to being marks.
        return Ficha.Replace(sb.ToString(), m => "{{" + WebUtility.HtmlEncode(marcas[int.Parse(m.Groups[1].Value)]) + "}}");
    }

    /// <summary>Lo que sustituye al bloque (de ini a fin) y lo que se repite, para las marcas de
    /// [a, af) y [c, cf).</summary>
    private static (int ini, int fin, string bloque) Zona(string s, int a, int af, int c, int cf)
    {
        var tr = Abre(s, "w:tr", a);
        var trFin = s.IndexOf("</w:tr>", a, StringComparison.Ordinal);
        if (tr >= 0 && trFin > c)
            return (tr, trFin + 7, s[tr..a] + s[af..c] + s[cf..(trFin + 7)]);

        int pa = Abre(s, "w:p", a), pc = Abre(s, "w:p", c);
        // Outside any paragraph (another kind of part) only what lies between the marks repeats.
        if (pa < 0 || pc < 0) return (a, cf, s[af..c]);
        int paFin = s.IndexOf("</w:p>", a, StringComparison.Ordinal) + 6, pcFin = s.IndexOf("</w:p>", c, StringComparison.Ordinal) + 6;
        if (pa == pc) return (pa, pcFin, s[pa..a] + s[af..c] + s[cf..pcFin]);
        var primero = s[pa..a] + s[af..paFin];
        var ultimo = s[pc..c] + s[cf..pcFin];
        return (pa, pcFin, (ConTexto(primero) ? primero : "") + s[paFin..pc] + (ConTexto(ultimo) ? ultimo : ""));
    }

    /// <summary>Dónde empieza el elemento <paramref name="etiqueta"/> que contiene la posición i; -1
    /// si no hay.</summary>
    private static int Abre(string s, string etiqueta, int i)
    {
        for (var p = s.LastIndexOf("<" + etiqueta, i, StringComparison.Ordinal); p >= 0;
             p = p == 0 ? -1 : s.LastIndexOf("<" + etiqueta, p - 1, StringComparison.Ordinal))
        {
            // <w:pPr>, <w:proofErr>, <w:trPr> are other elements, and <w:p/> holds nothing.
            if (s[p + etiqueta.Length + 1] is not ('>' or ' ')) continue;
            if (s[s.IndexOf('>', p) - 1] == '/') continue;
            return s.IndexOf("</" + etiqueta + ">", p, StringComparison.Ordinal) >= i ? p : -1;
        }
        return -1;
    }

    private static bool ConTexto(string parrafo) => !string.IsNullOrWhiteSpace(Regex.Replace(parrafo, "<[^>]*>", ""));

    /// <summary>¿Está [a, b) sola en su línea? Da el principio de la línea y el final, salto incluido.</summary>
    private static bool SolaEnLinea(string t, int a, int b, out int ini, out int fin)
    {
        ini = a == 0 ? 0 : t.LastIndexOf('\n', a - 1) + 1;
        fin = t.IndexOf('\n', b);
        fin = fin < 0 ? t.Length : fin + 1;
        return string.IsNullOrWhiteSpace(t[ini..a]) && string.IsNullOrWhiteSpace(t[b..fin]);
    }

    /// <summary>El valor de una marca dentro de una copia: «.», «.1», «.2»… o «#»; null para las demás.</summary>
    private static string? Parte(string clave, string elemento, int numero)
    {
        if (clave == "#") return numero.ToString();
        if (clave == ".") return elemento;
        if (clave.Length < 2 || clave[0] != '.' || !int.TryParse(clave[1..], out var k) || k < 1) return null;
        var partes = elemento.Split('|');
        // A missing part is empty rather than left as a mark.
        return k <= partes.Length ? partes[k - 1].Trim() : "";
    }
}
