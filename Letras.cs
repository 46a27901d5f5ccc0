/*
 * Spells a decimal amount out in words, in Spanish or, for the language "en", in English. EnLetras
 * rounds to cents and splits off the sign, then hands the whole part to Espanol or Ingles and the
 * cents to Espanol3 or Ingles. Spanish splits digits into groups of six named by Millones, then
 * into thousands and hundreds, using the shortened "un" forms before a noun. English splits into
 * groups of three named by Scales.
 */
namespace Solvivan;

/// <summary>
/// Cifras en letras, para {{Importe:letras}}: en español, o en inglés con el idioma "en".
/// </summary>
public static class Letras
{
    /// <summary>
    /// Indexed directly by numbers 0 to 29, because Spanish writes 16 to 29 as single words.
    /// </summary>
    private static readonly string[] Menores =
    [
        "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez",
        "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve",
        "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis",
        "veintisiete", "veintiocho", "veintinueve",
    ];
    private static readonly string[] Decenas =
        ["", "", "", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa"];
    private static readonly string[] Centenas =
    [
        "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos",
        "setecientos", "ochocientos", "novecientos",
    ];
    // Spanish counts in groups of six digits: millón = 10^6, billón = 10^12…
    private static readonly string[] Millones = ["", "millón", "billón", "trillón", "cuatrillón"];

    private static readonly string[] Ones =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven",
        "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];
    private static readonly string[] Tens =
        ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];
    private static readonly string[] Scales =
    [
        "", "thousand", "million", "billion", "trillion", "quadrillion", "quintillion", "sextillion",
        "septillion", "octillion",
    ];

    /// <summary>
    /// 12345.50 → "doce mil trescientos cuarenta y cinco con cincuenta céntimos", o en inglés
    /// "twelve thousand three hundred forty-five and fifty cents". Se redondea a dos decimales;
    /// sin céntimos no se nombran.
    /// </summary>
    public static string EnLetras(decimal n, string idioma)
    {
        var en = idioma == "en";
        // Rounding happens first, so 12.345 becomes 12.35, giving entero 12 and centimos 35.
        n = decimal.Round(n, 2, MidpointRounding.AwayFromZero);
        var signo = n < 0 ? (en ? "minus " : "menos ") : "";
        n = Math.Abs(n);
        var entero = decimal.Truncate(n);
        // After rounding, the fraction is a whole number of hundredths, so this cast drops
        // nothing.
        var centimos = (int)((n - entero) * 100);
        var texto = en ? Ingles(entero) : Espanol(entero);
        if (centimos > 0)
            texto += en ? $" and {Ingles(centimos)} cent{(centimos == 1 ? "" : "s")}"
                : $" con {Espanol3(centimos, true)} céntimo{(centimos == 1 ? "" : "s")}";
        return signo + texto;
    }

    private static string Espanol(decimal n)
    {
        if (n == 0) return "cero";
        var partes = new List<string>();
        for (var k = 0; n > 0; k++, n = decimal.Truncate(n / 1_000_000))
        {
            // For 21 000 001, k=0 gives grupo 1 ("uno"), and k=1 gives grupo 21, written "veintiún
            // millones". The result is "veintiún millones uno".
            var grupo = (int)(n % 1_000_000);
            // An empty group, such as the middle one in 1 000 000 000 000, adds no words.
            if (grupo == 0) continue;
            // "un millón", "veintiún millones": before a noun "uno" loses its last letter.
            partes.Insert(0, k == 0 ? Espanol6(grupo, false)
                : grupo == 1 ? "un " + Millones[k]
                : Espanol6(grupo, true) + " " + Millones[k].Replace("ón", "ones"));
        }
        return string.Join(" ", partes);
    }

    /// <summary>Hasta 999 999; <paramref name="apocope"/> da "un"/"veintiún" en vez de "uno"/"veintiuno".</summary>
    private static string Espanol6(int n, bool apocope)
    {
        int miles = n / 1000, resto = n % 1000;
        // A single thousand is "mil", not "un mil"; 2000 is "dos mil".
        var mil = miles == 0 ? "" : miles == 1 ? "mil" : Espanol3(miles, true) + " mil";
        return resto == 0 ? mil : (mil + " " + Espanol3(resto, apocope)).TrimStart();
    }

    private static string Espanol3(int n, bool apocope)
    {
        // Exactly 100 is "cien", while 101 gives c=1 and becomes "ciento uno". 100 000 goes
        // through here as well and reads "cien mil".
        if (n == 100) return "cien";
        int c = n / 100, r = n % 100;
        string Unidad(int u) => apocope && u == 1 ? "un" : Menores[u];
        // With apocope, 21 becomes "veintiún" and 31 becomes "treinta y un". Below 30 the whole
        // word comes from Menores, for example 25 is "veinticinco".
        var decenas = r == 0 ? "" : r == 21 && apocope ? "veintiún" : r < 30 ? Unidad(r)
            : Decenas[r / 10] + (r % 10 > 0 ? " y " + Unidad(r % 10) : "");
        return (Centenas[c] + " " + decenas).Trim();
    }

    private static string Ingles(decimal n)
    {
        if (n == 0) return "zero";
        var partes = new List<string>();
        for (var k = 0; n > 0; k++, n = decimal.Truncate(n / 1000))
        {
            var grupo = (int)(n % 1000);
            // The empty Scales[0] leaves a trailing space, which TrimEnd removes. Thus 1 000 005
            // reads "one million five".
            if (grupo > 0) partes.Insert(0, (Ingles3(grupo) + " " + Scales[k]).TrimEnd());
        }
        return string.Join(" ", partes);
    }

    private static string Ingles3(int n)
    {
        int h = n / 100, r = n % 100;
        // Below 20 the word comes from Ones; 45 is "forty-five".
        var decenas = r == 0 ? "" : r < 20 ? Ones[r] : Tens[r / 10] + (r % 10 > 0 ? "-" + Ones[r % 10] : "");
        return ((h > 0 ? Ones[h] + " hundred" : "") + " " + decenas).Trim();
    }
}
