/*
 * Builds a modal options window that edits the Opciones and the template path of the Config it
 * receives. Each checkbox row built by Fila stores the checkbox, a getter and a setter in a shared
 * list. The path and number boxes are handed back through out parameters. Guardar walks that list,
 * writes back only the enabled checkboxes and the text fields, then closes with true. Cancel and
 * Escape close with false and write nothing. Without a license, the licensed rows are unchecked
 * and disabled, and the notice card can re-enable them after activation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static Solvivan.Tema;

namespace Solvivan;

/// <summary>Ventana de opciones: qué funciones se activan y en qué carpetas se trabaja.</summary>
public sealed class VentanaOpciones : Window
{
    private readonly Opciones op;
    private readonly Config config;
    /// <summary>
    /// One entry per row created by Fila, in creation order. Guardar uses it to write values back,
    /// and the activation button uses it to reload them.
    /// </summary>
    private readonly List<(CheckBox Caja, Func<bool> Leer, Action<bool> Escribir)> casillas = new();
    /// <summary>
    /// A subset of the checkboxes in casillas, held by reference. Contains in AvisoPro matches the
    /// same CheckBox instance, not its contents.
    /// </summary>
    private readonly List<CheckBox> casillasPro = new(); // las que piden licencia
    /// <summary>
    /// Stays null when the license was already active at construction, so there is no card to hide.
    /// </summary>
    private Control? avisoPro;
    /// <summary>
    /// These boxes are assigned during construction, either directly or through out parameters of
    /// Ruta and Texto. Guardar reads all five without null checks.
    /// </summary>
    private TextBox tbArchivo = null!, tbNotas = null!, tbPlantillas = null!,
                    tbDias = null!, tbUrl = null!;

    /// <summary>
    /// Holds the template folder as it was when the window opened. Guardar changes
    /// config.Plantillas but never this value.
    /// </summary>
    public string CarpetaPlantillasAntes { get; }

    public VentanaOpciones(Config configuracion)
    {
        config = configuracion;
        op = configuracion.Opciones;
        CarpetaPlantillasAntes = configuracion.CarpetaPlantillas;

        Title = Idioma.T("op.titulo");
        Width = 640;
        Height = 720;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B(Fondo);
        Icon = App.IconoVentana;

        var panel = new StackPanel { Margin = new Thickness(20, 16, 24, 8) };
        panel.Children.Add(new TextBlock
        {
            Text = Idioma.T("op.intro"),
            Foreground = B(TextoSuave),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });

        // Sin licencia las casillas pro se apagan y guardar no las toca;
        // el aviso ofrece activarla desde aquí.
        if (!Licencia.Activa)
        {
            // The notice is added before any group, so it sits at the top of the scrolling
            // content.
            avisoPro = AvisoPro();
            panel.Children.Add(avisoPro);
        }

        // ruta de las plantillas
        tbPlantillas = Caja(config.Plantillas);
        var filaPlantillas = new DockPanel();
        // The browse dialog opens in config.CarpetaPlantillas as it stands at click time, not in
        // whatever is typed in the box. A cancelled dialog returns null and leaves the box
        // untouched.
        var examinarPlantillas = Secundario(Idioma.T("examinar"), async () =>
        {
            var ruta = await Dialogos.ElegirCarpeta(this, Idioma.T("op.plantillas.elige"),
                config.CarpetaPlantillas);
            if (ruta != null) tbPlantillas.Text = ruta;
        });
        examinarPlantillas.Margin = new Thickness(8, 4, 0, 4);
        examinarPlantillas.Padding = new Thickness(12, 7);
        // The button is docked right and added before the text box, so the box, as the last child
        // of the DockPanel, fills the remaining width.
        DockPanel.SetDock(examinarPlantillas, Dock.Right);
        filaPlantillas.Children.Add(examinarPlantillas);
        filaPlantillas.Children.Add(tbPlantillas);

        panel.Children.Add(Grupo(Idioma.T("op.grupo.general"),
            filaPlantillas, Tema.Ayuda(Idioma.T("op.plantillas.d"))));

        // los formatos que pinta cada documento
        panel.Children.Add(Grupo(Idioma.T("op.grupo.documentos"),
            Fila("op.formato", () => op.MarcasConFormato, v => op.MarcasConFormato = v),
            Fila("op.tipos", () => op.TiposDeCampo, v => op.TiposDeCampo = v),
            Fila("op.calculados", () => op.CamposCalculados, v => op.CamposCalculados = v),
            Fila("op.indice", () => op.IndiceExpediente, v => op.IndiceExpediente = v)
        ));

        // seguimiento del expediente
        panel.Children.Add(Grupo(Idioma.T("op.grupo.seguimiento"),
            Fila("op.estado", () => op.EstadoExpedientes, v => op.EstadoExpedientes = v),
            Fila("op.archivar", () => op.Archivar, v => op.Archivar = v),
            Ruta(Idioma.T("op.archivar.carpeta"), op.CarpetaArchivo, out tbArchivo, true),
            Fila("op.obsidian", () => op.NotaObsidian, v => op.NotaObsidian = v),
            Ruta(Idioma.T("op.obsidian.carpeta"), op.CarpetaNotas, out tbNotas, true)
        ));

        // lo vivo: cómo se mueven los datos, los plazos y las actualizaciones
        panel.Children.Add(Grupo(Idioma.T("op.grupo.vivos"),
            Fila("op.actualizar", () => op.ActualizarExpediente, v => op.ActualizarExpediente = v),
            Fila("op.rellenar", () => op.RellenarSuelto, v => op.RellenarSuelto = v),
            Fila("op.listas", () => op.Listas, v => op.Listas = v),
            Fila("op.previa", () => op.VistaPrevia, v => op.VistaPrevia = v),
            Fila("op.fases", () => op.Fases, v => op.Fases = v),
            Fila("op.plazos", () => op.Plazos, v => op.Plazos = v),
            Texto(Idioma.T("op.plazos.dias"), op.DiasAviso.ToString(), out tbDias, 80),
            Fila("op.exportar.lista", () => op.ExportarLista, v => op.ExportarLista = v),
            Fila("op.buscar", () => op.Buscar, v => op.Buscar = v),
            Fila("op.actualizaciones", () => op.Actualizaciones, v => op.Actualizaciones = v, false),
            Ruta(Idioma.T("op.actualizaciones.url"), op.UrlActualizaciones, out tbUrl, false)
        ));

        // para compartir expedientes
        panel.Children.Add(Grupo(Idioma.T("op.grupo.compartir"),
            Fila("op.exportar", () => op.ExportarImportar, v => op.ExportarImportar = v),
            Fila("op.concurrente", () => op.AvisoEdicionConcurrente,
                v => op.AvisoEdicionConcurrente = v),
            Fila("op.masiva", () => op.AltaMasiva, v => op.AltaMasiva = v)
        ));

        // lo pequeño y la puesta a punto
        panel.Children.Add(Grupo(Idioma.T("op.grupo.pequenas"),
            Fila("op.ventana", () => op.RecordarVentana, v => op.RecordarVentana = v, false),
            Fila("op.atajos", () => op.Atajos, v => op.Atajos = v, false),
            Fila("op.validacion", () => op.Validacion, v => op.Validacion = v, false),
            Fila("op.oscuro", () => op.ModoOscuro, v => op.ModoOscuro = v, false)
        ));

        var scroll = new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };

        // barra inferior con guardar/cancelar
        var guardar = Primario(Idioma.T("guardar"), Guardar);
        // Closing with false lets the ShowDialog caller tell a cancel apart from a save, which
        // closes with true.
        var cancelar = Secundario(Idioma.T("cancelar"), () => Close(false));
        foreach (var b in new[] { guardar, cancelar })
        { b.Width = 120; b.Height = 38; }

        var barra = new Border
        {
            Height = 72,
            BorderBrush = B(Borde),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 14),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { guardar, cancelar },
            },
        };
        // The bar is added to raiz before the scroll viewer, so the bar takes the bottom and the
        // scroll viewer fills the rest.
        DockPanel.SetDock(barra, Dock.Bottom);

        var raiz = new DockPanel();
        raiz.Children.Add(barra);
        raiz.Children.Add(scroll);
        Content = raiz;

        // Escape behaves exactly like Cancel and skips Guardar, so nothing typed so far reaches op
        // or config.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
    }

    // --- el aviso de licencia ---

    private Control AvisoPro()
    {
        // If the license is still inactive when the license dialog closes, nothing changes and the
        // card stays visible.
        var bAbrir = Primario(Idioma.T("op.pro.activar"), async () =>
        {
            await new VentanaLicencia().ShowDialog(this);
            if (!Licencia.Activa) return;
            // ya hay licencia: se encienden las casillas pro con su valor guardado
            foreach (var c in casillasPro) c.IsEnabled = true;
            foreach (var (caja, leer, _) in casillas)
            {
                // Licensed checkboxes were forced to false at creation. This reloads each one from
                // its getter, so it shows the stored op value rather than the blank it displayed.
                if (casillasPro.Contains(caja)) caja.IsChecked = leer();
            }
            // Hides the card instead of removing it, so the panel layout is otherwise unchanged.
            if (avisoPro != null) avisoPro.IsVisible = false;
        });
        bAbrir.HorizontalAlignment = HorizontalAlignment.Left;
        bAbrir.Margin = new Thickness(0);

        var tarjeta = Tarjeta_(Pila(10,
            new TextBlock
            {
                Text = Idioma.T("op.pro.aviso"),
                Foreground = B(AcentoTexto),
                TextWrapping = TextWrapping.Wrap,
            },
            bAbrir), padding: new Thickness(16, 12));
        tarjeta.Background = B(AcentoClaro);
        tarjeta.Margin = new Thickness(0, 0, 0, 14);
        return tarjeta;
    }

    // --- piezas ---

    private Control Grupo(string titulo, params Control[] filas)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = Seccion,
            FontWeight = FontWeight.SemiBold,
            Foreground = B(Tema.Texto),
            Margin = new Thickness(0, 0, 0, 6),
        });
        foreach (var f in filas) p.Children.Add(f);
        var t = Tarjeta_(p, padding: new Thickness(16, 12, 16, 8));
        t.Margin = new Thickness(0, 0, 0, 14);
        return t;
    }

    /// <summary>
    /// pro defaults to true, so any row created without an explicit false is license-gated.
    /// </summary>
    private Control Fila(string clave, Func<bool> leer, Action<bool> escribir, bool pro = true)
    {
        // la casilla y su nombre en negrita; la marca pro a la derecha del texto
        var caja = new CheckBox
        {
            Content = Idioma.T(clave) + (pro ? "   ·  " + Idioma.T("pro.etiqueta") : ""),
            IsChecked = leer(),
            FontWeight = FontWeight.SemiBold,
            Foreground = B(Tema.Texto),
            Margin = new Thickness(0),
            MinHeight = 28, // un toque más de aire
        };

        // sin licencia la opción se ve pero no se puede marcar
        if (pro)
        {
            casillasPro.Add(caja);
            if (!Licencia.Activa)
            {
                // Showing false here does not change op. The box is disabled, so Guardar skips it
                // and the stored value survives.
                caja.IsChecked = false;
                caja.IsEnabled = false;
            }
        }

        // The description text comes from the row's key with ".d" appended and is indented 30
        // units to line up under the checkbox text.
        var desc = new TextBlock
        {
            Text = Idioma.T(clave + ".d"),
            FontSize = Pequena,
            Foreground = B(TextoSuave),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(30, 0, 0, 0),
        };
        // The entry is registered whether or not the checkbox is enabled. Guardar decides later by
        // reading IsEnabled.
        casillas.Add((caja, leer, escribir));

        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
        panel.Children.Add(caja);
        panel.Children.Add(desc);
        return panel;
    }

    /// <summary>
    /// The caller receives the created TextBox through caja and reads it in Guardar. carpeta
    /// decides whether a browse button is added.
    /// </summary>
    private Control Ruta(string etiqueta, string valor, out TextBox caja, bool carpeta = true)
    {
        var tb = Caja(valor);
        caja = tb;
        var fila = new DockPanel { Margin = new Thickness(30, 0, 0, 8) };

        if (carpeta)
        {
            var examinar = Secundario(Idioma.T("examinar"), async () =>
            {
                // The dialog starts from the box's current text, passed through Config.Expandir.
                // An empty box is passed as an empty string.
                var ruta = await Dialogos.ElegirCarpeta(this, etiqueta, Config.Expandir(tb.Text ?? ""));
                if (ruta != null) tb.Text = ruta;
            });
            examinar.Margin = new Thickness(8, 4, 0, 4);
            examinar.Padding = new Thickness(12, 7);
            DockPanel.SetDock(examinar, Dock.Right);
            fila.Children.Add(examinar);
        }

        var texto = new TextBlock
        {
            Text = etiqueta,
            FontSize = Pequena,
            Foreground = B(TextoSuave),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The label is docked left and the text box is added last, so the box takes the width
        // between the label and any browse button.
        DockPanel.SetDock(texto, Dock.Left);

        fila.Children.Add(texto);
        fila.Children.Add(tb);
        return fila;
    }

    /// <summary>Campo pequeño de texto (ej. días de aviso) con su etiqueta antes.</summary>
    private Control Texto(string etiqueta, string valor, out TextBox caja, int ancho)
    {
        var tb = Caja(valor);
        // Gives the box a fixed width and left alignment inside the horizontal StackPanel.
        tb.Width = ancho;
        tb.HorizontalAlignment = HorizontalAlignment.Left;
        caja = tb;

        var texto = new TextBlock
        {
            Text = etiqueta,
            FontSize = Pequena,
            Foreground = B(TextoSuave),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };

        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(30, 0, 0, 8),
        };
        fila.Children.Add(texto);
        fila.Children.Add(tb);
        return fila;
    }

    private void Guardar()
    {
        foreach (var (caja, leer, escribir) in casillas)
        {
            // Sin licencia: se queda el estado que había, no se toca nada
            if (!caja.IsEnabled) continue;
            // An indeterminate checkbox (null IsChecked) is saved as false.
            escribir(caja.IsChecked ?? false);
        }
        // The three text fields are always written back, trimmed. A cleared box therefore stores
        // an empty string.
        op.CarpetaArchivo = (tbArchivo.Text ?? "").Trim();
        op.CarpetaNotas = (tbNotas.Text ?? "").Trim();
        op.UrlActualizaciones = (tbUrl.Text ?? "").Trim();
        // Examples: "  15 " stores 15. "abc", "-3" or an empty box leave DiasAviso as it was. Zero
        // is accepted.
        if (int.TryParse((tbDias.Text ?? "").Trim(), out var dias) && dias >= 0) op.DiasAviso = dias;
        // A blank or whitespace-only template path is ignored, so config.Plantillas keeps its
        // previous value.
        if ((tbPlantillas.Text ?? "").Trim().Length > 0)
            config.Plantillas = tbPlantillas.Text!.Trim();
        // Closing with true only after every write, so a caller that sees true finds op and config
        // already updated.
        Close(true);
    }
}
