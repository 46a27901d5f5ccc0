using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Creación de un expediente a partir de una plantilla.
/// </summary>
public static class Creador
{
    public static readonly string[] Office = [".docx", ".dotx", ".xlsx", ".xltx", ".pptx", ".potx"];
    public static readonly string[] Texto =
        [".txt", ".md", ".csv", ".json", ".xml", ".html", ".htm", ".rtf", ".ini"];

    /// <summary>
    /// Crea un expediente nuevo a partir de una plantilla.
    /// </summary>
    /// <param name="campos">Respuestas, indexadas por el identificador del campo.</param>
    /// <param name="numero">Valor del número de expediente. <c>null</c> si no se usa.</param>
    /// <param name="destino">Carpeta donde meter el expediente nuevo.</param>
    public static ResultadoCreacion Crear(
        Plantilla plantilla, IDictionary<string, string> campos, string? numero,
        string destino, OpcionesCreacion? opciones = null)
    {
        var op = opciones ?? new OpcionesCreacion();
        var valores = PrepararValores(plantilla, campos, numero);
        var sinValor = new List<string>();

        // El nombre de la carpeta también tiene marcas: se sustituyen igual.
        var nombre = LimpiarNombre(SustituirEnNombre(plantilla.Patron,
            clave => ResolverMarca(clave, valores, op, sinValor)));
        if (string.IsNullOrWhiteSpace(nombre))
            throw new InvalidOperationException(Idioma.T("crear.vacio"));

        if (!Directory.Exists(destino))
            throw new DirectoryNotFoundException(Idioma.T("crear.sindestino", destino));

        var ruta = Path.Combine(destino, nombre);
        // A file with the target name also counts as taken: with Error or OtroNombre it never gets
        // overwritten by a folder.
        var existia = Directory.Exists(ruta) || File.Exists(ruta);
        if (existia)
        {
            switch (op.SiExiste)
            {
                case SiExiste.Error:
                    throw new ExpedienteExisteException(ruta);
                case SiExiste.OtroNombre:
                    var n = 2;
                    while (Directory.Exists(ruta) || File.Exists(ruta))
                    {
                        // The pattern is resolved again on every try, so each missing mark is
                        // recorded in sinValor again only if it is new; with "Caso" taken, the
                        // tries go "Caso (2)", "Caso (3)" and so on until a free name turns up.
                        nombre = $"{LimpiarNombre(SustituirEnNombre(plantilla.Patron, clave => ResolverMarca(clave, valores, op, sinValor)))} ({n})";
                        ruta = Path.Combine(destino, nombre);
                        n++;
                    }
                    // A renamed folder is new, so no previous marker is read for it.
                    existia = false;
                    break;
                // Overwriting and any other option reuse an existing folder, but a plain file in
                // its place still stops the creation.
                default:
                    if (File.Exists(ruta))
                        throw new ExpedienteExisteException(ruta);
                    break;
            }
        }

        // La fase y el historial que ya hubiera en el marcador se conservan.
        var previo = existia ? Marcador.Leer(ruta) : null;

        var cuenta = new Cuenta();
        Directory.CreateDirectory(ruta);
        if (Directory.Exists(plantilla.Arbol))
            CopiarArbol(plantilla.Arbol, ruta, clave => ResolverMarca(clave, valores, op, sinValor), valores, op, cuenta);

        EscribirMarcador(plantilla, ruta, numero, campos);
        // The stage is carried over only when the old marker had one; otherwise the first stage
        // set by EscribirMarcador stays.
        if (previo is not null && previo.Fase.Length > 0)
        {
            var marcador = Marcador.Leer(ruta);
            if (marcador is not null)
            {
                marcador.Fase = previo.Fase;
                marcador.FaseFecha = previo.FaseFecha;
                marcador.Historial = previo.Historial;
                marcador.Guardar();
            }
        }

        // The index is written last so that its listing shows the copied tree.
        if (op.Indice)
            EscribirIndice(plantilla, ruta, nombre, numero, campos, op);

        var resultado = new ResultadoCreacion
        {
            Ruta = ruta,
            Nombre = nombre,
            Carpetas = cuenta.Carpetas,
            Ficheros = cuenta.Ficheros,
            Sustituciones = cuenta.Sustituciones,
            Omitidos = cuenta.Omitidos,
            Conservados = cuenta.Conservados,
            Sustituidos = cuenta.Sustituidos,
        };
        resultado.MarcasSinValor.AddRange(sinValor);
        return resultado;
    }

    /// <summary>
    /// Los valores que ve la plantilla: los que ha elegido la persona más algunos automáticos.
    /// Las claves van normalizadas: al copiar el árbol se buscan así.
    /// </summary>
    public static Dictionary<string, string> PrepararValores(
        Plantilla plantilla, IDictionary<string, string> campos, string? numero)
    {
        var valores = new Dictionary<string, string>();
        // Keys are normalized so that "Número" and "numero" find the same value, and null answers
        // become empty strings.
        foreach (var (clave, valor) in campos)
            valores[Claves.Normalizar(clave)] = (valor ?? "").Trim();

        var ahora = DateTime.Now;
        // TryAdd lets a field the person filled in win over the automatic value of the same name.
        valores.TryAdd("numero", (numero ?? "").Trim());
        valores.TryAdd("fecha", ahora.ToString("yyyy-MM-dd"));
        valores.TryAdd("ano", ahora.Year.ToString());
        valores.TryAdd("anio", ahora.Year.ToString());
        valores.TryAdd("usuario", Environment.UserName);
        valores.TryAdd("plantilla", plantilla.Nombre);
        return valores;
    }

    /// <summary>
    /// Sustituye las marcas de un fichero suelto con los valores dados. Solo toca documentos
    /// Office y ficheros de texto; devuelve cuántas sustituciones hizo.
    /// </summary>
    public static int RellenarFichero(string ruta, Dictionary<string, string> valores, OpcionesCreacion op,
        List<string>? sinValor = null)
    {
        // A caller that passes no list still gets marks without a value kept in the file; they are
        // just not reported.
        sinValor ??= [];
        var extension = Path.GetExtension(ruta).ToLowerInvariant();
        if (Office.Contains(extension))
            return RellenarOffice(ruta, clave => ResolverMarca(clave, valores, op, sinValor), op.Listas ? valores : null);
        if (Texto.Contains(extension))
            return RellenarTexto(ruta, clave => ResolverMarca(clave, valores, op, sinValor), op.Listas ? valores : null);
        return 0;
    }

    /// <summary>
    /// Recibe lo que pone entre las llaves.
    /// Si la clave va con formato (<c>{clave:formato}</c>) se la formatea. Comprueba antes si la clave
    /// existe para que una marca sin valor se conserve tal cual y se pueda avisar.
    /// </summary>
    public static string? ResolverMarca(
        string clave, Dictionary<string, string> valores, OpcionesCreacion op, List<string> sinValor)
    {
        var nombre = clave;
        var formato = "";
        if (op.Formato)
        {
            var posicion = clave.IndexOfAny(Separadores);
            // Position 0 is not a split, so a key like ":x" is looked up whole rather than as an
            // empty name.
            if (posicion > 0)
            {
                nombre = clave[..posicion];
                formato = clave[(posicion + 1)..];
            }
        }

        var normalizado = Claves.Normalizar(nombre);
        if (!valores.TryGetValue(normalizado, out var valor))
        {
            // The key is recorded as written, with its format, and only once however many times it
            // appears.
            if (!sinValor.Contains(clave))
                sinValor.Add(clave);
            // Returning null tells every caller to leave the mark untouched.
            return null;
        }

        // Los valores con varios elementos se unen con comas.
        valor = Bloques.EnUnaLinea(valor);

        return formato.Length == 0 ? valor : Formatear(valor, formato, op.Idioma);
    }

    public static readonly char[] Separadores = [':', ',', '|'];

    /// <summary>
    /// Aplica un formato a un valor: {firma:mayusculas}, {fecha:larga}, {importe:moneda},
    /// {dias:letras} y sus formas en inglés, {fecha:long}, {fecha:short}, {importe:money},
    /// {dias:words}, {firma:upper}. Cualquier otro formato se toma como patrón de fecha
    /// ({fecha:MMMM d, yyyy}). Si el valor no cuadra con el formato se deja como estaba.
    /// </summary>
    public static string Formatear(string valor, string formato, string idioma)
    {
        // Meses, números y mayúsculas en inglés o en español.
        var cultura = idioma == "en"
            ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
            : System.Globalization.CultureInfo.GetCultureInfo("es-ES");

        switch (Claves.Normalizar(formato))
        {
            case "mayusculas" or "mayus" or "upper":
                return valor.ToUpper(cultura);
            case "minusculas" or "minus" or "lower":
                return valor.ToLower(cultura);
            case "titulo" or "title" or "capital":
                return cultura.TextInfo.ToTitleCase(valor.ToLower(cultura));
            case "larga" or "long":
                return TryFecha(valor, out var a)
                    ? a.ToString(idioma == "en" ? "MMMM d, yyyy" : "d 'de' MMMM 'de' yyyy", cultura)
                    : valor;
            case "corta" or "short":
                return TryFecha(valor, out var b)
                    ? b.ToString(idioma == "en" ? "MM/dd/yyyy" : "dd/MM/yyyy", cultura)
                    : valor;
            case "ano" or "anio" or "year":
                return TryFecha(valor, out var anio) ? anio.Year.ToString() : valor;
            // With the when guard, a value that is not a date falls to the default branch, which
            // leaves it unchanged unless the format is also a date pattern.
            case "mes" or "month" when TryFecha(valor, out var mes):
                return cultura.TextInfo.ToTitleCase(mes.ToString("MMMM", cultura));
            case "iso" when TryFecha(valor, out var iso):
                return iso.ToString("yyyy-MM-dd");
            case "importe" or "moneda" or "money":
                // "1234.5" in Spanish gives "1.234,50 €"; the euro sign is added whatever the
                // language.
                return Formulas.Numero(valor) is { } euros ? $"{euros.ToString("N2", cultura)} €" : valor;
            case "cifra" or "numero" or "number":
                return Formulas.Numero(valor) is { } cifra ? cifra.ToString("N2", cultura) : valor;
            case "letras" or "palabras" or "words":
                return Formulas.Numero(valor) is { } letras ? Letras.EnLetras(letras, idioma) : valor;
            case "letrasmayus" or "palabrasmayus" or "wordsupper":
                return Formulas.Numero(valor) is { } mayus ? Letras.EnLetras(mayus, idioma).ToUpper(cultura) : valor;
            case "entero" or "sinceros" or "integer":
                // Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
                return Formulas.Numero(valor) is { } entero ? Math.Round(entero).ToString("N0", cultura) : valor;
            default:
                // Cualquier otro formato se toma como patrón de fecha.
                if (TryFecha(valor, out var fecha))
                    try { return fecha.ToString(formato, cultura); } catch { }
                return valor;
        }
    }

    /// <summary>
    /// The fixed formats are tried first so that "2024-03-05" is never read the Spanish way; the
    /// es-ES fallback reads day before month.
    /// </summary>
    private static bool TryFecha(string valor, out DateTime fecha)
        => DateTime.TryParseExact(valor.Trim(), ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
                                                  "yyyy-MM-dd HH:mm", "dd-MM-yyyy"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out fecha)
           || DateTime.TryParse(valor.Trim(),
                System.Globalization.CultureInfo.GetCultureInfo("es-ES"),
                System.Globalization.DateTimeStyles.None, out fecha);

    /// <summary>
    /// Las directivas <c>{si:campo}</c>, <c>{si:campo=valor}</c>, <c>{no:campo}</c>
    /// y sus formas en inglés <c>{if:campo}</c> y <c>{unless:campo}</c>.
    /// </summary>
    private static readonly Regex Condicion = new(
        @"\{(si|no|if|unless)\s*[:| ]\s*([^{}=|]+?)\s*(?:=\s*([^{}]*?))?\s*\}\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Una carpeta o un fichero se conserva si sus condiciones se cumplen. Si son varias
    /// directivas seguidas, han de cumplirse todas.
    /// </summary>
    public static (string nombre, bool ok) EvaluarCondiciones(
        string nombre, Dictionary<string, string> valores)
    {
        var copiar = true;
        var resuelto = Condicion.Replace(nombre, m =>
        {
            // A directive with "=valor" compares normalized texts; without it the field must hold
            // a true value. A missing field counts as empty.
            var negada = m.Groups[1].Value.ToLowerInvariant() is "no" or "unless";
            var clave = Claves.Normalizar(m.Groups[2].Value);
            valores.TryGetValue(clave, out var actual);
            bool cumple = m.Groups[3].Success
                ? Claves.Normalizar(actual ?? "") == Claves.Normalizar(m.Groups[3].Value)
                : Claves.EsVerdadero(actual);
            if (negada) cumple = !cumple;
            // Any failing directive drops the item, but Replace keeps going so that every
            // directive is removed from the name.
            if (!cumple) copiar = false;
            return "";
        }).Trim();
        return (resuelto, copiar);
    }

    // ----- Copia del árbol, con sustituciones dentro de los nombres y de los textos -----

    private sealed class Cuenta
    {
        public int Carpetas, Ficheros, Sustituciones, Omitidos, Conservados, Sustituidos;
    }

    private static void CopiarArbol(string origen, string destino, Func<string, string?> resolver,
        Dictionary<string, string> valores, OpcionesCreacion op, Cuenta cuenta)
    {
        foreach (var carpeta in Directory.GetDirectories(origen))
        {
            var nombre = Path.GetFileName(carpeta);
            if (op.Condiciones)
            {
                var (resuelto, copiar) = EvaluarCondiciones(nombre, valores);
                // A dropped folder is counted once and its contents are never visited.
                if (!copiar) { cuenta.Omitidos++; continue; }
                nombre = resuelto;
            }
            nombre = LimpiarNombre(SustituirEnNombre(nombre, resolver));
            // If cleaning leaves nothing, the template name is used so that nothing lands straight
            // in the parent folder.
            if (nombre.Length == 0) nombre = Path.GetFileName(carpeta);

            var destinoCarpeta = Path.Combine(destino, nombre);
            // The folder is counted only when it is created, so a reused case folder adds nothing
            // here.
            if (!Directory.Exists(destinoCarpeta))
            {
                Directory.CreateDirectory(destinoCarpeta);
                cuenta.Carpetas++;
            }
            CopiarArbol(carpeta, destinoCarpeta, resolver, valores, op, cuenta);
        }

        foreach (var fichero in Directory.GetFiles(origen))
        {
            var nombreOrigen = Path.GetFileName(fichero);
            // System files from Windows and macOS are skipped without being counted.
            if (nombreOrigen.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                || nombreOrigen.StartsWith("._") || nombreOrigen.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase))
                continue;

            var nombre = nombreOrigen;
            if (op.Condiciones)
            {
                var (resuelto, copiar) = EvaluarCondiciones(nombre, valores);
                if (!copiar) { cuenta.Omitidos++; continue; }
                nombre = resuelto;
            }
            nombre = LimpiarNombre(SustituirEnNombre(nombre, resolver));
            if (nombre.Length == 0) nombre = Path.GetFileName(fichero);
            var destinoFichero = Path.Combine(destino, nombre);

            if (File.Exists(destinoFichero))
            {
                // Si ya existe, solo se sustituye cuando se pide sobrescribir.
                if (op.SiExiste != SiExiste.Sobrescribir) { cuenta.Conservados++; continue; }
                // The read-only mark is cleared first or the overwriting copy below would fail.
                File.SetAttributes(destinoFichero, FileAttributes.Normal);
                cuenta.Sustituidos++;
            }
            else
            {
                cuenta.Ficheros++;
            }
            // overwrite is needed because a file reaching here may already exist when overwriting
            // is asked for.
            File.Copy(fichero, destinoFichero, overwrite: true);

            // Las plantillas suelen ser de solo lectura y el fichero nace heredando eso:
            // sin quitarlo, los ficheros de dentro no se pueden ni volver a escribir.
            File.SetAttributes(destinoFichero, FileAttributes.Normal);

            // Las marcas se sustituyen dentro de los documentos Office y de texto.
            var extension = Path.GetExtension(destinoFichero).ToLowerInvariant();
            var listas = op.Listas ? valores : null;
            if (Office.Contains(extension))
                cuenta.Sustituciones += RellenarOffice(destinoFichero, resolver, listas);
            else if (Texto.Contains(extension))
                cuenta.Sustituciones += RellenarTexto(destinoFichero, resolver, listas);
        }
    }

    // ----- Marcador e índice -----

    private static void EscribirMarcador(Plantilla p, string ruta, string? numero,
        IDictionary<string, string> campos)
    {
        try
        {
            var marcador = new Marcador
            {
                Plantilla = p.Nombre,
                Numero = numero,
                Creado = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Usuario = Environment.UserName,
                Campos = campos.ToDictionary(k => k.Key, v => v.Value ?? ""),
            };
            if (p.Fases.Count > 0)
                marcador.CambiarFase(p.Fases[0]);
            marcador.Guardar(ruta);
        }
        catch
        {
            // Un expediente sin marcador sigue siendo un expediente de plantilla.
        }
    }

    /// <summary>Los campos normalizados del marcador del expediente, o <c>null</c> si no tiene.</summary>
    public static Dictionary<string, string>? LeerMarcador(string rutaExpediente)
        => Marcador.Leer(rutaExpediente)?.Normalizados();

    private static void EscribirIndice(Plantilla p, string ruta, string nombre, string? numero,
        IDictionary<string, string> campos, OpcionesCreacion op)
    {
        var destino = Path.Combine(ruta, "LEEME.md");
        // An existing index is never replaced, so edits made to it survive a new run.
        if (File.Exists(destino)) return;

        var inglés = op.Idioma == "en";
        var sb = new StringBuilder();
        sb.AppendLine("# " + nombre);
        sb.AppendLine();
        sb.AppendLine(inglés
            ? $"Created {DateTime.Now:yyyy-MM-dd HH:mm} by {Environment.UserName} from the template **{p.Nombre}**."
            : $"Creado el {DateTime.Now:yyyy-MM-dd HH:mm} por {Environment.UserName} con la plantilla **{p.Nombre}**.");
        sb.AppendLine();
        sb.AppendLine("| " + (inglés ? "Field" : "Campo") + " | " + (inglés ? "Value" : "Valor") + " |");
        sb.AppendLine("|---|---|");
        if (!string.IsNullOrWhiteSpace(numero)) sb.AppendLine($"| {(inglés ? "Number" : "Número")} | {numero} |");
        foreach (var c in p.Campos)
        {
            // A list goes on one line, as in names; «\|» keeps a bar from splitting the cell.
            var v = Bloques.EnUnaLinea(campos.TryGetValue(c.Id, out var x) ? x : "");
            sb.AppendLine($"| {c.EtiquetaVisible} | {v.Replace("|", "\\|")} |");
        }
        sb.AppendLine();
        sb.AppendLine("## " + (inglés ? "Contents" : "Contenido"));
        sb.AppendLine();
        Listar(ruta, ruta, sb, 0);
        File.WriteAllText(destino, sb.ToString(), new UTF8Encoding(false));
    }

    private static void Listar(string raiz, string dir, StringBuilder sb, int nivel)
    {
        var sangria = new string(' ', nivel * 2);
        foreach (var carpeta in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            sb.AppendLine($"{sangria}- **{Path.GetFileName(carpeta)}/**");
            Listar(raiz, carpeta, sb, nivel + 1);
        }
        foreach (var f in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            var nombre = Path.GetFileName(f);
            // Hidden files are left out, and so is the index itself, but only at the top level.
            if (nombre.StartsWith('.') || (nombre.Equals("LEEME.md", StringComparison.OrdinalIgnoreCase) && nivel == 0))
                continue;
            sb.AppendLine($"{sangria}- {nombre}");
        }
    }

    // ----- Sustitución de marcas -----

    /// <summary>
    /// Admite <c>{clave}</c> y <c>{{clave}}</c>. Para nombres de carpetas y ficheros:
    /// si no hay valor, la marca no se toca.
    /// </summary>
    private static readonly Regex MarcaNombre = new(@"\{\{?\s*([^{}]+?)\s*\}?\}", RegexOptions.Compiled);

    public static string SustituirEnNombre(string texto, Func<string, string?> resolver)
        => MarcaNombre.Replace(texto, m => resolver(m.Groups[1].Value) ?? m.Value);

    /// <summary>
    /// Solo <c>{{clave}}</c>: para el contenido de los ficheros de texto.
    /// </summary>
    private static readonly Regex MarcaTexto = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);

    public static string LimpiarNombre(string nombre)
    {
        var inválidos = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(nombre.Length);
        foreach (var c in nombre)
            sb.Append(inválidos.Contains(c) ? '-' : c);
        // Invalid characters become "-", runs of spaces become one, and trailing dots are dropped;
        // "a:b  c." gives "a-b c".
        return Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim().TrimEnd('.');
    }

    private static int RellenarTexto(string fichero, Func<string, string?> resolver,
        Dictionary<string, string>? listas = null)
    {
        // A file that is not valid UTF-8 was saved in the legacy Windows code page: it is read and
        // written back in that one, so its accented letters survive.
        Encoding codificacion = new UTF8Encoding(false, true);
        string texto;
        try { texto = File.ReadAllText(fichero, codificacion); }
        catch (DecoderFallbackException)
        {
            codificacion = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
            texto = File.ReadAllText(fichero, codificacion);
        }
        // XML and HTML take the value encoded, as the Office parts do, so "&" or "<" cannot break them.
        var marcado = Path.GetExtension(fichero).ToLowerInvariant() is ".xml" or ".html" or ".htm";
        var n = 0;
        // Lists are expanded before marks so that marks inside the expanded rows are filled too,
        // and they count toward n.
        if (listas is not null) texto = Bloques.ExpandirTexto(texto, listas, ref n);
        var resultado = MarcaTexto.Replace(texto, m =>
        {
            var valor = resolver(m.Groups[1].Value);
            if (valor is null) return m.Value;  // sin valor: se queda la marca y no cuenta
            n++;
            return marcado ? WebUtility.HtmlEncode(valor) : valor;
        });
        // The file is written back only when something changed, keeping its bytes and date
        // otherwise.
        if (n > 0)
            File.WriteAllText(fichero, resultado, codificacion);
        return n;
    }

    /// <summary>Las partes de un documento Office donde puede haber marcas: cuerpo, cabeceras,
    /// pies, notas y comentarios de Word, cadenas y hojas de Excel, diapositivas y notas de PowerPoint.</summary>
    private static bool EsParteConTexto(string ruta)
    {
        ruta = ruta.Replace('\\', '/');
        if (!ruta.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return false;
        // Only the listed parts are read; styles, settings and relations are left alone.
        if (ruta.StartsWith("word/"))
            return Regex.IsMatch(ruta, @"^word/(document|header\d*|footer\d*|footnotes|endnotes|comments)\.xml$");
        if (ruta.StartsWith("xl/"))
            return ruta == "xl/sharedStrings.xml" || Regex.IsMatch(ruta, @"^xl/worksheets/sheet\d+\.xml$");
        if (ruta.StartsWith("ppt/"))
            return Regex.IsMatch(ruta, @"^ppt/(slides|notesSlides)/[^/]+\.xml$");
        return false;
    }

    private static int RellenarOffice(string fichero, Func<string, string?> resolver,
        Dictionary<string, string>? listas = null)
    {
        var hechos = 0;
        using var zip = ZipFile.Open(fichero, ZipArchiveMode.Update);
        // ToList takes a snapshot so the entries can be rewritten while being walked.
        foreach (var entrada in zip.Entries.Where(e => EsParteConTexto(e.FullName)).ToList())
        {
            string xml;
            using (var lector = new StreamReader(entrada.Open(), Encoding.UTF8))
                xml = lector.ReadToEnd();

            // Las listas se expanden antes que las marcas.
            var b = 0;
            // Lists are expanded only in Word parts.
            if (listas is not null && entrada.FullName.StartsWith("word/"))
                xml = Bloques.ExpandirXml(xml, listas, ref b);

            var (nuevo, n) = ReemplazarEnXml(xml, resolver);
            n += b;
            if (n == 0) continue;
            hechos += n;
            using var escritor = new StreamWriter(entrada.Open(), new UTF8Encoding(false));
            // The entry is truncated first because new text shorter than the old would otherwise
            // leave old bytes at its end.
            escritor.BaseStream.SetLength(0);
            escritor.Write(nuevo);
        }
        return hechos;
    }

    /// <summary>
    /// Sustituye marcas dentro del XML de un documento Office aunque la marca vaya partida
    /// entre varias etiquetas: las etiquetas de entre las llaves se saltan al leer la clave.
    /// </summary>
    public static (string Xml, int N) ReemplazarEnXml(string xml, Func<string, string?> resolver)
    {
        var sb = new StringBuilder(xml.Length);
        var hechos = 0;
        var i = 0;
        while (i < xml.Length)
        {
            var inicio = xml.IndexOf("{{", i, StringComparison.Ordinal);
            if (inicio < 0) { sb.Append(xml, i, xml.Length - i); break; }
            sb.Append(xml, i, inicio - i);

            // Buscar el cierre «}}» saltando las etiquetas que haya por medio
            var texto = new StringBuilder();
            var enEtiqueta = false;
            var previo = '\0';
            var cierre = -1;
            var p = inicio + 2;
            // The search gives up after 200 key characters so that a stray "{{" does not scan the
            // rest of the document.
            while (p < xml.Length && texto.Length < 200)
            {
                var c = xml[p];
                if (enEtiqueta) { if (c == '>') enEtiqueta = false; p++; continue; }
                if (c == '<') { enEtiqueta = true; p++; continue; }
                if (c == '{') break;                       // llave sin cerrar: no es marca
                if (c == '}' && previo == '}') { cierre = p; break; }
                // A lone "}" is kept only once the next character shows it is not the start of
                // "}}".
                if (previo == '}') texto.Append('}');
                if (c != '}') texto.Append(c);
                previo = c; p++;
            }
            if (cierre < 0)
            {
                sb.Append("{{");                           // sin cierre: dejar como está
                // Only the opening braces are passed over, so a later "{{" in the same stretch can
                // still be found.
                i = inicio + 2;
                continue;
            }

            // Las entidades que escribió Word vuelven a su carácter antes de buscar la clave.
            var clave = WebUtility.HtmlDecode(texto.ToString()).Trim();
            var valor = resolver(clave);
            if (valor is null)
                sb.Append(xml, inicio, cierre + 1 - inicio); // sin valor: como en la plantilla
            else
            {
                // The value is encoded so that characters like "&" or "<" cannot break the XML.
                sb.Append(WebUtility.HtmlEncode(valor));
                hechos++;
            }
            i = cierre + 1;
        }
        return (sb.ToString(), hechos);
    }
}
