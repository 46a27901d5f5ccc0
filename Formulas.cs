using System.Globalization;

namespace Solvivan;

/// <summary>
/// Campos calculados: un lenguaje pequeño de fórmulas (números, ids de campos, 'textos',
/// + - * /, paréntesis, comparaciones y unas pocas funciones) y la lectura de cifras escritas
/// a la española o a la inglesa.
/// </summary>
public static class Formulas
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Lee "1234.5", "12.345,50", "1,234.50" o "12 345,50 €"; <c>null</c> si no es un número.
    /// Con punto y coma a la vez, el último es el decimal; una marca sola es decimal; varias
    /// iguales son de millares.
    /// </summary>
    public static decimal? Numero(string texto)
    {
        if (texto is null) return null;
        // char.IsWhiteSpace also covers the non-breaking spaces that Word and Excel write.
        var s = new string(texto.Where(c => !char.IsWhiteSpace(c) && c != '€').ToArray());
        int punto = s.LastIndexOf('.'), coma = s.LastIndexOf(',');
        char? marca = punto >= 0 && coma >= 0 ? (punto > coma ? '.' : ',')
            : punto >= 0 && s.IndexOf('.') == punto ? '.'
            : coma >= 0 && s.IndexOf(',') == coma ? ',' : null;
        // The decimal mark may appear only once; every other mark separates thousands.
        if (marca is { } m && s.Count(c => c == m) > 1) return null;
        s = new string(s.Where(c => c is not ('.' or ',') || c == marca).ToArray()).Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d)
            ? d : null;
    }

    /// <summary>
    /// Calcula, en el orden de la plantilla, cada campo con fórmula y deja el resultado en
    /// <c>valores[campo.Id]</c>, de modo que una fórmula posterior ve los anteriores. Devuelve
    /// un «Etiqueta: motivo» por cada fórmula que falla; ese valor no se toca.
    /// </summary>
    public static List<string> Calcular(Plantilla p, IDictionary<string, string> valores)
    {
        var errores = new List<string>();
        foreach (var campo in p.Campos.Where(c => !string.IsNullOrWhiteSpace(c.Formula)))
        {
            try
            {
                var resultado = Texto(new Lector(campo.Formula, p, valores).Leer()());
                // A stale key spelled differently ("iva" for "IVA") would compete with the result.
                var id = Claves.Normalizar(campo.Id);
                foreach (var k in valores.Keys.Where(k => k != campo.Id && Claves.Normalizar(k) == id).ToList())
                    valores.Remove(k);
                valores[campo.Id] = resultado;
            }
            catch (Exception e) when (e is Fallo or OverflowException)
            {
                errores.Add($"{campo.EtiquetaVisible}: {(e is Fallo ? e.Message : M("número demasiado grande", "number too large"))}");
            }
        }
        return errores;
    }

    private sealed class Fallo(string mensaje) : Exception(mensaje);

    private static string M(string es, string en) => Idioma.Actual == "en" ? en : es;

    // ----- Valores: decimal, string o bool -----

    /// <summary>Un número se escribe con punto y sin ceros de más: 146.41, 2.5, 6.</summary>
    private static string Texto(object v) => v switch
    {
        decimal d => d.ToString("0.############################", Inv),
        bool b => b ? "sí" : "no",
        _ => (string)v,
    };

    private static decimal Num(object v) => v switch
    {
        decimal d => d,
        string s when string.IsNullOrWhiteSpace(s) => 0m,
        string s when Numero(s) is { } d => d,
        _ => throw new Fallo(M($"«{Texto(v)}» no es un número", $"'{Texto(v)}' is not a number")),
    };

    private static bool Verdad(object v) => v switch
    {
        bool b => b,
        decimal d => d != 0,
        _ => Claves.EsVerdadero((string)v),
    };

    private static decimal? ComoNumero(object v) => v switch
    {
        decimal d => d,
        string s => Numero(s),
        _ => null,
    };

    private static bool Comparar(string op, object a, object b)
    {
        // Numbers compare as numbers; anything else as text without case or accents.
        int c = ComoNumero(a) is { } x && ComoNumero(b) is { } y ? x.CompareTo(y)
            : string.CompareOrdinal(Claves.Normalizar(Texto(a)), Claves.Normalizar(Texto(b)));
        return op switch
        {
            "=" => c == 0, "<>" => c != 0, "<" => c < 0, "<=" => c <= 0, ">" => c > 0, _ => c >= 0,
        };
    }

    /// <summary>
    /// Analizador descendente: convierte la fórmula en funciones que se evalúan después, así
    /// si() sólo evalúa la rama elegida.
    /// </summary>
    private sealed class Lector(string f, Plantilla p, IDictionary<string, string> valores)
    {
        private int i;
        private static readonly string[] Comparadores = ["<=", ">=", "<>", "=", "<", ">"];

        public Func<object> Leer()
        {
            var e = Comparacion();
            if (Salta() < f.Length) throw Sintaxis();
            return e;
        }

        private int Salta()
        {
            while (i < f.Length && char.IsWhiteSpace(f[i])) i++;
            return i;
        }

        private bool Toma(string s)
        {
            if (string.CompareOrdinal(f, Salta(), s, 0, s.Length) != 0) return false;
            i += s.Length;
            return true;
        }

        private Fallo Sintaxis() => i >= f.Length
            ? new Fallo(M("la fórmula acaba antes de tiempo", "the formula ends too early"))
            : new Fallo(M($"no se esperaba «{f[i]}» (posición {i + 1})", $"unexpected '{f[i]}' (position {i + 1})"));

        private Func<object> Comparacion()
        {
            var a = Suma();
            foreach (var op in Comparadores)
                if (Toma(op)) { var b = Suma(); return () => Comparar(op, a(), b()); }
            return a;
        }

        private Func<object> Suma()
        {
            var a = Producto();
            while (true)
            {
                var x = a;
                if (Toma("+")) { var b = Producto(); a = () => Num(x()) + Num(b()); }
                else if (Toma("-")) { var b = Producto(); a = () => Num(x()) - Num(b()); }
                else return a;
            }
        }

        private Func<object> Producto()
        {
            var a = Unario();
            while (true)
            {
                var x = a;
                if (Toma("*")) { var b = Unario(); a = () => Num(x()) * Num(b()); }
                else if (Toma("/"))
                {
                    var b = Unario();
                    a = () => Num(b()) is var d && d == 0
                        ? throw new Fallo(M("división por cero", "division by zero")) : Num(x()) / d;
                }
                else return a;
            }
        }

        private Func<object> Unario()
        {
            if (Toma("-")) { var x = Unario(); return () => -Num(x()); }
            if (Toma("+")) { var x = Unario(); return () => Num(x()); }
            return Primario();
        }

        private Func<object> Primario()
        {
            if (Salta() >= f.Length) throw Sintaxis();
            var c = f[i];
            if (Toma("("))
            {
                var e = Comparacion();
                if (!Toma(")")) throw Sintaxis();
                return e;
            }
            if (c == '\'')
            {
                var fin = f.IndexOf('\'', i + 1);
                if (fin < 0) throw new Fallo(M("falta cerrar una comilla", "a quote is not closed"));
                var t = f[(i + 1)..fin];
                i = fin + 1;
                return () => t;
            }
            var ini = i;
            if (char.IsDigit(c) || c == '.')
            {
                while (i < f.Length && (char.IsDigit(f[i]) || f[i] == '.')) i++;
                if (!decimal.TryParse(f[ini..i], NumberStyles.AllowDecimalPoint, Inv, out var d)) { i = ini; throw Sintaxis(); }
                return () => d;
            }
            if (!char.IsLetter(c) && c != '_') throw Sintaxis();
            while (i < f.Length && (char.IsLetterOrDigit(f[i]) || f[i] == '_')) i++;
            var nombre = f[ini..i];
            if (!Toma("(")) return () => Campo(nombre) ?? nombre;
            var args = new List<Func<object>>();
            if (!Toma(")"))
            {
                do args.Add(Comparacion()); while (Toma(","));
                if (!Toma(")")) throw Sintaxis();
            }
            return Funcion(nombre, args);
        }

        /// <summary>El valor de un campo; "" si la plantilla lo tiene y no hay valor; null si no es un campo.</summary>
        private string? Campo(string nombre)
        {
            if (valores.TryGetValue(nombre, out var v)) return v ?? "";
            var n = Claves.Normalizar(nombre);
            foreach (var (k, valor) in valores)
                if (Claves.Normalizar(k) == n) return valor ?? "";
            return p.Campos.Any(c => Claves.Normalizar(c.Id) == n) ? "" : null;
        }

        // The English names are those the English help text ("op.calculados.d") shows.
        private static Func<object> Funcion(string nombre, List<Func<object>> a)
        {
            var n = Claves.Normalizar(nombre);
            var (min, max) = n switch
            {
                "redondear" or "round" => (1, 2),
                "si" or "if" => (3, 3),
                "min" or "max" => (1, int.MaxValue),
                "unir" or "concat" => (0, int.MaxValue),
                "abs" or "mayusculas" or "upper" or "minusculas" or "lower" or "largo" or "length"
                    or "vacio" or "empty" => (1, 1),
                _ => throw new Fallo(M($"no hay ninguna función «{nombre}»", $"unknown function '{nombre}'")),
            };
            if (a.Count < min || a.Count > max)
                throw new Fallo(min == max ? M($"{nombre}() lleva {min} argumentos", $"{nombre}() takes {min} arguments")
                    : M($"a {nombre}() le faltan o le sobran argumentos", $"wrong number of arguments to {nombre}()"));
            return n switch
            {
                "redondear" or "round" => () => decimal.Round(Num(a[0]()), a.Count > 1 ? Decimales(a[1]()) : 0,
                    MidpointRounding.AwayFromZero),
                "si" or "if" => () => Verdad(a[0]()) ? a[1]() : a[2](),
                "min" => () => a.Min(x => Num(x())),
                "max" => () => a.Max(x => Num(x())),
                "abs" => () => Math.Abs(Num(a[0]())),
                "unir" or "concat" => () => string.Concat(a.Select(x => Texto(x()))),
                "mayusculas" or "upper" => () => Texto(a[0]()).ToUpperInvariant(),
                "minusculas" or "lower" => () => Texto(a[0]()).ToLowerInvariant(),
                "largo" or "length" => () => (decimal)Texto(a[0]()).Length,
                _ => () => string.IsNullOrWhiteSpace(Texto(a[0]())),
            };
        }

        private static int Decimales(object v) => Num(v) is var d && d == decimal.Truncate(d) && d is >= 0 and <= 28
            ? (int)d : throw new Fallo(M("redondear() pide de 0 a 28 decimales", "round() takes 0 to 28 decimals"));
    }
}
