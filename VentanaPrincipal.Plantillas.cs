/*
 * Builds the Templates section as a single control: a list of the loaded templates with its
 * buttons on the left, and on the right an editor card with the chosen template's details, a grid
 * of its fields and a tree of its Arbol folder. The local functions share the captured `actual`
 * template, the `filas` rows and the tree. Choosing a list entry copies the template into the
 * boxes and rows, and Save copies them back, writes the template and calls Recargar. Any action
 * that changes disk sets plantillaReelegir to a folder name before Recargar, so the rebuilt
 * section selects that template again. Every asynchronous button goes through Hacer.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Solvivan;

/// <summary>
/// La sección Plantillas: la lista a la izquierda y, a la derecha, el editor de la elegida (sus
/// datos, la tabla de campos y el árbol de la carpeta Arbol).
/// </summary>
public sealed partial class VentanaPrincipal
{
    /// <summary>Plantillas propias (las de ejemplo no cuentan) que admite la versión gratuita.</summary>
    private const int PlantillasGratis = 2;

    /// <summary>Nombre de la carpeta de la plantilla que se vuelve a elegir tras Recargar.</summary>
    private string? plantillaReelegir;

    /// <summary>
    /// Una fila de la tabla de campos. Edita una copia del Campo, así lo que no se ve (por tener su
    /// opción apagada) se guarda tal cual y lo no guardado no toca la plantilla cargada.
    /// </summary>
    private sealed class CampoEnTabla(Campo c)
    {
        /// <summary>
        /// A deep copy made by serializing and deserializing with Config.Json. Grid edits change
        /// only this copy, and the loaded template's Campo objects stay untouched until Save
        /// assigns the copies to p.Campos.
        /// </summary>
        public Campo Campo { get; } = JsonSerializer.Deserialize<Campo>(JsonSerializer.Serialize(c, Config.Json), Config.Json)!;
        /// <summary>
        /// Null from the grid becomes empty text. Id and Tipo are also trimmed, while Etiqueta,
        /// Defecto, Patron and Formula keep their spaces as typed.
        /// </summary>
        public string Id { get => Campo.Id; set => Campo.Id = (value ?? "").Trim(); }
        public string Etiqueta { get => Campo.Etiqueta; set => Campo.Etiqueta = value ?? ""; }
        public string Tipo { get => Campo.Tipo; set => Campo.Tipo = (value ?? "").Trim(); }
        /// <summary>La lista de «opciones» como texto separado por barras.</summary>
        public string Opciones { get => string.Join(" | ", Campo.Opciones); set => Campo.Opciones = PorBarras(value); }
        public bool Obligatorio { get => Campo.Obligatorio; set => Campo.Obligatorio = value; }
        public bool Historial { get => Campo.Historial; set => Campo.Historial = value; }
        public string Defecto { get => Campo.Defecto; set => Campo.Defecto = value ?? ""; }
        public string Patron { get => Campo.Patron; set => Campo.Patron = value ?? ""; }
        public string Formula { get => Campo.Formula; set => Campo.Formula = value ?? ""; }
        public bool Plazo { get => Campo.Plazo; set => Campo.Plazo = value; }
    }

    /// <summary>«A | B | C» → [A, B, C], sin huecos.</summary>
    private static List<string> PorBarras(string? texto) =>
        (texto ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Every call builds a fresh control tree whose state lives only in captured locals, so a
    /// rebuild from Recargar drops any unsaved edits. The local function NuevaPlantilla is declared
    /// after the return but is reachable from the New button.
    /// </summary>
    private Control SeccionPlantillas()
    {
        // With no arguments it calls the one-argument Idioma.T; otherwise it passes the arguments
        // on with the key.
        string T(string clave, params object[] a) => a.Length == 0 ? Idioma.T(clave) : Idioma.T(clave, a);
        // The template being edited, or null when the list has no selection. The SelectionChanged
        // handler sets it, and the tree buttons and Save read it.
        Plantilla? actual = null;

        // Cualquier fallo de una acción acaba en un mensaje, no en la ventana caída.
        async void Hacer(Func<Task> accion)
        {
            // Hacer is async void so that plain Action handlers can call it without waiting. The
            // try block makes sure nothing thrown after the first await escapes it.
            try { await accion(); }
            catch (Exception ex) { await Dialogos.Mensaje(this, T("error"), ex.Message, TipoMensaje.Error); }
        }
        // The right and bottom margins give the WrapPanel gaps between buttons and between wrapped
        // lines. It returns the same button so that it can be used inline.
        Button Boton(Button b) { b.Margin = new Thickness(0, 0, 8, 8); return b; }

        // ---- Lista y sus botones
        var lista = new ListBox { ItemsSource = plantillas.Select(p => p.Nombre).ToList() };
        // The ListBox items are the names of `plantillas` in the same order, so the index maps
        // straight back. Index -1 (no selection) or a stale index gives null.
        Plantilla? Elegida() => lista.SelectedIndex >= 0 && lista.SelectedIndex < plantillas.Count ? plantillas[lista.SelectedIndex] : null;

        var botones = new WrapPanel();
        foreach (var b in new[]
        {
            Tema.Primario(T("pl.nueva"), () => Hacer(NuevaPlantilla)),
            Tema.Secundario(T("pl.carpeta"), () => { if (Elegida() is { } p) Plataforma.Abrir(p.Carpeta); }),
            Tema.Peligroso(T("pl.eliminar"), () => Hacer(async () =>
            {
                // Nothing happens without a selection or if the user declines. Deletion sends the
                // folder to the recycle bin instead of deleting it for good.
                if (Elegida() is not { } p || !await Dialogos.Confirmar(this, T("pl.eliminar"), T("pl.eliminar.confirma", p.Nombre), peligroso: true)) return;
                Sistema.EnviarAPapelera(p.Carpeta);
                plantillaReelegir = null;
                Recargar();
            })),
            Tema.Secundario(T("pl.refrescar"), Recargar),
            Tema.Secundario(T("marcas"), () => Hacer(async () => { if (Elegida() is { } p) await new VentanaMarcas(p, op).ShowDialog(this); })),
        }) botones.Children.Add(Boton(b));
        // Export and Import buttons exist only when the ExportarImportar option is on.
        if (op.ExportarImportar)
        {
            botones.Children.Add(Boton(Tema.Secundario(T("exportar"), () => Hacer(async () =>
            {
                if (Elegida() is not { } p) return;
                // The suggested file name is the template name passed through
                // Creador.LimpiarNombre, plus the package extension.
                var f = await Dialogos.GuardarFichero(this, T("exportar.elige"), Creador.LimpiarNombre(p.Nombre) + Paquetes.Extension,
                    ("Solvivan", ["*" + Paquetes.Extension]));
                // Null means the save dialog was cancelled.
                if (f is null) return;
                Paquetes.Exportar(p, f);
                Informar(T("exportado", f));
            }))));
            botones.Children.Add(Boton(Tema.Secundario(T("importar"), () => Hacer(async () =>
            {
                // FirstOrDefault gives null when the dialog returns no file.
                var f = (await Dialogos.ElegirFicheros(this, T("importar.elige"), false, ("Solvivan", ["*" + Paquetes.Extension]))).FirstOrDefault();
                if (f is null) return;
                // Only the last segment of the path that Paquetes.Importar returns is kept, as the
                // folder name to select after the reload.
                plantillaReelegir = Path.GetFileName(Paquetes.Importar(f, cfg.CarpetaPlantillas));
                Recargar();
                // After the reload it looks up the imported template's display name. If no loaded
                // template has that folder, the message shows the folder name.
                Informar(T("importada", plantillas.FirstOrDefault(p => Path.GetFileName(p.Carpeta) == plantillaReelegir)?.Nombre ?? plantillaReelegir));
            }))));
        }
        // The buttons are docked at the bottom and added first, so the list card, added last,
        // fills the remaining height.
        var izquierda = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
        botones.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(botones, Dock.Bottom);
        izquierda.Children.Add(botones);
        izquierda.Children.Add(Tema.Tarjeta_(lista, 10, new Thickness(6)));

        // ---- Editor: datos de la plantilla
        TextBox tbNombre = Tema.Caja(), tbDescripcion = Tema.Caja(), tbUnidad = Tema.Caja(), tbDestino = Tema.Caja(),
            tbCategoria = Tema.Caja(), tbPatron = Tema.Caja(), tbFases = Tema.Caja();
        var form = Tema.Formulario();
        // With ayuda set, the control is stacked above a help text read from the key clave +
        // ".ayuda". Example: "pl.unidad" uses "pl.unidad.ayuda".
        void Fila(string clave, Control c, bool ayuda = false) => Tema.FilaFormulario(form, Tema.Etiqueta(T(clave)),
            ayuda ? Tema.Pila(0, c, Tema.Ayuda(T(clave + ".ayuda"))) : c);
        var destino = new DockPanel();
        var examinar = Tema.Secundario(T("examinar"), () => Hacer(async () =>
        {
            // The folder dialog starts at the expanded current destination text. If the dialog is
            // cancelled, the box is left as it was.
            if (await Dialogos.ElegirCarpeta(this, T("elige.destino"), Config.Expandir(tbDestino.Text ?? "")) is { } d) tbDestino.Text = d;
        }));
        examinar.Margin = new Thickness(8, 4, 0, 4);
        // Docked right and added first, so the destination box fills the rest of the row.
        DockPanel.SetDock(examinar, Dock.Right);
        destino.Children.Add(examinar);
        destino.Children.Add(tbDestino);
        Fila("pl.nombre", tbNombre);
        Fila("pl.descripcion", tbDescripcion);
        Fila("pl.unidad", tbUnidad, true);
        Fila("pl.destino", destino);
        Fila("pl.categoria", tbCategoria, true);
        Fila("pl.patron", tbPatron, true);
        // Without Fases the phases row is not shown. tbFases is still filled on selection, but
        // Save ignores it.
        if (op.Fases) Fila("pl.fases", tbFases, true);

        // ---- Editor: tabla de campos
        var filas = new ObservableCollection<CampoEnTabla>();
        // Sorting and column reordering are off, so row order is the order in which Save writes
        // the fields.
        var tabla = new DataGrid
        {
            ItemsSource = filas, AutoGenerateColumns = false, CanUserSortColumns = false, CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single, MinHeight = 140, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        };
        // Idioma has no header text for these columns: they take the word before «:» in their «col.*»
        // help, and «col.opciones», which has none, takes «op.titulo» (Opciones / Options).
        string Cabecera(string col) => T(col) is var c && c.IndexOf(':') is > 0 and < 20 and var i ? c[..i] : T("op.titulo");
        // Binds a column two-way to a CampoEnTabla property by name, so cell edits run that
        // property's setter. Checkbox columns size to content. Text columns share the width by the
        // ancho weight, with a minimum of 120 × ancho pixels (ancho 1.5 gives 180).
        void Columna(string propiedad, string cabecera, string? col, bool casilla = false, double ancho = 1)
        {
            var h = new TextBlock { Text = cabecera };
            // The tooltip shows the full «col.*» help text, including the part after the colon
            // that Cabecera cuts off.
            if (col is not null) ToolTip.SetTip(h, T(col));
            var b = new Binding(propiedad) { Mode = BindingMode.TwoWay };
            tabla.Columns.Add(casilla
                ? new DataGridCheckBoxColumn { Header = h, Binding = b, Width = DataGridLength.Auto }
                // A minimum width, so that with every column on the grid scrolls sideways instead of cutting them.
                : new DataGridTextColumn { Header = h, Binding = b, Width = new DataGridLength(ancho, DataGridLengthUnitType.Star), MinWidth = 120 * ancho });
        }
        Columna("Id", T("pl.campo.id"), "col.id");
        Columna("Etiqueta", T("pl.campo.etiqueta"), "col.etiqueta", ancho: 1.5);
        if (op.TiposDeCampo)
        {
            // Cabecera keeps the text before the first colon when that colon falls at index 1 to
            // 19. Help "Tipo: …" gives the header "Tipo". With no colon, or a colon at 0 or past
            // 19, it falls back to T("op.titulo").
            Columna("Tipo", Cabecera("col.tipo"), "col.tipo", ancho: 0.8);
            Columna("Opciones", Cabecera("col.opciones"), "col.opciones", ancho: 1.2);
        }
        Columna("Obligatorio", T("pl.campo.obligatorio"), "col.oblig", true);
        Columna("Historial", T("pl.campo.historial"), "col.hist", true);
        Columna("Defecto", T("pl.campo.defecto"), "col.defecto");
        if (op.Validacion) Columna("Patron", Cabecera("col.patron"), "col.patron");
        if (op.CamposCalculados) Columna("Formula", Cabecera("col.formula"), "col.formula", ancho: 1.2);
        // The deadline column has no help key, so it gets no tooltip.
        if (op.Plazos) Columna("Plazo", T("pl.campo.plazo"), null, true);
        var botonesCampos = Tema.Fila(0,
            Tema.Secundario(T("pl.campo.anadir"), () =>
            {
                // The search starts at the row count plus one and skips ids already in use. With
                // rows Campo1 and Campo3, n starts at 3, which is taken, so the new row is Campo4.
                int n = filas.Count + 1;
                while (filas.Any(f => f.Id == "Campo" + n)) n++;
                var f = new CampoEnTabla(new Campo { Id = "Campo" + n });
                filas.Add(f);
                // The new row is selected and scrolled into view, ready to edit.
                tabla.SelectedItem = f;
                tabla.ScrollIntoView(f, null);
            }),
            Tema.Secundario(T("pl.campo.quitar"), () => { if (tabla.SelectedItem is CampoEnTabla f) filas.Remove(f); }));
        botonesCampos.Margin = new Thickness(0, 8, 0, 16);

        // ---- Editor: árbol de la carpeta Arbol
        var arbol = new TreeView { MinHeight = 160 };
        // Each tree node stores its full path in Tag. The disabled "empty" placeholder has no Tag,
        // so selecting it gives null.
        string? RutaElegida() => (arbol.SelectedItem as TreeViewItem)?.Tag as string;
        // Set by Nodo when a rebuilt node has the path of the current selection. LlenarArbol then
        // selects it.
        TreeViewItem? reelegido = null;
        TreeViewItem Nodo(string ruta, string? texto = null)
        {
            // The header is the file or folder name unless a text is given, as the root uses.
            var n = new TreeViewItem { Tag = ruta, IsExpanded = true, Header = texto ?? Path.GetFileName(ruta) };
            if (ruta == RutaElegida()) reelegido = n;
            // Files, and a root Arbol that does not exist yet, become leaves with a plain text
            // header.
            if (!Directory.Exists(ruta)) return n;
            n.Header = new TextBlock { Text = (string)n.Header!, FontWeight = FontWeight.SemiBold };
            // Recursive: subfolders come first, then files, each sorted case-insensitively in the
            // current culture.
            foreach (var d in Directory.GetDirectories(ruta).Order(StringComparer.CurrentCultureIgnoreCase)) n.Items.Add(Nodo(d));
            foreach (var f in Directory.GetFiles(ruta).Order(StringComparer.CurrentCultureIgnoreCase)) n.Items.Add(Nodo(f));
            return n;
        }
        // Rebuilt after each change; the selected folder or file stays selected while it exists.
        void LlenarArbol()
        {
            reelegido = null;
            // The new tree is built before Items.Clear, so RutaElegida still reads the old
            // selection while Nodo compares paths.
            var raiz = actual is null ? null : Nodo(actual.Arbol, T("arbol.raiz"));
            arbol.Items.Clear();
            if (raiz is null) return;
            // An empty or not-yet-created Arbol shows a disabled placeholder under the root.
            if (raiz.Items.Count == 0) raiz.Items.Add(new TreeViewItem { Header = T("pl.arbol.vacio"), IsEnabled = false });
            arbol.Items.Add(raiz);
            // If the previous path no longer exists, reelegido stays null and nothing is selected.
            arbol.SelectedItem = reelegido;
        }
        // The folder that receives new folders and documents: the selected one, a selected file's own, or the root,
        // which is Arbol even before it exists.
        string CarpetaElegida() => RutaElegida() is { } r && r != actual!.Arbol ? (Directory.Exists(r) ? r : Path.GetDirectoryName(r)!) : actual!.Arbol;
        // Double-tapping opens only files; folders and the placeholder are ignored.
        arbol.DoubleTapped += (_, _) => { if (RutaElegida() is { } r && File.Exists(r)) Plataforma.Abrir(r); };
        var botonesArbol = Tema.Fila(0,
            Tema.Secundario(T("arbol.carpeta"), () => Hacer(async () =>
            {
                if (actual is null) return;
                var dentro = CarpetaElegida();
                var nombre = await Dialogos.Preguntar(this, T("arbol.carpeta"),
                    T("arbol.carpeta.en", dentro == actual.Arbol ? T("arbol.raiz") : Path.GetFileName(dentro)));
                // A cancelled prompt, or a name that cleans down to nothing, creates nothing.
                if (Creador.LimpiarNombre(nombre ?? "") is not { Length: > 0 } limpio) return;
                // CreateDirectory also creates Arbol if it is missing, and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Path.Combine(dentro, limpio));
                LlenarArbol();
            })),
            Tema.Secundario(T("arbol.docs"), () => Hacer(async () =>
            {
                if (actual is null) return;
                var dentro = CarpetaElegida();
                // The true argument is passed to allow choosing several files; an empty result
                // means the dialog was cancelled.
                var elegidos = await Dialogos.ElegirFicheros(this, T("arbol.docs.elige"), true);
                if (elegidos.Count == 0) return;
                // The target may be Arbol before it exists, so it is created before copying.
                Directory.CreateDirectory(dentro);
                var existen = new List<string>();
                foreach (var f in elegidos)
                {
                    var a = Path.Combine(dentro, Path.GetFileName(f));
                    // A name already used by a file or folder is never overwritten; it is skipped
                    // and listed in the message.
                    if (File.Exists(a) || Directory.Exists(a)) existen.Add($"«{Path.GetFileName(f)}» {T("arbol.docs.existe")}");
                    else File.Copy(f, a);
                }
                LlenarArbol();
                if (existen.Count > 0) Informar(string.Join("  ·  ", existen), true);
            })),
            Tema.Peligroso(T("arbol.quitar"), () => Hacer(async () =>
            {
                // The root itself cannot be removed, and nothing happens without a selection or
                // confirmation.
                if (actual is null || RutaElegida() is not { } r || r == actual.Arbol
                    || !await Dialogos.Confirmar(this, T("arbol.quitar"), T("arbol.quitar.confirma", Path.GetFileName(r)), peligroso: true)) return;
                Sistema.EnviarAPapelera(r);
                LlenarArbol();
            })));
        botonesArbol.Margin = new Thickness(0, 8, 0, 16);

        // ---- Guardar
        var guardar = Tema.Primario(T("pl.guardar"), () => Hacer(async () =>
        {
            if (actual is not { } p) return;
            // CommitEdit pushes a cell still being edited into its row before the rows are read.
            tabla.CommitEdit();
            // The concurrent-edit check runs only with its option. Declining leaves the template
            // unsaved and the editor as it is.
            if (op.AvisoEdicionConcurrente && p.ModificadoPorOtro()
                && !await Dialogos.Confirmar(this, T("pl.guardar"), T("concurrente"))) return;
            // Renaming changes only «nombre» in plantilla.json, never the folder.
            p.Nombre = (tbNombre.Text ?? "").Trim() is { Length: > 0 } n ? n : Path.GetFileName(p.Carpeta);
            p.Descripcion = (tbDescripcion.Text ?? "").Trim();
            p.Unidad = (tbUnidad.Text ?? "").Trim();
            p.Destino = (tbDestino.Text ?? "").Trim();
            p.Categoria = (tbCategoria.Text ?? "").Trim();
            p.Patron = (tbPatron.Text ?? "").Trim();
            // Without Fases, p.Fases keeps its loaded value.
            if (op.Fases) p.Fases = PorBarras(tbFases.Text);
            // A row left without an id is dropped: CargarTodas would drop it with a warning anyway.
            p.Campos = filas.Select(f => f.Campo).Where(c => !string.IsNullOrWhiteSpace(c.Id)).ToList();
            // p.Guardar writes the template to disk. The reload that follows rebuilds the section
            // from what was saved.
            p.Guardar();
            plantillaReelegir = Path.GetFileName(p.Carpeta);
            Recargar();
            Informar(T("pl.guardada"));
        }));
        guardar.HorizontalAlignment = HorizontalAlignment.Left;

        var editor = Tema.Tarjeta_(Tema.Pila(0,
            form,
            Tema.Seccion_(T("pl.campos")), Tema.Marco(tabla), botonesCampos,
            Tema.Seccion_(T("pl.arbol")), Tema.Ayuda(T("pl.arbol.ayuda")), Tema.Marco(arbol), botonesArbol,
            guardar));
        // Horizontal scrolling is off, so the editor takes the viewer's width and scrolls only
        // vertically.
        var derecha = new ScrollViewer { Content = editor, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        // Choosing a template fills the editor with it; nothing unsaved is kept across a change.
        lista.SelectionChanged += (_, _) =>
        {
            actual = Elegida();
            // The editor card is hidden whenever nothing is selected.
            editor.IsVisible = actual is not null;
            if (actual is not { } p) return;
            // Remembering the folder keeps this template selected through any later Recargar, such
            // as a language change.
            plantillaReelegir = Path.GetFileName(p.Carpeta);
            tbNombre.Text = p.Nombre; tbDescripcion.Text = p.Descripcion; tbUnidad.Text = p.Unidad;
            tbDestino.Text = p.Destino; tbCategoria.Text = p.Categoria; tbPatron.Text = p.Patron;
            tbFases.Text = string.Join(" | ", p.Fases);
            filas.Clear();
            // Each row is a fresh copy, so edits left unsaved on the previous template are thrown
            // away.
            foreach (var c in p.Campos) filas.Add(new CampoEnTabla(c));
            LlenarArbol();
        };
        // Hidden until the SelectionChanged handler above fills it.
        editor.IsVisible = false;
        // The handler is already attached, so setting the index fills the editor. With no
        // templates the index stays -1 and the editor stays hidden.
        lista.SelectedIndex = plantillas.Count == 0 ? -1
            : Math.Max(0, plantillas.FindIndex(p => Path.GetFileName(p.Carpeta) == plantillaReelegir));

        var raiz = new Grid { Margin = new Thickness(18) };
        // A fixed 270-pixel column holds the list; the editor takes the rest.
        raiz.ColumnDefinitions.Add(new ColumnDefinition(270, GridUnitType.Pixel));
        raiz.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        Grid.SetColumn(derecha, 1);
        raiz.Children.Add(izquierda);
        raiz.Children.Add(derecha);
        return raiz;

        async Task NuevaPlantilla()
        {
            // Sample templates do not count towards the limit. Without a licence and with two own
            // templates, the user is offered the licence window and no template is created in
            // either case.
            if (!Licencia.Activa && plantillas.Count(p => !p.Muestra) >= PlantillasGratis)
            {
                if (await Dialogos.Confirmar(this, T("pro.limite.titulo"), T("pro.limite", PlantillasGratis))) await AbrirLicencia();
                return;
            }
            var nombre = (await Dialogos.Preguntar(this, T("pl.nueva.titulo"), T("pl.nueva.nombre")))?.Trim();
            // A blank or cancelled name, or one that cleans to nothing, creates nothing. The
            // display name keeps the typed text, while the folder uses the cleaned name.
            if (string.IsNullOrEmpty(nombre) || Creador.LimpiarNombre(nombre) is not { Length: > 0 } carpeta) return;
            var p = new Plantilla { Nombre = nombre, Carpeta = Path.Combine(cfg.CarpetaPlantillas, carpeta) };
            // A template already in that folder is only selected, never overwritten.
            if (!File.Exists(p.FicheroJson))
            {
                // Creating the Arbol path first makes the folders exist before Guardar writes the
                // template file.
                Directory.CreateDirectory(p.Arbol);
                p.Guardar();
            }
            // The new or existing template is selected after the reload.
            plantillaReelegir = carpeta;
            Recargar();
        }
    }
}
