/*
 * Builds the Projects section: a combo to choose a template, a read-only grid of that template's
 * projects read from disk by Estado.Listar, buttons acting on the selected project, and a card
 * listing what that project lacks. Its controls are kept in fields so that CargarProyectos,
 * MostrarProyectos and MostrarDetalleProyecto can refresh them. They run as a chain:
 * CargarProyectos rereads from disk, MostrarProyectos filters and keeps the selection, and
 * MostrarDetalleProyecto updates the card and the button states. Every action ends by reloading.
 * The header search reaches this section through alFiltrar, which refilters without rereading
 * disk.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Solvivan;

/// <summary>
/// La sección Proyectos (sólo con op.EstadoExpedientes): los proyectos de una plantilla, qué les
/// falta, y las acciones sobre el elegido.
/// </summary>
public sealed partial class VentanaPrincipal
{
    /// <summary>Una fila de la lista de Proyectos: el expediente y sus textos.</summary>
    public sealed class FilaProyecto(Expediente e)
    {
        public Expediente Expediente => e;
        public string Nombre => e.Nombre;
        public string Fase => e.Fase;
        /// <summary>
        /// Shows the Plazos.Texto of the remaining days followed by the due date in yyyy-MM-dd
        /// form, or nothing when the project has no deadline.
        /// </summary>
        public string Plazo => e.Plazo is { } pz ? $"{Plazos.Texto(pz.dias)} ({pz.fecha:yyyy-MM-dd})" : "";
        public string Estado => TextoEstado(e);
        public string Modificado => e.Modificado.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// These fields are assigned in SeccionProyectos, and the refresh methods below read them, so
    /// those methods can run only after that method has built the section.
    /// </summary>
    private ComboBox proyPlantilla = null!;
    private DataGrid proyTabla = null!;
    private Border proyMarco = null!;
    private TextBlock proyVacio = null!;
    private StackPanel proyDetalle = null!;
    private Border proyDetalleMarco = null!;
    /// <summary>
    /// The buttons whose IsEnabled follows the selection. The list is emptied on each build because
    /// every build creates new buttons.
    /// </summary>
    private readonly List<Button> proyConSeleccion = [];
    /// <summary>
    /// All projects of the chosen template as last read from disk, before the search filter is
    /// applied.
    /// </summary>
    private List<Expediente> proyTodos = [];

    /// <summary>
    /// The combo lists the template names in the order of `plantillas`, so its index maps back to
    /// the same template.
    /// </summary>
    private Plantilla? PlantillaProyectos =>
        proyPlantilla.SelectedIndex is var i && i >= 0 && i < plantillas.Count ? plantillas[i] : null;

    private Expediente? ProyectoElegido => (proyTabla.SelectedItem as FilaProyecto)?.Expediente;

    private Control SeccionProyectos()
    {
        proyPlantilla = Tema.Combo();
        proyPlantilla.Width = 340;
        proyPlantilla.ItemsSource = plantillas.Select(p => p.Nombre).ToList();
        proyPlantilla.SelectedIndex = plantillas.Count > 0 ? 0 : -1;
        proyPlantilla.SelectionChanged += (_, _) => CargarProyectos();

        // Read-only and unsorted, so rows appear in the order Estado.Listar returns.
        proyTabla = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        // Adds a one-way text column bound by name to a FilaProyecto property, with its width
        // shared by the ancho weight.
        void Columna(string clave, string propiedad, double ancho) => proyTabla.Columns.Add(new DataGridTextColumn
        {
            Header = Idioma.T(clave), Binding = new Binding(propiedad),
            Width = new DataGridLength(ancho, DataGridLengthUnitType.Star),
        });
        Columna("ex.nombre", nameof(FilaProyecto.Nombre), 2.2);
        if (op.Fases) Columna("ex.fase", nameof(FilaProyecto.Fase), 1);
        if (op.Plazos) Columna("ex.plazo", nameof(FilaProyecto.Plazo), 2.4);
        Columna("ex.estado", nameof(FilaProyecto.Estado), 2.2);
        Columna("ex.modificado", nameof(FilaProyecto.Modificado), 1.4);
        // Each selection change refreshes the detail card and the enabled state of the buttons.
        proyTabla.SelectionChanged += (_, _) => MostrarDetalleProyecto();
        proyMarco = Tema.Marco(proyTabla);
        // proyVacio shares a grid cell with the table frame, and MostrarProyectos shows only one
        // of the two.
        proyVacio = new TextBlock
        {
            FontSize = Tema.Seccion, Foreground = Tema.B(Tema.TextoSuave), TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(24),
        };

        // Buttons that act on the selected project stay disabled until one is selected.
        proyConSeleccion.Clear();
        var botones = Tema.Fila(0);
        void Boton(string clave, Func<Expediente, Task> accion, bool primario = false)
        {
            // The action runs only if a project is selected at the moment of the click.
            Action pulsar = async () => { if (ProyectoElegido is { } e) await accion(e); };
            var b = primario ? Tema.Primario(Idioma.T(clave), pulsar) : Tema.Secundario(Idioma.T(clave), pulsar);
            proyConSeleccion.Add(b);
            botones.Children.Add(b);
        }
        // Opens the project folder; this is the only button in the primary style.
        Boton("ex.abrir", e => { Plataforma.Abrir(e.Ruta); return Task.CompletedTask; }, true);
        if (op.Fases) Boton("ex.cambiar.fase", CambiarFaseProyecto);
        if (op.ActualizarExpediente) Boton("ex.actualizar", ActualizarProyecto);
        if (op.RellenarSuelto)
        {
            Boton("ex.rellenar", e => RellenarProyecto(e));
            // A document dropped on a row goes to that row's project; on the empty part, to the selected one.
            DragDrop.SetAllowDrop(proyTabla, true);
            // A transparent background, unlike a null one, lets the empty part of the grid receive
            // pointer and drop events.
            proyTabla.Background = Brushes.Transparent;
            proyTabla.AddHandler(DragDrop.DropEvent, async (_, ev) =>
            {
                // The DataContext of the element under the pointer is that row's FilaProyecto.
                // Only dropped items with a local path are passed on, and at least one file must
                // have been dropped.
                if ((((ev.Source as StyledElement)?.DataContext as FilaProyecto)?.Expediente ?? ProyectoElegido) is { } e && ev.DataTransfer.TryGetFiles() is { Length: > 0 } f)
                    await RellenarProyecto(e, f.Select(x => x.TryGetLocalPath()).OfType<string>().ToList());
            });
        }
        if (op.Archivar) Boton("ex.archivar", ArchivarProyecto);
        // Export is not added to proyConSeleccion, so it stays enabled with no selection.
        if (op.ExportarLista) botones.Children.Add(Tema.Secundario(Idioma.T("ex.exportar"), async () => await ExportarProyectos()));

        proyDetalle = Tema.Pila(4);
        proyDetalleMarco = Tema.Tarjeta_(new ScrollViewer { Content = proyDetalle, MaxHeight = 170 }, 8, new Thickness(14, 10));
        proyDetalleMarco.Margin = new Thickness(0, 12, 0, 0);

        var arriba = Tema.Pila(10, Tema.Fila(10, Tema.Etiqueta(Idioma.T("plantilla")), proyPlantilla), botones);
        arriba.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(arriba, Dock.Top);
        DockPanel.SetDock(proyDetalleMarco, Dock.Bottom);
        var raiz = new DockPanel { Margin = new Thickness(24, 18) };
        raiz.Children.Add(arriba);
        raiz.Children.Add(proyDetalleMarco);
        raiz.Children.Add(new Grid { Children = { proyMarco, proyVacio } });

        // Recargar resets alFiltrar to null, so each build of this section subscribes once.
        alFiltrar += MostrarProyectos;
        CargarProyectos();
        return raiz;
    }

    /// <summary>«Completo», o lo que falta y las carpetas vacías.</summary>
    private static string TextoEstado(Expediente e) => e.Completo ? Idioma.T("ex.completo")
        : string.Join(" · ", new[]
        {
            e.Faltan.Count > 0 ? Idioma.T("ex.faltan", e.Faltan.Count) : null,
            e.Vacias.Count > 0 ? Idioma.T("ex.vacias", e.Vacias.Count) : null,
        }.OfType<string>());

    /// <summary>Vuelve a mirar en el disco los proyectos de la plantilla elegida.</summary>
    private void CargarProyectos()
    {
        // An error while listing leaves the list empty and shows the message in the status bar in
        // the error colour. With no template, the list is simply empty.
        try { proyTodos = PlantillaProyectos is { } p ? Estado.Listar(p) : []; }
        catch (Exception ex) { proyTodos = []; Informar(ex.Message, true); }
        MostrarProyectos();
    }

    /// <summary>Rellena la lista con los proyectos que pasan el filtro, sin perder el elegido.</summary>
    private void MostrarProyectos()
    {
        // The selected project's path is kept so that the same project can be selected again after
        // the rows are replaced.
        var antes = ProyectoElegido?.Ruta;
        // An empty filter keeps every project. Otherwise the normalized search text must appear,
        // with an ordinal Contains, in e.TextoBusqueda.
        var filas = proyTodos.Where(e => filtro.Length == 0 || e.TextoBusqueda.Contains(filtro))
            .Select(e => new FilaProyecto(e)).ToList();
        proyTabla.ItemsSource = filas;
        // The previous project is selected again if it still passes the filter, otherwise the
        // first row, or nothing when no row is left.
        proyTabla.SelectedItem = filas.FirstOrDefault(f => f.Expediente.Ruta == antes) ?? filas.FirstOrDefault();
        // «ex.ninguno» only when the folder holds none; a search that finds none leaves the list empty.
        proyMarco.IsVisible = proyTodos.Count > 0;
        proyVacio.IsVisible = proyTodos.Count == 0;
        // The empty text names the destination folder of the chosen template, or the templates
        // folder when there are no templates.
        proyVacio.Text = PlantillaProyectos is { } p
            ? Idioma.T("ex.ninguno", p.DestinoExpandido())
            : Idioma.T("sin.plantillas", cfg.CarpetaPlantillas);
        // Called explicitly because the selection may not have changed while the rows did.
        MostrarDetalleProyecto();
    }

    /// <summary>Lo que le falta al elegido y sus carpetas vacías.</summary>
    private void MostrarDetalleProyecto()
    {
        var e = ProyectoElegido;
        // The selection buttons are enabled only while a project is selected.
        foreach (var b in proyConSeleccion) b.IsEnabled = e is not null;
        proyDetalle.Children.Clear();
        void Lista(string clave, List<string> elementos)
        {
            // A list with no items adds neither its heading nor its bullets.
            if (elementos.Count == 0) return;
            proyDetalle.Children.Add(Tema.Parrafo(Idioma.T(clave), negrita: true));
            proyDetalle.Children.Add(Tema.Parrafo(string.Join("\n", elementos.Select(x => "• " + x)), Tema.Pequena, Tema.TextoSuave));
        }
        if (e is not null) { Lista("ex.detalle.faltan", e.Faltan); Lista("ex.detalle.vacias", e.Vacias); }
        // The card hides when it has no lines, as for a complete project or no selection.
        proyDetalleMarco.IsVisible = proyDetalle.Children.Count > 0;
    }

    private Task ErrorProyecto(string texto) => Dialogos.Mensaje(this, Idioma.T("error"), texto, TipoMensaje.Error);

    /// <summary>Mueve el proyecto a la carpeta de archivo, bajo el año.</summary>
    private async Task ArchivarProyecto(Expediente e)
    {
        // The expanded folder is used only in the confirmation text; Archivo.Archivar receives the
        // option as written.
        var carpeta = Config.Expandir(op.CarpetaArchivo);
        // Without an archive folder there is nothing to confirm: Archivar reports it.
        if (carpeta.Length > 0 && !await Dialogos.Confirmar(this, Idioma.T("ex.archivar"),
                Idioma.T("ex.archivar.confirma", e.Nombre, carpeta))) return;
        // The value Archivo.Archivar returns is placed into the ex.archivado message.
        try { Informar(Idioma.T("ex.archivado", Archivo.Archivar(e.Ruta, op.CarpetaArchivo))); }
        catch (Exception ex) { await ErrorProyecto(ex.Message); }
        // The list is reloaded even after a failure, so it shows what is actually on disk.
        CargarProyectos();
    }

    /// <summary>Elige una de las fases de la plantilla y la apunta en el marcador.</summary>
    private async Task CambiarFaseProyecto(Expediente e)
    {
        var p = PlantillaProyectos!;
        // A template without phases, or a project without a marcador, ends with a message and no
        // change.
        if (p.Fases.Count == 0) { await Dialogos.Mensaje(this, Idioma.T("ex.fase"), Idioma.T("ex.fase.sin", p.Nombre)); return; }
        if (Marcador.Leer(e.Ruta) is not { } m) { await Dialogos.Mensaje(this, Idioma.T("ex.fase"), Idioma.T("ex.sin.marcador"), TipoMensaje.Aviso); return; }
        // Each phase is offered once, and the project's current phase is marked as the default
        // choice. A negative index means the dialog was cancelled.
        var i = await Dialogos.Elegir(this, Idioma.T("ex.fase"), Idioma.T("ex.fase.elige", e.Nombre),
            p.Fases.Select(f => (f, (string?)null, f == m.Fase)).ToList());
        if (i < 0) return;
        // The new phase is written through the marcador. An error is shown, and the list is
        // reloaded either way.
        try { m.CambiarFase(p.Fases[i]); m.Guardar(); }
        catch (Exception ex) { await ErrorProyecto(ex.Message); }
        CargarProyectos();
    }

    /// <summary>VentanaActualizar sobre el proyecto elegido.</summary>
    private async Task ActualizarProyecto(Expediente e)
    {
        // Updating needs the project's marcador. Without it the user gets a warning and
        // VentanaActualizar is not opened.
        if (Marcador.Leer(e.Ruta) is null) { await Dialogos.Mensaje(this, Idioma.T("ex.actualizar"), Idioma.T("ex.sin.marcador"), TipoMensaje.Aviso); return; }
        var v = new VentanaActualizar(PlantillaProyectos!, e.Ruta, op);
        await v.ShowDialog(this);
        // A null Resultado means the update window closed without doing anything, so there is no
        // message and no reload.
        if (v.Resultado is not { } r) return;
        Informar(Idioma.T("act.hecho", Path.GetFileName(r.Expediente), r.Copiados, r.Movidos));
        CargarProyectos();
    }

    /// <summary>Copia al proyecto los documentos elegidos (o soltados) y los rellena con sus datos.</summary>
    private async Task RellenarProyecto(Expediente e, IReadOnlyList<string>? soltados = null)
    {
        if (Marcador.Leer(e.Ruta) is null) { await Dialogos.Mensaje(this, Idioma.T("ex.rellenar"), Idioma.T("ex.sin.marcador"), TipoMensaje.Aviso); return; }
        // Dropped files are used as they are; otherwise the user picks several files from a
        // dialog.
        var ficheros = soltados ?? await Dialogos.ElegirFicheros(this, Idioma.T("ex.rellenar.elige"), true);
        if (ficheros.Count == 0) return;
        List<string> hechos = [], errores = [];
        // Each file is filled on its own, so one failure does not stop the rest. Successes and
        // failures are collected separately.
        foreach (var f in ficheros)
            try { hechos.Add(Path.GetFileName(Actualizador.RellenarSuelto(f, e.Ruta, PlantillaProyectos, OpcionesCreacion.De(op)))); }
            catch (Exception ex) { errores.Add(Path.GetFileName(f) + ": " + ex.Message); }
        // The success message is written and the list reloaded before the awaited error dialog
        // appears.
        if (hechos.Count > 0) Informar(Idioma.T("ex.rellenado", string.Join(", ", hechos)));
        CargarProyectos();
        if (errores.Count > 0) await ErrorProyecto(string.Join("\n", errores));
    }

    /// <summary>Pide dónde y escribe la lista de todos los proyectos en CSV.</summary>
    private async Task ExportarProyectos()
    {
        // The suggested name is proyectos.csv, and a cancelled dialog writes nothing.
        var ruta = await Dialogos.GuardarFichero(this, Idioma.T("ex.exportar"), "proyectos.csv", ("CSV", ["*.csv"]));
        if (ruta is null) return;
        // The message receives the number of projects written and the path.
        try { Informar(Idioma.T("ex.exportado", EscribirCsvProyectos(ruta), ruta)); }
        catch (Exception ex) { await ErrorProyecto(ex.Message); }
    }

    /// <summary>
    /// Un CSV con «;» en UTF-8 con BOM (para Excel): plantilla, nombre, fase, plazo, estado y una
    /// columna por campo (los de todas las plantillas, unidos por su clave normalizada); cada
    /// proyecto rellena sólo las de su plantilla. Devuelve cuántos proyectos escribió.
    /// </summary>
    private int EscribirCsvProyectos(string ruta)
    {
        var sb = new StringBuilder();
        // Every cell passes through Registro.Celda, and lines end in CR LF.
        void Linea(IEnumerable<string> celdas) => sb.Append(string.Join(";", celdas.Select(Registro.Celda))).Append("\r\n");

        // Field ids from all templates are merged by their normalized key. When two templates have
        // ids with the same key, there is one column, headed by the id from the first template in
        // `plantillas`.
        var campos = plantillas.SelectMany(p => p.Campos).Select(c => c.Id).DistinctBy(Claves.Normalizar).ToList();
        // Only the fixed column titles are translated; the field ids are used as headers as they
        // are.
        Linea(new[] { "plantilla", "ex.nombre", "ex.fase", "ex.plazo", "ex.estado" }.Select(k => Idioma.T(k)).Concat(campos));
        var n = 0;
        foreach (var p in plantillas)
        {
            // A template's keys decide which field columns it fills, so a column from another
            // template stays empty even if the marcador holds a value for it.
            var propios = p.Campos.Select(c => Claves.Normalizar(c.Id)).ToHashSet();
            // Every template's projects are reread from disk, whatever template is chosen or
            // filter is typed.
            foreach (var e in Estado.Listar(p))
            {
                // A project without a marcador gets empty field cells.
                var valores = e.Marcador?.Normalizados() ?? [];
                // The deadline column holds only the date here, without the days text shown in the
                // grid.
                Linea(new[] { p.Nombre, e.Nombre, e.Fase, e.Plazo is { } pz ? pz.fecha.ToString("yyyy-MM-dd") : "", TextoEstado(e) }
                    .Concat(campos.Select(Claves.Normalizar)
                        .Select(k => propios.Contains(k) ? valores.GetValueOrDefault(k, "") : "")));
                n++;
            }
        }
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
        // Counts project rows only, not the header line.
        return n;
    }
}
