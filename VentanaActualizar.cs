/*
 * Opens an existing case folder with an updated template, lets the technician adjust the field
 * values, shows the resulting update plan and applies it. The constructor reads the folder's
 * marker and builds one row per field of the new template, filled with the stored value. When the
 * window opens, and again after every finished cell edit, the calculated fields are recomputed and
 * a new plan is built; that plan fills the file grid and the rename checkbox. Aplicar commits any
 * pending edits in both grids, passes the latest plan and the rename choice to
 * Actualizador.Aplicar, stores the result and closes the window. Errors from planning or applying
 * are shown in a dialog and leave the window open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace Solvivan;

/// <summary>
/// Actualizar un expediente ya creado con una plantilla mejorada: ajusta los campos, ve qué cambiará
/// y lo aplica. No parte de cero (regla de la app ver <see cref="Actualizador"/>). Antes de
/// aplicar se pide ver el plan (<see cref="Actualizador.Planificar"/>).
/// </summary>
public sealed class VentanaActualizar : Window
{
    readonly Plantilla plantilla;
    readonly string rutaExpediente;
    readonly Opciones op;
    readonly ObservableCollection<FilaCampo> campos = new();
    readonly DataGrid dgCampos;
    readonly DataGrid dgFicheros;
    readonly CheckBox chRenombrar;
    readonly TextBlock lbNombreNuevo;
    /// <summary>
    /// Stays null until the first successful Planificar and is replaced on every replan; Aplicar
    /// does nothing while it is null.
    /// </summary>
    PlanActualizacion? plan;

    /// <summary>Ruta del expediente, ficheros regenerados y renombrados tras aplicar (<c>null</c> si se canceló).</summary>
    public (string Expediente, int Copiados, int Movidos)? Resultado { get; private set; }

    /// <summary>
    /// Throws InvalidOperationException when Marcador.Leer returns null for the folder, so no
    /// window is built for a folder without a marker.
    /// </summary>
    public VentanaActualizar(Plantilla p, string ruta, Opciones opciones)
    {
        plantilla = p;
        rutaExpediente = ruta;
        op = opciones;
        Title = Idioma.T("act.titulo", Path.GetFileName(ruta));
        Width = 900;
        Height = 720;
        MinWidth = 700;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Tema.B(Tema.Fondo);
        Icon = App.IconoVentana;

        // Estado actual. Los campos se reclasifican en la plantilla nueva: los que ya no existen se
        // pierden y los nuevos salen vacíos (ver Actualizador). Se enseña el valor original.
        Marcador md = Marcador.Leer(ruta) ?? throw new InvalidOperationException(Idioma.T("ex.sin.marcador"));
        foreach (Campo c in p.Campos)
        {
            // Both keys pass through Claves.Normalizar before comparing. A template field with no
            // stored entry gets the default pair, whose Value is null, so it shows as "".
            string valor = md.Campos.FirstOrDefault(kv => Claves.Normalizar(kv.Key) == Claves.Normalizar(c.Id)).Value ?? "";
            campos.Add(new FilaCampo
            {
                Id = c.Id,
                Etiqueta = c.EtiquetaVisible,
                Valor = valor,
                Calculado = op.CamposCalculados && !string.IsNullOrWhiteSpace(c.Formula),
            });
        }

        // Rows hold, in order, the intro, the field grid, the rename box, the file grid and the
        // notice; the two grids split the leftover height 45:55.
        var fondo = new Grid { Margin = new Thickness(16, 12, 16, 0) };
        fondo.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        fondo.RowDefinitions.Add(new RowDefinition(45, GridUnitType.Star));
        fondo.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        fondo.RowDefinitions.Add(new RowDefinition(55, GridUnitType.Star));
        fondo.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        fondo.Children.Add(new TextBlock {
            Text = Idioma.T("act.intro"), FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        });

        dgCampos = new DataGrid
        {
            ItemsSource = campos,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            Columns =
            {
                new DataGridTextColumn { Header = Idioma.T("pl.campo.etiqueta"), Binding = new Binding("Etiqueta"), IsReadOnly = true, Width = new DataGridLength(35, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = Idioma.T("marcas.que"), Binding = new Binding("Valor") { Mode = BindingMode.TwoWay }, Width = new DataGridLength(65, DataGridLengthUnitType.Star) },
            },
        };
        dgCampos.LoadingRow += (_, e) =>
        {
            if (e.Row.DataContext is FilaCampo f && f.Calculado) e.Row.Foreground = Tema.B(Tema.TextoSuave);
        };
        // Calculated rows cannot be edited, so their value only ever comes from Formulas.Calcular
        // in ValoresEditados.
        dgCampos.BeginningEdit += (_, e) =>
        {
            if (e.Row.DataContext is FilaCampo f && f.Calculado) e.Cancel = true;
        };
        // Every finished edit rebuilds the whole plan; Planificar catches its own errors, so an
        // invalid value shows a dialog instead of escaping the event.
        dgCampos.CellEditEnded += (_, _) => Planificar();
        Border marco = Tema.Marco(dgCampos);
        marco.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(marco, 1);
        fondo.Children.Add(marco);

        // Caja del nombre: la casilla de renombrar y, al lado, el aviso si el nombre no cambia.
        chRenombrar = new CheckBox { IsChecked = true, Foreground = Tema.B(Tema.Texto) };
        lbNombreNuevo = new TextBlock { FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var cajaNombre = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Children = { chRenombrar, lbNombreNuevo } };
        Grid.SetRow(cajaNombre, 2);
        fondo.Children.Add(cajaNombre);

        // No ItemsSource here; Planificar sets it to the plan's files each time it runs.
        dgFicheros = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            Columns =
            {
                new DataGridCheckBoxColumn { Header = Idioma.T("act.col.regenerar"), Binding = new Binding("Seleccionado") { Mode = BindingMode.TwoWay }, Width = new DataGridLength(12, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = Idioma.T("act.col.fichero"), Binding = new Binding("Relativo"), IsReadOnly = true, Width = new DataGridLength(50, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = Idioma.T("act.col.nuevo"), Binding = new Binding("NombreNuevo"), IsReadOnly = true, Width = new DataGridLength(28, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = Idioma.T("act.col.estado"), Binding = new Binding("Estado"), IsReadOnly = true, Width = new DataGridLength(10, DataGridLengthUnitType.Star) },
            },
        };
        // Los ficheros que el técnico ya editó (ver CambioFichero.Editado) se enseñan resaltados.
        dgFicheros.LoadingRow += (_, e) =>
        {
            if (e.Row.DataContext is CambioFichero c && c.Editado) e.Row.Foreground = Tema.B(Tema.Ambar);
        };
        Border marcoFicheros = Tema.Marco(dgFicheros);
        Grid.SetRow(marcoFicheros, 3);
        fondo.Children.Add(marcoFicheros);

        var aviso = new TextBlock
        {
            Text = Idioma.T("act.editado.aviso"), FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave), Margin = new Thickness(0, 6, 0, 6), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        Grid.SetRow(aviso, 4);
        fondo.Children.Add(aviso);

        var pie = new Border
        {
            Height = 72, BorderBrush = Tema.B(Tema.Borde), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 14),
        };
        var botAplicar = Tema.Primario(Idioma.T("act.aplicar"), async () => await Aplicar());
        var botCancelar = Tema.Secundario(Idioma.T("cancelar"), Close);
        foreach (var b in new Button[] { botAplicar, botCancelar }) { b.Width = 130; b.Height = 38; }
        pie.Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { botAplicar, botCancelar } };
        DockPanel.SetDock(pie, Dock.Bottom);

        // pie is added first and docked at the bottom, so fondo, as the last child, fills the
        // remaining space.
        Content = new DockPanel { Children = { pie, fondo } };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The first plan is built once the window has opened, and any failure is reported through
        // the same dialog as later replans.
        Opened += (_, _) => Planificar();
    }

    /// <summary>Recoge lo que el técnico ha escrito y completa los campos calculados.</summary>
    Dictionary<string, string> ValoresEditados()
    {
        // Calculated rows are left out so their old values do not feed the formulas; keys ignore
        // case, so a formula lookup that differs only in case still finds the entry.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (FilaCampo f in campos) if (!f.Calculado) dict[f.Id] = f.Valor ?? "";
        if (op.CamposCalculados) Formulas.Calcular(plantilla, dict);
        // Se reflejan en pantalla los valores calculados.
        foreach (FilaCampo f in campos.Where(f => f.Calculado)) f.Valor = dict.GetValueOrDefault(f.Id) ?? "";
        // FilaCampo raises no change notifications, so the grid only shows the new Valor contents
        // after its ItemsSource is reset.
        dgCampos.ItemsSource = null;
        dgCampos.ItemsSource = campos;
        return dict;
    }

    async void Planificar()
    {
        try
        {
            Dictionary<string, string> valores = ValoresEditados();
            plan = Actualizador.Planificar(plantilla, rutaExpediente, valores, OpcionesCreacion.De(op));
            // Resetting to null first makes the grid reload even if the new list is shown in place
            // of an equal one.
            dgFicheros.ItemsSource = null;
            dgFicheros.ItemsSource = plan.Ficheros;
            chRenombrar.Content = Idioma.T("act.renombrar", plan.NombreExpedienteNuevo);
            // When the plan keeps the same name the checkbox is disabled and the label explains
            // why; otherwise the label is emptied.
            chRenombrar.IsEnabled = plan.RenombraExpediente;
            lbNombreNuevo.Text = plan.RenombraExpediente ? "" : Idioma.T("act.mismo.nombre");
        }
        catch (Exception ex) { await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error); }
    }

    async Task Aplicar()
    {
        // Pushes any cell still being edited into its bound object, so typed values and the
        // Seleccionado checks of the file rows are stored before the plan is applied.
        dgCampos.CommitEdit();
        dgFicheros.CommitEdit();
        if (plan is null) return;
        try
        {
            // A disabled checkbox can still be checked, so both tests are needed: with a plan that
            // keeps the name, IsChecked true and IsEnabled false pass false and nothing is
            // renamed.
            Resultado = Actualizador.Aplicar(plan, OpcionesCreacion.De(op), chRenombrar.IsChecked == true && chRenombrar.IsEnabled);
            Close();
        }
        catch (Exception ex) { await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error); }
    }
}

/// <summary>Una fila de la tabla de campos: el valor se edita, salvo si es calculado.</summary>
public sealed class FilaCampo
{
    /// <summary>
    /// Holds the template field id, which ValoresEditados uses as the dictionary key; Valor has a
    /// setter because both the grid and the recalculation write to it.
    /// </summary>
    public string Id { get; init; } = "";
    public string Etiqueta { get; init; } = "";
    public string Valor { get; set; } = "";
    public bool Calculado { get; init; }
}
