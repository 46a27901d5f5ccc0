/*
 * Builds the Crear section and drives project creation from it. SeccionCrear lays out the template
 * picker, the form area and the Recientes list. Rellenar then rebuilds the number, the destination
 * and one row per field, recording in entradas how to read each control. Every edit calls Cambio,
 * which reruns formulas into the read-only calculated boxes and shows the name the project will
 * get. CrearAsync reads the same values, validates, creates the project (asking what to do if the
 * folder exists), appends to registro.csv, optionally writes a note and saves field history. Bulk
 * CSV import and preview reuse those values and options.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Solvivan;

/// <summary>
/// Sección Crear: la plantilla, el número, el destino y un campo por fila; crea el proyecto y
/// lleva la lista de Recientes. Con sus opciones, alta masiva desde CSV y vista previa.
/// </summary>
public sealed partial class VentanaPrincipal
{
    /// <summary>
    /// JSON map from a normalized field id to that field's recent values, newest first, with at
    /// most MaxHistorial (30) kept per field.
    /// </summary>
    private static string FicheroHistorial => Path.Combine(Licencia.Carpeta, "historial.json");
    private const int MaxHistorial = 30;

    /// <summary>
    /// Null until SeccionCrear first runs; code that only needs a template goes through
    /// PlantillaElegida, which falls back to the first one.
    /// </summary>
    private Plantilla? elegida;
    private ContentControl zonaCampos = new();
    private TextBox? tbNumero, tbDestino;
    private TextBlock? lbSeCreara, lbDescripcion;
    private CheckBox? chAbrir;
    private Button? btCrear;
    private ListBox? lsRecientes;
    /// <summary>Cómo se lee cada campo del formulario, en el orden de la plantilla.</summary>
    private readonly List<(Campo campo, Func<string> leer)> entradas = [];
    /// <summary>
    /// Fields shown as read-only formula boxes, keyed by Id; Valores skips them and only Cambio
    /// writes their text.
    /// </summary>
    private readonly Dictionary<string, TextBox> calculados = [];
    /// <summary>
    /// Kept so Recordar can refresh a field's suggestion list right after a creation without
    /// rebuilding the form.
    /// </summary>
    private readonly Dictionary<string, AutoCompleteBox> conHistorial = [];
    /// <summary>
    /// Set while Cambio runs so that a nested call returns at once instead of recalculating again.
    /// </summary>
    private bool calculando;
    /// <summary>
    /// The last formula error text reported, joined with "; ", or empty when none was shown.
    /// </summary>
    private string falloFormula = "";

    /// <summary>La plantilla elegida en Crear; antes de elegir, la primera.</summary>
    private Plantilla? PlantillaElegida => elegida ?? plantillas.FirstOrDefault();

    private Control SeccionCrear()
    {
        // Tras Recargar las plantillas son objetos nuevos: se sigue con la misma carpeta.
        elegida = plantillas.FirstOrDefault(x => x.Carpeta == elegida?.Carpeta) ?? plantillas.FirstOrDefault();
        // With no templates at all, the section is just a notice naming the configured template
        // folder.
        if (elegida is not { } p)
            return new Border { Margin = new Thickness(24), Child = Tema.Tarjeta_(Tema.Parrafo(Idioma.T("sin.plantillas", cfg.CarpetaPlantillas))) };

        var cbPlantilla = Tema.Combo();
        cbPlantilla.ItemsSource = plantillas.Select(x => x.Nombre).ToList();
        // Set before the SelectionChanged handler is attached, so this initial choice does not
        // trigger Rellenar; the explicit Rellenar call below covers it.
        cbPlantilla.SelectedIndex = plantillas.IndexOf(p);
        lbDescripcion = Tema.Ayuda("");
        var cabeza = Tema.Formulario();
        Tema.FilaFormulario(cabeza, Tema.Etiqueta(Idioma.T("plantilla")), Tema.Pila(0, cbPlantilla, lbDescripcion));

        zonaCampos = new ContentControl();
        chAbrir = new CheckBox { Content = Idioma.T("abrir.al.terminar"), Foreground = Tema.B(Tema.Texto), Margin = new Thickness(150, 4, 0, 8) };
        btCrear = Tema.Primario(Idioma.T("crear"), () => _ = CrearAsync());
        var botones = Tema.Fila(0, btCrear);
        botones.Margin = new Thickness(150, 0, 0, 0);
        // Preview and bulk import buttons exist only when their options are on.
        if (op.VistaPrevia) botones.Children.Add(Tema.Secundario(Idioma.T("previa"), () => _ = VistaPrevia()));
        if (op.AltaMasiva) botones.Children.Add(Tema.Secundario(Idioma.T("masiva"), () => _ = AltaMasivaCsv()));
        var formulario = new ScrollViewer { Content = Tema.Tarjeta_(Tema.Pila(0, cabeza, zonaCampos, chAbrir, botones)) };

        lsRecientes = new ListBox { Background = Brushes.Transparent };
        lsRecientes.DoubleTapped += (_, _) => AbrirReciente();
        var abrir = Tema.Secundario(Idioma.T("recientes.abrir"), AbrirReciente);
        abrir.Margin = new Thickness(0, 10, 0, 0);
        var titulo = Tema.Seccion_(Idioma.T("recientes"));
        DockPanel.SetDock(titulo, Dock.Top);
        DockPanel.SetDock(abrir, Dock.Bottom);
        var recientes = Tema.Tarjeta_(new DockPanel { Children = { titulo, abrir, Tema.Marco(lsRecientes) } });
        recientes.Margin = new Thickness(16, 0, 0, 0);

        // Form and recents share the width 3:2, so the form takes 60% and the recents list takes
        // 40%.
        var raiz = new Grid { Margin = new Thickness(20), ColumnDefinitions = new ColumnDefinitions("3*,2*") };
        Grid.SetColumn(recientes, 1);
        raiz.Children.Add(formulario);
        raiz.Children.Add(recientes);

        cbPlantilla.SelectionChanged += (_, _) =>
        {
            // Index -1 means nothing is selected, and there is no template to rebuild for.
            if (cbPlantilla.SelectedIndex < 0) return;
            elegida = plantillas[cbPlantilla.SelectedIndex];
            // A null destination lets Rellenar recompute it from destinoPedido or the template's
            // default.
            Rellenar(elegida, null);
        };
        Rellenar(p, null);
        // Recents are filtered again each time the search filter changes.
        alFiltrar += RefrescarRecientes;
        RefrescarRecientes();
        return raiz;
    }

    /// <summary>Ctrl+N: los campos vuelven a sus valores por defecto; el destino se queda.</summary>
    private void LimpiarFormulario()
    {
        // Passing the current destination text keeps it while every field is rebuilt from its
        // default.
        if (PlantillaElegida is { } p && tbDestino is not null) Rellenar(p, tbDestino.Text);
    }

    /// <summary>Arma número, destino, campos y «se creará» para la plantilla.</summary>
    private void Rellenar(Plantilla p, string? destino)
    {
        // ControlDe repopulates these for the new template, so stale entries would mix fields from
        // two templates.
        entradas.Clear(); calculados.Clear(); conHistorial.Clear();
        lbDescripcion!.Text = p.Descripcion;
        lbDescripcion.IsVisible = p.Descripcion.Length > 0;
        btCrear!.Content = string.IsNullOrWhiteSpace(p.Unidad) ? Idioma.T("crear") : Idioma.T("crear.unidad", p.Unidad.Trim());

        var g = Tema.Formulario();
        tbNumero = Tema.Caja();
        tbNumero.TextChanged += (_, _) => Cambio();
        Tema.FilaFormulario(g, Tema.Etiqueta(Idioma.T("numero")), Tema.Pila(0, tbNumero,
            Tema.Ayuda(string.IsNullOrWhiteSpace(p.Categoria) ? Idioma.T("numero.sin") : Idioma.T("numero.siguiente", p.Categoria.Trim()))));

        // Destination precedence is the explicit argument, then destinoPedido, then the template's
        // expanded default.
        tbDestino = Tema.Caja(destino ?? destinoPedido ?? p.DestinoExpandido());
        // The proposed number is computed from the destination, so editing it re-proposes the
        // number.
        tbDestino.TextChanged += (_, _) => ProponerNumero();
        var examinar = Tema.Secundario(Idioma.T("examinar"), async () =>
        {
            if (await Dialogos.ElegirCarpeta(this, Idioma.T("elige.destino"), Destino()) is { } d) tbDestino.Text = d;
        });
        examinar.Margin = new Thickness(8, 4, 0, 4);
        DockPanel.SetDock(examinar, Dock.Right);
        Tema.FilaFormulario(g, Tema.Etiqueta(Idioma.T("destino")), new DockPanel { Children = { examinar, tbDestino } });

        // The history file is read only when some field of this template uses history.
        var historial = p.Campos.Any(c => c.Historial) ? LeerHistorial() : [];
        foreach (var c in p.Campos)
        {
            var etiqueta = c.EtiquetaVisible + (c.Obligatorio ? " *" : "");
            var (control, leer) = ControlDe(c, historial);
            // This check must follow ControlDe, because ControlDe is what registers the calculated
            // fields.
            if (calculados.ContainsKey(c.Id)) etiqueta += $" ({Idioma.T("calculado")})";
            entradas.Add((c, leer));
            Tema.FilaFormulario(g, Tema.Etiqueta(etiqueta), control);
        }

        lbSeCreara = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Tema.B(Tema.Texto), Margin = new Thickness(0, 9, 0, 0), TextWrapping = TextWrapping.Wrap };
        Tema.FilaFormulario(g, Tema.Etiqueta(Idioma.T("se.creara")), lbSeCreara);
        zonaCampos.Content = g;
        // Runs after lbSeCreara exists, since ProponerNumero ends in Cambio, which fills that
        // label.
        ProponerNumero();
    }

    /// <summary>El control de un campo según su tipo y las opciones, y cómo leer su valor.</summary>
    private (Control, Func<string>) ControlDe(Campo c, Dictionary<string, List<string>> historial)
    {
        // Precedence: a formula wins over any type, then date/options/yes-no when TiposDeCampo is
        // on, then lista when Listas is on, then history, then a plain box. For example, a "fecha"
        // field with TiposDeCampo off becomes a text box.
        if (op.CamposCalculados && !string.IsNullOrWhiteSpace(c.Formula))
        {
            var calc = Tema.Caja();
            calc.IsReadOnly = true;
            calc.Foreground = Tema.B(Tema.TextoSuave);
            calculados[c.Id] = calc;
            // No change handler is attached, because only Cambio sets this text.
            return (calc, () => calc.Text ?? "");
        }
        var tipo = c.TipoNormalizado;
        if (op.TiposDeCampo && tipo == "fecha")
        {
            // The default is parsed with DateTime.TryParse in the current culture; text that does
            // not parse leaves the picker empty. The reader returns yyyy-MM-dd, one of the formats
            // Plazos.PlazoDe accepts.
            var fecha = new DatePicker { Margin = new Thickness(0, 4), SelectedDate = DateTime.TryParse(c.Defecto, out var d) ? new DateTimeOffset(d) : null };
            fecha.SelectedDateChanged += (_, _) => Cambio();
            return (fecha, () => fecha.SelectedDate?.ToString("yyyy-MM-dd") ?? "");
        }
        if (op.TiposDeCampo && tipo == "opciones")
        {
            var combo = Tema.Combo();
            combo.ItemsSource = c.Opciones;
            // The default is matched without regard to case; if it is not among the options,
            // FindIndex gives -1 and nothing is selected.
            combo.SelectedIndex = c.Opciones.FindIndex(o => o.Equals(c.Defecto.Trim(), StringComparison.OrdinalIgnoreCase));
            combo.SelectionChanged += (_, _) => Cambio();
            return (combo, () => combo.SelectedItem as string ?? "");
        }
        if (op.TiposDeCampo && tipo == "sino")
        {
            var si = new CheckBox { IsChecked = Claves.EsVerdadero(c.Defecto), Margin = new Thickness(0, 4) };
            si.IsCheckedChanged += (_, _) => Cambio();
            // The field's value is the text "sí" or "no", never a bool.
            return (si, () => si.IsChecked == true ? "sí" : "no");
        }
        if (op.Listas && tipo == "lista")
        {
            var lista = Tema.Caja(c.Defecto);
            lista.AcceptsReturn = true; lista.TextWrapping = TextWrapping.Wrap; lista.MinHeight = 84;
            lista.TextChanged += (_, _) => Cambio();
            return (lista, () => lista.Text ?? "");
        }
        if (c.Historial)
        {
            // Suggestions are looked up by normalized Id, the same key Recordar stores them under.
            var auto = Tema.ComboEditable(historial.GetValueOrDefault(Claves.Normalizar(c.Id)) ?? [], c.Defecto);
            auto.TextChanged += (_, _) => Cambio();
            conHistorial[c.Id] = auto;
            return (auto, () => auto.Text ?? "");
        }
        var caja = Tema.Caja(c.Defecto);
        caja.TextChanged += (_, _) => Cambio();
        return (caja, () => caja.Text ?? "");
    }

    private string Destino() => Config.Expandir(tbDestino?.Text ?? "");

    /// <summary>Propone el siguiente número para el destino escrito.</summary>
    private void ProponerNumero()
    {
        if (PlantillaElegida is not { } p || tbNumero is null) return;
        // If computing the next number throws (for example, on a destination that cannot be read),
        // the number box is left empty instead.
        try { tbNumero.Text = p.SiguienteNumero(Destino()); }
        catch { tbNumero.Text = ""; }
        // Called explicitly so that the label is refreshed even when setting the text changed
        // nothing.
        Cambio();
    }

    private Dictionary<string, string> Valores()
    {
        // Keys ignore case, so formula and validation lookups are not tied to how an Id is
        // capitalised.
        var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A calculated field takes only what Formulas.Calcular gives it, as on the command line.
        foreach (var (c, leer) in entradas.Where(x => !calculados.ContainsKey(x.campo.Id))) v[c.Id] = leer();
        return v;
    }

    /// <summary>Cada cambio: recalcula las fórmulas y el nombre que saldrá.</summary>
    private void Cambio()
    {
        // Does nothing before the form is built or while a recalculation is already running.
        if (calculando || PlantillaElegida is not { } p || lbSeCreara is null) return;
        calculando = true;
        try
        {
            var valores = Valores();
            if (calculados.Count > 0)
            {
                // Calcular writes its results into valores and returns the error messages, which
                // are read back just below.
                var errores = Formulas.Calcular(p, valores);
                // A formula that produced no value leaves its box empty.
                foreach (var (id, caja) in calculados) caja.Text = valores.GetValueOrDefault(id) ?? "";
                // Reported when it changes, so a later keystroke does not hide «Creado …».
                var fallo = string.Join("; ", errores);
                // Only a change is reported: the same errors twice produce one message, and
                // clearing them shows «listo» once.
                if (fallo != falloFormula) Informar(fallo.Length > 0 ? Idioma.T("formula.fallo", fallo) : Idioma.T("listo"), fallo.Length > 0);
                falloFormula = fallo;
            }
            // The preview name uses the same value preparation and mark resolution as the creation
            // itself.
            var todos = Creador.PrepararValores(p, valores, tbNumero?.Text);
            lbSeCreara.Text = Creador.LimpiarNombre(Creador.SustituirEnNombre(p.Patron, clave => Creador.ResolverMarca(clave, todos, OpcionesCreacion.De(op), [])));
        }
        finally { calculando = false; }
    }

    /// <summary>Ctrl+Intro y el botón Crear.</summary>
    private async Task CrearAsync()
    {
        if (PlantillaElegida is not { } p || tbNumero is null) return;
        var valores = Valores();
        var numero = (tbNumero.Text ?? "").Trim();
        var destino = Destino();
        // The number is required only when the template uses one.
        if (p.UsaNumero && numero.Length == 0) { Informar(Idioma.T("numero.obligatorio"), true); return; }
        // As on the command line, a formula that fails leaves its field alone and does not stop
        // the creation; the form already showed why.
        if (op.CamposCalculados) Formulas.Calcular(p, valores);
        // Comprobar returns a message on failure and null when the values are acceptable.
        if (Validador.Comprobar(p, valores, op) is { } fallo) { Informar(fallo, true); return; }

        var opciones = OpcionesCreacion.De(op);
        ResultadoCreacion r;
        try
        {
            // An empty number is passed as null.
            try { r = Creador.Crear(p, valores, numero.Length > 0 ? numero : null, destino, opciones); }
            catch (ExpedienteExisteException ex)
            {
                // A negative choice means the dialog was dismissed. Otherwise 0 means complete, 1
                // means overwrite, and anything else means create under another name.
                var eleccion = await Dialogos.Elegir(this, Idioma.T("existe.titulo"), Idioma.T("existe.texto", ex.Ruta),
                [
                    (Idioma.T("existe.completar"), Idioma.T("existe.completar.d"), true),
                    (Idioma.T("existe.sobrescribir"), Idioma.T("existe.sobrescribir.d"), false),
                    (Idioma.T("existe.otro"), Idioma.T("existe.otro.d"), false),
                ]);
                if (eleccion < 0) return;
                var si = eleccion switch { 0 => SiExiste.Completar, 1 => SiExiste.Sobrescribir, _ => SiExiste.OtroNombre };
                // The retry reuses the options with only SiExiste changed; if it throws, the outer
                // catch shows the error.
                r = Creador.Crear(p, valores, numero.Length > 0 ? numero : null, destino, opciones with { SiExiste = si });
            }
        }
        catch (Exception ex)
        {
            await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error);
            return;
        }

        // Status pieces are joined with "  ·  " at the end; error marks the whole message as a
        // failure.
        var partes = new List<string> { Idioma.T("creado", r.Nombre, r.Carpetas, r.Ficheros, r.Sustituciones) };
        var error = false;
        // A registry or note failure is only reported, because the project already exists by this
        // point.
        try { Registro.Apuntar(p.Nombre, numero, r.Nombre, r.Ruta); }
        catch (Exception ex) { partes.Add(ex.Message); error = true; }
        if (op.NotaObsidian)
        {
            try { partes.Add(Idioma.T("nota.escrita", Obsidian.EscribirNota(op.CarpetaNotas, p, r, numero, valores))); }
            catch (Exception ex) { partes.Add(Idioma.T("nota.fallo", ex.Message)); error = true; }
        }
        if (r.Omitidos > 0) partes.Add(Idioma.T("omitidos", r.Omitidos));
        if (r.Conservados > 0) partes.Add(Idioma.T("creado.conservados", r.Conservados));
        if (r.Sustituidos > 0) partes.Add(Idioma.T("creado.sustituidos", r.Sustituidos));
        if (r.MarcasSinValor.Count > 0) partes.Add(Idioma.T("creado.avisos", string.Join(", ", r.MarcasSinValor)));
        Recordar(p, valores);
        if (chAbrir?.IsChecked == true) Plataforma.Abrir(r.Ruta);
        RefrescarRecientes();
        // The number is recomputed for the same destination once the creation is done.
        ProponerNumero();
        Informar(string.Join("  ·  ", partes), error);
    }

    // ---- Historial de valores

    private static Dictionary<string, List<string>> LeerHistorial()
    {
        // A missing or unreadable history file counts as empty history.
        try { return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FicheroHistorial)) ?? []; }
        catch { return []; }
    }

    /// <summary>Guarda lo escrito en los campos con Historial, lo último primero.</summary>
    private void Recordar(Plantilla p, Dictionary<string, string> valores)
    {
        // Only history fields whose trimmed value is not blank are remembered.
        var campos = p.Campos.Where(c => c.Historial && valores.GetValueOrDefault(c.Id)?.Trim() is { Length: > 0 }).ToList();
        if (campos.Count == 0) return;
        var h = LeerHistorial();
        foreach (var c in campos)
        {
            var v = valores[c.Id].Trim();
            var lista = h.GetValueOrDefault(Claves.Normalizar(c.Id)) ?? [];
            // The value moves to the front. For example, with [B, A] and A entered, the list
            // becomes [A, B], then it is cut to 30.
            lista.Remove(v);
            lista.Insert(0, v);
            h[Claves.Normalizar(c.Id)] = lista.Take(MaxHistorial).ToList();
            if (conHistorial.TryGetValue(c.Id, out var auto)) auto.ItemsSource = h[Claves.Normalizar(c.Id)];
        }
        try
        {
            // The settings folder is created first, in case it does not exist yet.
            Directory.CreateDirectory(Licencia.Carpeta);
            File.WriteAllText(FicheroHistorial, JsonSerializer.Serialize(h, Config.Json));
        }
        catch { /* sin historial no se pierde nada más */ }
    }

    // ---- Recientes

    /// <summary>Las últimas altas del registro que casan con lo buscado.</summary>
    private void RefrescarRecientes()
    {
        if (lsRecientes is null) return;
        // Takes up to 50 newest entries. An entry matches on normalized name, number and template,
        // or, if its folder still exists, on the search text built from its marker.
        lsRecientes.ItemsSource = Registro.Recientes()
            .Where(a => filtro.Length == 0 || Claves.Normalizar($"{a.Nombre} {a.Numero} {a.Plantilla}").Contains(filtro)
                || Directory.Exists(a.Ruta) && new Expediente { Ruta = a.Ruta, Marcador = Marcador.Leer(a.Ruta) }.TextoBusqueda.Contains(filtro))
            .Select(a => new ListBoxItem
            {
                Tag = a.Ruta,
                Content = Tema.Pila(0,
                    new TextBlock { Text = a.Nombre, Foreground = Tema.B(Tema.Texto) },
                    new TextBlock { Text = $"{a.Plantilla} · {a.Fecha}", FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave) }),
            }).ToList();
    }

    private void AbrirReciente()
    {
        // The item's Tag carries the folder path; a folder that has been deleted is not opened.
        if (lsRecientes?.SelectedItem is ListBoxItem { Tag: string ruta } && Directory.Exists(ruta)) Plataforma.Abrir(ruta);
    }

    // ---- Alta masiva y vista previa

    private async Task AltaMasivaCsv()
    {
        if (PlantillaElegida is not { } p) return;
        // Only the first chosen file is used.
        var ficheros = await Dialogos.ElegirFicheros(this, Idioma.T("masiva.elige"), false, ("CSV", ["*.csv"]));
        if (ficheros.Count == 0) return;
        ResultadoMasivo r;
        try
        {
            // Validation, and formulas only when CamposCalculados is on, are passed as delegates
            // so each CSV row goes through the same checks as the form.
            r = AltaMasiva.DesdeCsv(ficheros[0], p, Destino(), OpcionesCreacion.De(op), (pl, v) => Validador.Comprobar(pl, v, op),
                op.CamposCalculados ? (pl, v) => Formulas.Calcular(pl, v) : null);
        }
        catch (Exception ex)
        {
            await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error);
            return;
        }
        RefrescarRecientes();
        ProponerNumero();
        Informar(Idioma.T("masiva.resultado", r.Creados, r.Errores.Count), r.Errores.Count > 0);
        if (r.Errores.Count > 0) await Dialogos.Mensaje(this, Idioma.T("masiva"), string.Join("\n", r.Errores), TipoMensaje.Aviso);
    }

    /// <summary>Rellena una copia de un documento de la plantilla y la abre en solo lectura.</summary>
    private async Task VistaPrevia()
    {
        if (PlantillaElegida is not { } p) return;
        // Candidate documents are files under the template tree whose lower-cased extension is in
        // Creador's Office or Texto lists, shown as sorted relative paths.
        var docs = Directory.Exists(p.Arbol)
            ? Directory.EnumerateFiles(p.Arbol, "*", SearchOption.AllDirectories)
                .Where(f => Creador.Office.Concat(Creador.Texto).Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f => Path.GetRelativePath(p.Arbol, f)).Order().ToList()
            : [];
        if (docs.Count == 0) { await Dialogos.Mensaje(this, Idioma.T("previa"), Idioma.T("previa.ninguno")); return; }
        var i = await Dialogos.ElegirDeLista(this, Idioma.T("previa.elige"), docs);
        if (i < 0) return;
        try
        {
            var valores = Valores();
            if (op.CamposCalculados) Formulas.Calcular(p, valores);
            // A new temporary folder is made for each preview, so the template itself is never
            // touched.
            var copia = Path.Combine(Directory.CreateTempSubdirectory("solvivan-previa-").FullName, Path.GetFileName(docs[i]));
            File.Copy(Path.Combine(p.Arbol, docs[i]), copia);
            Creador.RellenarFichero(copia, Creador.PrepararValores(p, valores, tbNumero?.Text), OpcionesCreacion.De(op));
            // The copy is made read-only after filling, so edits made to the preview cannot be
            // saved over it.
            File.SetAttributes(copia, FileAttributes.ReadOnly);
            Plataforma.Abrir(copia);
            Informar(Idioma.T("previa.hecha", docs[i]));
        }
        catch (Exception ex) { await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error); }
    }
}
