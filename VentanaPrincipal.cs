/*
 * The main window: a header with section tabs, an optional search box and a ⋯ menu; an optional
 * deadline banner; a body showing one section; and a status line. Recargar is the single refresh
 * path. It rereads language, options and templates, discards every cached section and calls
 * Construir, which rebuilds the header and shows the current section, built lazily by
 * MostrarSeccion. The status bar, version link and body are fields created once and attached again
 * to each new root. On opening, a dialog may be shown according to the startup number, then a
 * newer version is looked for; on closing, the window geometry may be stored.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Solvivan;

/// <summary>
/// La ventana principal: cabecera con las secciones y el menú ⋯, la sección elegida y la línea de
/// estado. Cada sección vive en su propio fichero (VentanaPrincipal.Crear, .Plantillas, .Proyectos).
/// </summary>
public sealed partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Loaded once, by the first Recargar. Later reloads keep the same object, which the options
    /// and licence windows change and save.
    /// </summary>
    private Config cfg = null!;
    /// <summary>Las opciones efectivas: sin licencia, las Pro apagadas.</summary>
    private Opciones op = null!;
    private List<Plantilla> plantillas = [];
    /// <summary>
    /// Filled by Plantilla.CargarTodas; Recargar shows them in the status line.
    /// </summary>
    private List<string> avisosPlantillas = [];
    private readonly string? destinoPedido;
    /// <summary>
    /// 0 is the Create section, 1 Templates and 2 Projects, matching the tab numbers in Construir.
    /// </summary>
    private int seccion;
    /// <summary>Lo escrito en «Buscar…», normalizado; filtra Recientes y Proyectos.</summary>
    private string filtro = "";
    /// <summary>
    /// Run after each change of the search text. Recargar clears it, and the Projects section adds
    /// itself again when it is built.
    /// </summary>
    private Action? alFiltrar;

    private readonly ContentControl cuerpo = new();
    private readonly TextBlock lbEstado = new() { FontSize = Tema.Pequena, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Hidden until BuscarVersion finds a newer version; its Tag then holds that version.
    /// </summary>
    private readonly Button btVersion = new() { IsVisible = false, FontSize = Tema.Pequena, Padding = new Thickness(8, 0) };
    private readonly Border barra;
    /// <summary>
    /// Rebuilt by AvisarPlazos on each Recargar; it stays null when no deadline is near.
    /// </summary>
    private Border? banner;
    /// <summary>
    /// One cached control per section index from 0 to 2, cleared by Recargar.
    /// </summary>
    private readonly Control?[] secciones = new Control?[3];
    private readonly List<Button> pestanas = [];

    public VentanaPrincipal(int seccion, string? destino)
    {
        destinoPedido = destino;
        Icon = App.IconoVentana;
        Width = 1100; Height = 780; MinWidth = 820; MinHeight = 560;
        btVersion.Classes.Add("enlace");
        DockPanel.SetDock(btVersion, Dock.Right);
        barra = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new DockPanel { Margin = new Thickness(16, 6), Height = 24, Children = { btVersion, lbEstado } },
        };
        DockPanel.SetDock(barra, Dock.Bottom);
        // Only 1 and 2 are kept as the starting section. Anything else, including 3 to 6, starts
        // on Create, while the Opened handler still reads the parameter to pick a dialog.
        this.seccion = seccion is 1 or 2 ? seccion : 0;
        // Recargar runs before the geometry code because that code needs cfg and op.
        Recargar();

        // A stored size is used only when both dimensions are positive; a missing position becomes
        // 0.
        if (op.RecordarVentana && cfg.VentanaAncho is > 0 && cfg.VentanaAlto is > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = cfg.VentanaAncho.Value; Height = cfg.VentanaAlto.Value;
            Position = new PixelPoint((int)(cfg.VentanaX ?? 0), (int)(cfg.VentanaY ?? 0));
            // The window is maximized after its normal size and position are set, so restoring it
            // returns to the stored size.
            if (cfg.VentanaMaximizada) WindowState = WindowState.Maximized;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Closing += (_, _) => RecordarVentana();
        // Tunnel: the window sees its shortcuts before the focused box (Ctrl+Intro in a «lista»).
        AddHandler(KeyDownEvent, Atajos, RoutingStrategies.Tunnel);
        Opened += async (_, _) =>
        {
            // This is the constructor parameter, not the field. Example: a start value of 3 shows
            // the Create section and opens the options window.
            switch (seccion)
            {
                case 3: await AbrirOpciones(); break;
                // Value 4 opens the markers window only when PlantillaElegida is not null.
                case 4 when PlantillaElegida is { } p: await new VentanaMarcas(p, op).ShowDialog(this); break;
                case 5: await new VentanaAyuda().ShowDialog(this); break;
                case 6: await AbrirLicencia(); break;
            }
            // The version check waits until any startup dialog has closed.
            await BuscarVersion();
        };
    }

    /// <summary>Vuelve a leer idioma, paleta, opciones efectivas y plantillas, y rehace la ventana.</summary>
    private void Recargar()
    {
        // ??= loads the configuration only on the first call.
        cfg ??= Config.Cargar();
        Idioma.Elegir(cfg.Idioma);
        op = cfg.OpcionesEfectivas;
        Tema.Aplicar(op.ModoOscuro);
        // Switches the application theme variant to match the palette chosen just before.
        if (Application.Current is { } app) app.RequestedThemeVariant = op.ModoOscuro ? ThemeVariant.Dark : ThemeVariant.Light;
        // The templates are reread from disk on every reload.
        plantillas = Plantilla.CargarTodas(cfg.CarpetaPlantillas, out avisosPlantillas);
        Title = Idioma.T("app");
        Background = Tema.B(Tema.Fondo);
        lbEstado.Foreground = Tema.B(Tema.TextoSuave);
        // If a newer version was already found, the link text is rewritten in the current
        // language.
        if (btVersion.Tag is string nueva) btVersion.Content = Idioma.T("version.nueva", nueva);
        // Clearing the cache forces every section to be rebuilt on its next showing, which drops
        // anything typed but not saved.
        Array.Clear(secciones);
        alFiltrar = null;
        banner = null;
        // Runs before Construir so that Construir can place the new banner.
        AvisarPlazos();
        Construir();
        // Template warnings are joined in the error colour; otherwise the status shows the "ready"
        // text.
        Informar(avisosPlantillas.Count > 0 ? string.Join("  ·  ", avisosPlantillas) : Idioma.T("listo"), avisosPlantillas.Count > 0);
    }

    /// <summary>Cabecera, cuerpo y línea de estado.</summary>
    private void Construir()
    {
        // When the Projects option is off, a Projects starting point falls back to Create.
        if (seccion == 2 && !op.EstadoExpedientes) seccion = 0;
        // The status bar, the banner and the body outlive a rebuild: they leave the old root first.
        if (Content is Panel viejo) viejo.Children.Clear();
        // Pestana adds each new tab, so the list is emptied first.
        pestanas.Clear();
        var cabecera = new DockPanel { Background = Tema.B(Tema.Cabecera) };
        var marca = Tema.Fila(12);
        marca.Margin = new Thickness(18, 10);
        if (App.Logo is { } logo) marca.Children.Add(new Image { Source = logo, Width = 40, Height = 40 });
        marca.Children.Add(Tema.Pila(0,
            new TextBlock { Text = Idioma.T("app"), FontSize = Tema.Grande, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
            new TextBlock { Text = Idioma.T("lema"), FontSize = Tema.Pequena, Foreground = Tema.B(Tema.CabeceraSuave) }));
        DockPanel.SetDock(marca, Dock.Left);
        cabecera.Children.Add(marca);

        var menu = new Button { Content = "⋯", FontSize = Tema.Grande, Foreground = Brushes.White, Background = Brushes.Transparent, Margin = new Thickness(8, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, Classes = { "pestana" } };
        // The menu is rebuilt with the header, so the language tick and the licence label follow
        // the current state.
        menu.Flyout = Menu();
        DockPanel.SetDock(menu, Dock.Right);
        cabecera.Children.Add(menu);

        var tabs = Tema.Fila(4);
        tabs.VerticalAlignment = VerticalAlignment.Center;
        tabs.Margin = new Thickness(24, 0, 0, 0);
        tabs.Children.Add(Pestana("tab.nuevo", 0));
        tabs.Children.Add(Pestana("tab.plantillas", 1));
        if (op.EstadoExpedientes) tabs.Children.Add(Pestana("tab.expedientes", 2));
        if (op.Buscar)
        {
            var buscar = Tema.Caja(null, Idioma.T("buscar"));
            buscar.Width = 220; buscar.Margin = new Thickness(18, 0, 0, 0); buscar.VerticalAlignment = VerticalAlignment.Center;
            // The search text is normalized with Claves.Normalizar before the current section is
            // asked to filter.
            buscar.TextChanged += (_, _) => { filtro = Claves.Normalizar(buscar.Text); alFiltrar?.Invoke(); };
            tabs.Children.Add(buscar);
        }
        cabecera.Children.Add(tabs);

        barra.BorderBrush = Tema.B(Tema.Borde);
        barra.Background = Tema.B(Tema.Tarjeta);

        DockPanel.SetDock(cabecera, Dock.Top);
        var raiz = new DockPanel();
        // Dock order: header at the top, status bar at the bottom, the banner below the header,
        // and the body added last to fill the rest.
        raiz.Children.Add(cabecera);
        raiz.Children.Add(barra);
        if (banner is not null) raiz.Children.Add(banner);
        raiz.Children.Add(cuerpo);
        Content = raiz;
        MostrarSeccion();
    }

    private Button Pestana(string clave, int n)
    {
        // Tag holds the section number, which MostrarSeccion compares with the current section.
        var b = new Button { Content = Idioma.T(clave), FontSize = Tema.Seccion, Padding = new Thickness(14, 6), Tag = n, Classes = { "pestana" } };
        b.Click += (_, _) => IrA(n);
        pestanas.Add(b);
        return b;
    }

    /// <summary>Cambia de sección; la de Proyectos sólo existe con su opción.</summary>
    private void IrA(int n)
    {
        // Asking for Projects while its option is off does nothing, which covers Ctrl+3 and a
        // click on the banner.
        if (n == 2 && !op.EstadoExpedientes) return;
        seccion = n;
        MostrarSeccion();
    }

    private void MostrarSeccion()
    {
        foreach (var b in pestanas)
        {
            // The active tab takes the «primario» style, which keeps its colours under the pointer.
            var activa = (int)b.Tag! == seccion;
            b.Classes.Set("primario", activa);
            // Clearing the local colours lets the «primario» style provide them; inactive tabs get
            // a transparent background and the soft header colour.
            if (activa) { b.ClearValue(BackgroundProperty); b.ClearValue(ForegroundProperty); }
            else { b.Background = Brushes.Transparent; b.Foreground = Tema.B(Tema.CabeceraSuave); }
        }
        // Each section is built once per Construir, so switching back keeps what was typed.
        secciones[seccion] ??= seccion switch { 1 => SeccionPlantillas(), 2 => SeccionProyectos(), _ => SeccionCrear() };
        cuerpo.Content = secciones[seccion];
    }

    /// <summary>Escribe en la línea de estado.</summary>
    private void Informar(string texto, bool error = false)
    {
        lbEstado.Text = texto;
        // Error messages use the danger colour; everything else uses the soft text colour.
        lbEstado.Foreground = Tema.B(error ? Tema.Peligro : Tema.TextoSuave);
    }

    // ---- Menú ⋯

    private MenuFlyout Menu()
    {
        MenuItem Item(string texto, Func<Task> accion)
        {
            var m = new MenuItem { Header = texto };
            // Each item awaits its action when clicked.
            m.Click += async (_, _) => await accion();
            return m;
        }
        var idioma = new MenuItem { Header = Idioma.T("menu.idioma") };
        // The current setting gets a tick before its label. "auto" uses a translated label, while
        // the two languages are named in their own words.
        foreach (var (clave, texto) in new[] { ("auto", Idioma.T("menu.idioma.auto")), ("es", "Español"), ("en", "English") })
            idioma.Items.Add(Item((cfg.Idioma == clave ? "✓ " : "") + texto, () =>
            {
                cfg.Idioma = clave;
                cfg.Guardar();
                // The choice is saved and the whole window rebuilt in the new language.
                Recargar();
                return Task.CompletedTask;
            }));
        return new MenuFlyout
        {
            Items =
            {
                Item(Idioma.T("menu.opciones"), AbrirOpciones),
                Item(Idioma.T(Licencia.Activa ? "menu.licencia.activa" : "menu.licencia"), AbrirLicencia),
                idioma,
                new Separator(),
                Item(Idioma.T("menu.plantillas.carpeta"), () =>
                {
                    // The folder is created first so that there is always something to open.
                    Directory.CreateDirectory(cfg.CarpetaPlantillas);
                    Plataforma.Abrir(cfg.CarpetaPlantillas);
                    return Task.CompletedTask;
                }),
                Item(Idioma.T("menu.registro"), () =>
                {
                    // The log is opened only if its file exists.
                    if (File.Exists(Registro.Fichero)) Plataforma.Abrir(Registro.Fichero);
                    return Task.CompletedTask;
                }),
                new Separator(),
                Item(Idioma.T("menu.ayuda"), () => new VentanaAyuda().ShowDialog(this)),
                Item(Idioma.T("menu.acerca"), () => Dialogos.Mensaje(this, Idioma.T("menu.acerca"),
                    Idioma.T("acerca.texto", Licencia.VersionApp(), cfg.CarpetaPlantillas))),
                new Separator(),
                Item(Idioma.T("menu.salir"), () => { Close(); return Task.CompletedTask; }),
            }
        };
    }

    /// <summary>
    /// Opciones; si cambió la carpeta de plantillas y la nueva está vacía, ofrece mover ahí las que hay.
    /// </summary>
    private async Task AbrirOpciones()
    {
        // The options window receives cfg and edits it. A false or cancelled result leaves without
        // saving or reloading.
        var v = new VentanaOpciones(cfg);
        // Kept so that a failed move can put back the previous template location.
        var antes = cfg.Plantillas;
        if (!await v.ShowDialog<bool>(this)) return;
        var nueva = cfg.CarpetaPlantillas;
        // Moving is offered only when the folder changed, templates exist, the new folder is
        // missing or empty, and the user agrees.
        if (nueva != v.CarpetaPlantillasAntes && plantillas.Count > 0
            && (!Directory.Exists(nueva) || !Directory.EnumerateFileSystemEntries(nueva).Any())
            && await Dialogos.Confirmar(this, Idioma.T("op.titulo"), Idioma.T("op.plantillas.mover", plantillas.Count, nueva)))
        {
            try
            {
                Directory.CreateDirectory(nueva);
                foreach (var p in plantillas)
                    Archivo.Mover(p.Carpeta, Path.Combine(nueva, Path.GetFileName(p.Carpeta)));
            }
            catch (Exception ex)
            {
                cfg.Plantillas = antes;   // las plantillas siguen donde estaban
                await Dialogos.Mensaje(this, Idioma.T("error"), ex.Message, TipoMensaje.Error);
            }
        }
        // Every accepted change is saved and the window reloaded, whether or not templates were
        // moved.
        cfg.Guardar();
        Recargar();
    }

    private async Task AbrirLicencia()
    {
        var v = new VentanaLicencia();
        await v.ShowDialog(this);
        // When the licence window reports no change, nothing is saved or reloaded.
        if (!v.Cambio) return;
        cfg.Guardar();
        Recargar();
    }

    // ---- Al arrancar

    /// <summary>Aviso de los proyectos cuyo plazo vence en los días de antelación o ya venció.</summary>
    private void AvisarPlazos()
    {
        if (!op.Plazos) return;
        // Every template's projects are read from disk. Example: with DiasAviso at 3, a project
        // due in 2 days counts and one due in 5 does not.
        var n = plantillas.SelectMany(Estado.Listar).Count(e => e.Plazo is { } pz && pz.dias <= op.DiasAviso);
        if (n == 0) return;
        var texto = new TextBlock { Text = Idioma.T("plazos.banner", n, op.DiasAviso), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        banner = new Border { Background = Tema.B(Tema.Ambar), Padding = new Thickness(18, 8), Child = texto };
        DockPanel.SetDock(banner, Dock.Top);
        // Clicking the banner opens the Projects section.
        banner.PointerPressed += (_, _) => IrA(2);
    }

    /// <summary>
    /// Lee version.json (version y url del instalador) de la carpeta o URL de las opciones; si hay
    /// una versión más nueva y no se omitió, la anuncia en la línea de estado.
    /// </summary>
    private async Task BuscarVersion()
    {
        var origen = op.UrlActualizaciones.Trim();
        // Nothing is checked unless updates are on and a source is set.
        if (!op.Actualizaciones || origen.Length == 0) return;
        string nueva, instalador;
        try
        {
            var web = origen.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || origen.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // A source ending in .json is used as it is. A web address loses any trailing slash
            // and gets /version.json appended. A folder gets version.json inside it after
            // expansion.
            var fichero = origen.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? origen
                : web ? origen.TrimEnd('/') + "/version.json" : Path.Combine(Config.Expandir(origen), "version.json");
            string texto;
            if (web)
            {
                // Ten seconds at most, and the client is disposed after the single request.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                texto = await http.GetStringAsync(fichero);
            }
            else texto = File.ReadAllText(Config.Expandir(fichero));
            using var json = JsonDocument.Parse(texto);
            // GetProperty throws when "version" is missing, which the catch turns into no notice.
            nueva = json.RootElement.GetProperty("version").GetString() ?? "";
            instalador = json.RootElement.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            // A relative installer path is taken from the folder that holds version.json.
            if (instalador.Length > 0 && !web && !instalador.Contains("://"))
                instalador = Path.Combine(Path.GetDirectoryName(Config.Expandir(fichero))!, instalador);
            // No notice when the text is not a version, is not newer than the running version, or
            // equals the version the user chose to skip. Example: 1.3 is newer than 1.2.0.
            if (!Version.TryParse(nueva, out var vn) || vn <= Version.Parse(Licencia.VersionApp()) || nueva == cfg.VersionOmitida) return;
        }
        catch { return; }   // sin versión que leer no se avisa de nada

        btVersion.Content = Idioma.T("version.nueva", nueva);
        btVersion.Tag = nueva;   // Recargar rewrites the link in the chosen language
        btVersion.Foreground = Tema.B(Tema.Acento);
        btVersion.IsVisible = true;
        // The click handler is attached here, each time a newer version is found.
        btVersion.Click += async (_, _) =>
        {
            var eleccion = await Dialogos.Elegir(this, Idioma.T("version.titulo"),
                Idioma.T("version.texto", nueva, Licencia.VersionApp()),
            [
                (Idioma.T("version.instalar"), null, true),
                (Idioma.T("version.luego"), Idioma.T("version.luego.d"), false),
                (Idioma.T("version.omitir"), Idioma.T("version.omitir.d", nueva), false),
                (Idioma.T("version.descargar"), Idioma.T("version.descargar.d"), false),
            ]);
            switch (eleccion)
            {
                // Index 0 installs only when an installer path is known. It opens the installer,
                // then closes the window; without a path it does nothing.
                case 0 when instalador.Length > 0:
                    Plataforma.Abrir(instalador);
                    Informar(Idioma.T("version.instalando", nueva));
                    Close();
                    break;
                case 2:
                    cfg.VersionOmitida = nueva;
                    cfg.Guardar();
                    btVersion.IsVisible = false;
                    break;
                case 3:
                    // Index 3 opens a fixed web page. Index 1, "later", and a cancelled dialog
                    // change nothing.
                    Plataforma.Abrir("https://producto.example");
                    break;
            }
        };
    }

    /// <summary>Con su opción, guarda el sitio, el tamaño y si estaba maximizada.</summary>
    private void RecordarVentana()
    {
        if (!op.RecordarVentana) return;
        // Whether the window is maximized is always recorded.
        cfg.VentanaMaximizada = WindowState == WindowState.Maximized;
        // A maximized window keeps the size it had before, so restoring it un-maximized still works.
        if (WindowState == WindowState.Normal)
        {
            // Position and size are stored only in the Normal state, so a maximized or minimized
            // window keeps the values it had before.
            cfg.VentanaX = Position.X; cfg.VentanaY = Position.Y;
            cfg.VentanaAncho = Width; cfg.VentanaAlto = Height;
        }
        // A failed save is ignored so that closing goes ahead.
        try { cfg.Guardar(); } catch { }
    }

    /// <summary>Ctrl+Intro crea, Ctrl+N limpia, Ctrl+1/2/3 cambian de sección, Ctrl+, abre Opciones.</summary>
    private async void Atajos(object? sender, KeyEventArgs e)
    {
        // Shortcuts need their option and the Control key.
        if (!op.Atajos || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            // Ctrl+Enter and Ctrl+N act only in the Create section and are marked handled, so the
            // focused box does not also receive them.
            case Key.Enter when seccion == 0: e.Handled = true; await CrearAsync(); break;
            case Key.N when seccion == 0: e.Handled = true; LimpiarFormulario(); break;
            // The number shortcuts are not marked handled, so the focused control still receives
            // the key after the switch.
            case Key.D1 or Key.NumPad1: IrA(0); break;
            case Key.D2 or Key.NumPad2: IrA(1); break;
            case Key.D3 or Key.NumPad3: IrA(2); break;
            // Ctrl+comma opens the options from any section.
            case Key.OemComma: e.Handled = true; await AbrirOpciones(); break;
        }
    }
}
