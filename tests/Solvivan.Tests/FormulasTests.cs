/*
 * Checks the formula language, the reading of typed numbers and amounts in words.
 * Formulas.Calcular evaluates the fields that have a formula against a value dictionary, writes
 * each result back as text and returns one message per failing field, whose old value stays
 * untouched. Creador.Crear then fills the template files, where suffixes such as :moneda, :letras
 * and :larga format a value by language. The private Calcular helper builds a fixed template whose
 * only formula field is R, so each case reads R alone.
 */
using System.Globalization;
using Xunit;

namespace Solvivan.Tests;

public class FormulasTests
{
    /// <summary>
    /// Builds a field with only Id and Formula set; a field with no formula keeps the value typed
    /// into the dictionary.
    /// </summary>
    private static Campo C(string id, string formula = "") => new() { Id = id, Formula = formula };

    /// <summary>
    /// Worked numbers: PBL 1.000,50 reads as 1000.5, and 1000.5 × 1.21 = 1210.605 rounds to
    /// 1210.61, so a half rounds away from zero. Diferencia = 1210.61 − 1000.5 = 210.11 uses the
    /// rounded IVA, so a formula sees the fields computed before it. Computed values keep a point
    /// decimal in both languages.
    /// </summary>
    [Theory]
    [InlineData("es", "12.345,50 €|doce mil trescientos cuarenta y cinco con cincuenta céntimos|5 de marzo de 2024|1210.61|500.25|210.11|antes")]
    [InlineData("en", "12,345.50 €|twelve thousand three hundred forty-five and fifty cents|March 5, 2024|1210.61|500.25|210.11|antes")]
    public void Crear_ConFormatoYFormulas_RellenaElDocumento(string idioma, string esperado)
    {
        using var e = new Entorno();
        var p = e.Plantilla("Obra", [C("Nombre"), C("Importe"), C("Fecha"), C("PBL"), C("Tipo"),
                C("IVA", "redondear(PBL * 1.21, 2)"), C("Reducido", "si(Tipo = simplificado, PBL * 0.5, PBL)"),
                C("Diferencia", "IVA - PBL"), new Campo { Id = "Roto", Etiqueta = "Mal", Formula = "PBL * / 2" }],
            new() { ["doc.txt"] = "{{Importe:moneda}}|{{Importe:letras}}|{{Fecha:larga}}|{{IVA}}|{{Reducido}}|{{Diferencia}}|{{Roto}}" });
        var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Nombre"] = "Caso", ["Importe"] = "12.345,50", ["Fecha"] = "2024-03-05", ["PBL"] = "1.000,50",
            ["Tipo"] = "Simplificado", ["Roto"] = "antes",
        };

        var errores = Formulas.Calcular(p, valores);
        var r = Creador.Crear(p, valores, "26.01", e.Destino, new OpcionesCreacion { Formato = true, Idioma = idioma });

        // The message starts with the field's Etiqueta rather than its Id; the helper below has no
        // Etiqueta and gets "R: ".
        Assert.StartsWith("Mal: ", Assert.Single(errores));
        Assert.Equal("antes", valores["Roto"]);
        Assert.Equal(esperado, File.ReadAllText(Path.Combine(r.Ruta, "doc.txt")));
    }

    /// <summary>
    /// When both separators appear, the last one is the decimal mark. A lone comma is decimal,
    /// repeated points are thousands, and spaces, non-breaking spaces and € are skipped; mixed
    /// orders or trailing letters give null.
    /// </summary>
    [Theory]
    [InlineData("1234.5", "1234.5")]
    [InlineData("12.345,50", "12345.5")]
    [InlineData("1,234.50", "1234.5")]
    [InlineData("12 345,50 €", "12345.5")]
    [InlineData("12\u00a0345,50\u00a0€", "12345.5")]
    [InlineData("-3", "-3")]
    [InlineData("1,5", "1.5")]
    [InlineData("1.234.567", "1234567")]
    [InlineData("1.234.567,8", "1234567.8")]
    [InlineData("abc", null)]
    [InlineData("", null)]
    [InlineData("1.2,3.4", null)]
    [InlineData("12a", null)]
    public void Numero_LeeLasDosFormasDeEscribir(string texto, string? esperado)
        => Assert.Equal(esperado is null ? null : decimal.Parse(esperado, CultureInfo.InvariantCulture), Formulas.Numero(texto));

    private static (List<string> Errores, Dictionary<string, string> Valores) Calcular(string formula)
    {
        Idioma.Elegir("es");
        var p = new Plantilla { Campos = [C("A"), C("B"), C("T"), C("N"), C("X"), C("Vacio"), C("R", formula)] };
        // Key "b" is lowercase and this dictionary compares ordinally, yet A / B must give 2.5, so
        // field names resolve ignoring case. Vacio has no entry and X is not a number.
        var v = new Dictionary<string, string>
        {
            ["A"] = "10", ["b"] = "4", ["T"] = "Simplificado", ["N"] = "12.345,50", ["X"] = "abc", ["R"] = "antes",
        };
        return (Formulas.Calcular(p, v), v);
    }

    /// <summary>
    /// Traces: -A + 2 * (B - 1) = -10 + 6 = -4; N * 2 = 24691 with no trailing zero; a missing
    /// Vacio counts as 0; 4 + 10 + 2 = 16. si(B = 4, 7, 1 / 0) gives 7 with no division error, so
    /// the branch not chosen is not evaluated.
    /// </summary>
    [Theory]
    [InlineData("121 * 1.21", "146.41")]
    [InlineData("A / B", "2.5")]
    [InlineData("2 * 3", "6")]
    [InlineData("-A + 2 * (B - 1)", "-4")]
    [InlineData("N * 2", "24691")]
    [InlineData("Vacio + 1", "1")]
    [InlineData("redondear(10 / 3, 2)", "3.33")]
    [InlineData("redondear(2.345, 2)", "2.35")]
    [InlineData("si(T = simplificado, A * 0.5, A)", "5")]
    [InlineData("si(t = 'SIMPLIFICADO', 1, 2)", "1")]
    [InlineData("si(A = 10.00, 1, 2)", "1")]
    [InlineData("si(B >= 10, 1, 2)", "2")]
    [InlineData("si(B = 4, 7, 1 / 0)", "7")]
    [InlineData("si(vacio(A), 1, 2)", "2")]
    [InlineData("A <> B", "sí")]
    [InlineData("vacio(Vacio)", "sí")]
    [InlineData("min(A, B, 7) + max(A, B) + abs(-2)", "16")]
    [InlineData("unir('Total: ', A * 2, ' €')", "Total: 20 €")]
    [InlineData("unir(mayusculas(T), minusculas('ÁB'), largo(T))", "SIMPLIFICADOáb12")]
    [InlineData("round(A * 1.5, 0)", "15")]
    public void Calcular_SigueLasReglasDelLenguaje(string formula, string esperado)
    {
        var (errores, v) = Calcular(formula);
        Assert.Empty(errores);
        Assert.Equal(esperado, v["R"]);
    }

    /// <summary>
    /// Each bad formula yields exactly one message, prefixed with the field Id and holding the
    /// Spanish reason, and R keeps its earlier value.
    /// </summary>
    [Theory]
    [InlineData("A / (B - 4)", "división por cero")]
    [InlineData("X * 2", "no es un número")]
    [InlineData("nada(1)", "función")]
    [InlineData("(A + 1", "antes de tiempo")]
    [InlineData("A +", "antes de tiempo")]
    [InlineData("A B", "no se esperaba")]
    [InlineData("1.2.3", "no se esperaba")]
    [InlineData("'abc", "comilla")]
    [InlineData("si(A, 1)", "argumentos")]
    [InlineData("redondear(A, 1.5)", "decimales")]
    public void Calcular_UnaFormulaMalaSeAvisaYNoSeEscribe(string formula, string motivo)
    {
        var (errores, v) = Calcular(formula);
        Assert.StartsWith("R: ", Assert.Single(errores));
        Assert.Contains(motivo, errores[0]);
        Assert.Equal("antes", v["R"]);
    }

    /// <summary>
    /// Cents are rounded to two places, so -3.456 gives cuarenta y seis. Uno shortens to un or
    /// veintiún before mil, millón and céntimo. English joins the cents with "and" and hyphenates
    /// the tens.
    /// </summary>
    [Theory]
    [InlineData("0", "es", "cero")]
    [InlineData("1", "es", "uno")]
    [InlineData("21", "es", "veintiuno")]
    [InlineData("16", "es", "dieciséis")]
    [InlineData("23", "es", "veintitrés")]
    [InlineData("100", "es", "cien")]
    [InlineData("101", "es", "ciento uno")]
    [InlineData("579", "es", "quinientos setenta y nueve")]
    [InlineData("1000", "es", "mil")]
    [InlineData("21000", "es", "veintiún mil")]
    [InlineData("131000", "es", "ciento treinta y un mil")]
    [InlineData("1000000", "es", "un millón")]
    [InlineData("2000000", "es", "dos millones")]
    [InlineData("1000000000", "es", "mil millones")]
    [InlineData("1.01", "es", "uno con un céntimo")]
    [InlineData("0.21", "es", "cero con veintiún céntimos")]
    [InlineData("-3.456", "es", "menos tres con cuarenta y seis céntimos")]
    [InlineData("21", "en", "twenty-one")]
    [InlineData("100", "en", "one hundred")]
    [InlineData("115", "en", "one hundred fifteen")]
    [InlineData("1000000", "en", "one million")]
    [InlineData("2001000", "en", "two million one thousand")]
    [InlineData("0.01", "en", "zero and one cent")]
    [InlineData("-1.5", "en", "minus one and fifty cents")]
    public void EnLetras_FormasDificiles(string n, string idioma, string esperado)
        => Assert.Equal(esperado, Letras.EnLetras(decimal.Parse(n, CultureInfo.InvariantCulture), idioma));
}
