/*
 * Builds modal dialogs and file pickers on top of an owner window. The message, confirm, prompt
 * and choice dialogs share one pattern: Base makes the window, Cuerpo or a DockPanel fills it, and
 * button or key handlers write a captured local variable before calling Close. Awaiting ShowDialog
 * then returns that local, so its starting value is what a plain close yields. The picker methods
 * wrap the owner's IStorageProvider and turn the chosen storage items into local file system
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace Solvivan;

/// <summary>
/// Diálogos propios de Solvivan.
/// </summary>
public static class Dialogos
{
    /// <summary>
    /// Shared window setup: centred on its owner, hidden from the taskbar, and with its height
    /// following the content; only a resizable window keeps alto, as a fixed height would win.
    /// </summary>
    private static Window Base(string titulo, double ancho, double alto, bool fijo = true)
    {
        return new Window
        {
            Title = titulo,
            Width = ancho, Height = fijo ? double.NaN : alto,
            MinWidth = 320, MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = !fijo,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.Height,   // el alto se ajusta al contenido
            Background = Tema.B(Tema.Fondo),
            // El mismo icono que la ventana principal, para que cuando aparezcan (o se saquen
            // de alt-tab) se reconozcan.
            Icon = App.IconoVentana
        };
    }

    /// <summary>
    /// Replaces the window's content with a DockPanel holding one padded StackPanel, and hands that
    /// stack back through pila so callers can add rows from top to bottom.
    /// </summary>
    private static Panel Cuerpo(Window w, out StackPanel pila)
    {
        pila = new StackPanel { Spacing = 8, Margin = new Thickness(22, 18, 22, 14) };
        DockPanel dock = new DockPanel();
        dock.Children.Add(pila);
        w.Content = dock;
        return dock;
    }

    /// <summary>
    /// Every button passed in gets a minimum size of 110 by 36, overwriting any minimum set
    /// earlier, and buttons appear left to right in argument order.
    /// </summary>
    private static StackPanel Botonera(params Button[] botones)
    {
        StackPanel fila = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 0,
            Margin = new Thickness(0, 12, 0, 0)
        };
        foreach (Button b in botones) { b.MinWidth = 110; b.MinHeight = 36; fila.Children.Add(b); }
        return fila;
    }

    /// <summary>Muestra un mensaje con un botón “Aceptar”.</summary>
    public static async Task Mensaje(Window owner, string titulo, string texto, TipoMensaje tipo = TipoMensaje.Info)
    {
        // Base is called with fijo left true, so the 200 passed here is not used as a height; the
        // window grows to fit the wrapped text instead.
        var w = Base(titulo, 520, 200);
        Cuerpo(w, out var pila);
        // Any value other than Error or Aviso falls through to the information icon and the accent
        // colour.
        string icono = tipo switch { TipoMensaje.Error => "⛔", TipoMensaje.Aviso => "⚠", _ => "ℹ" };
        var color = tipo switch { TipoMensaje.Error => Tema.Peligro, TipoMensaje.Aviso => Tema.Ambar, _ => Tema.Acento };
        pila.Children.Add(Tema.Fila(12,
            new TextBlock { Text = icono, FontSize = 26, Foreground = Tema.B(color), VerticalAlignment = VerticalAlignment.Top },
            new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, MaxWidth = 430, Foreground = Tema.B(Tema.Texto) }));
        Button ok = Tema.Primario(Idioma.T("aceptar"), () => w.Close());
        pila.Children.Add(Botonera(ok));
        // Enter and Escape both just close, since this dialog has no result to report.
        w.KeyDown += (_, e) => { if (e.Key is Key.Return or Key.Escape) w.Close(); };
        // The task completes only once the window has closed.
        await w.ShowDialog(owner);
    }

    /// <summary>Pregunta sí/no; devuelve true si se elige el botón de “Sí”.</summary>
    public static async Task<bool> Confirmar(Window owner, string titulo, string texto,
        string? si = null, string? no = null, bool peligroso = false)
    {
        var w = Base(titulo, 520, 220);
        Cuerpo(w, out var pila);
        pila.Children.Add(Tema.Fila(12,
            new TextBlock { Text = "?", FontSize = 26, Foreground = Tema.B(Tema.Acento), VerticalAlignment = VerticalAlignment.Top },
            new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, MaxWidth = 430, Foreground = Tema.B(Tema.Texto) }));

        // Starts false, so Escape, the No button or closing from the title bar all report false.
        bool resultado = false;
        // peligroso changes only the look of the Yes button; both branches run the same action.
        var bSi = peligroso
            ? Tema.Peligroso(si ?? Idioma.T("si"), () => { resultado = true; w.Close(); })
            : Tema.Primario(si ?? Idioma.T("si"), () => { resultado = true; w.Close(); });
        var bNo = Tema.Secundario(no ?? Idioma.T("no"), () => w.Close());
        pila.Children.Add(Botonera(bSi, bNo));
        w.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape) w.Close();
            // Enter is treated as Yes.
            if (e.Key is Key.Return) { resultado = true; w.Close(); }
        };
        await w.ShowDialog(owner);
        return resultado;
    }

    /// <summary>Pide un texto; devuelve null si se cancela.</summary>
    public static async Task<string?> Preguntar(Window owner, string titulo, string texto, string valorInicial = "")
    {
        var w = Base(titulo, 480, 200);
        Cuerpo(w, out var pila);
        pila.Children.Add(new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, Foreground = Tema.B(Tema.Texto) });
        var caja = Tema.Caja(valorInicial);
        pila.Children.Add(caja);

        // Stays null unless the user accepts, which lets callers tell cancelling apart from
        // accepting an empty box.
        string? resultado = null;
        Button ok   = Tema.Primario  (Idioma.T("aceptar"),  () => { resultado = caja.Text; w.Close(); });
        Button canc = Tema.Secundario(Idioma.T("cancelar"), () => w.Close());
        pila.Children.Add(Botonera(ok, canc));
        w.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape) w.Close();
            if (e.Key is Key.Return) { resultado = caja.Text; w.Close(); }
        };
        // Focusing and selecting the text on open lets the user overwrite valorInicial simply by
        // typing.
        w.Opened += (_, _) => { caja.Focus(); caja.SelectAll(); };
        await w.ShowDialog(owner);
        return resultado;
    }

    /// <summary>
    /// Elegir entre varias opciones (devuelve el índice, o -1 si se cancela). El texto va en vertical:
    /// primero un texto general y luego, debajo de cada opción, una línea de ayuda en gris.
    /// </summary>
    public static async Task<int> Elegir(Window owner, string titulo, string texto,
        IList<(string etiqueta, string? ayuda, bool principal)> opciones, string? notas = null,
        bool conCancelar = true)
    {
        var w = Base(titulo, 560, 400);
        Cuerpo(w, out var pila);
        pila.Children.Add(new TextBlock
        {
            Text = texto, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            Foreground = Tema.B(Tema.Texto)
        });
        if (!string.IsNullOrWhiteSpace(notas))
            pila.Children.Add(Tema.Ayuda(notas.Trim()));

        // Stays -1 when the window closes without a choice, including when conCancelar is false
        // and the user presses Escape or closes the window.
        int elegido = -1;
        for (int i = 0; i < opciones.Count; i++)
        {
            var (etiqueta, ayuda, principal) = opciones[i];
            // A for loop variable is shared across iterations, so lambdas capturing i would all
            // read its final value; with three options every button would return 3. Copying into
            // idx gives each button its own index.
            int idx = i;
            Button b = principal
                ? Tema.Primario(etiqueta, () => { elegido = idx; w.Close(); })
                : Tema.Secundario(etiqueta, () => { elegido = idx; w.Close(); });
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.MinHeight = 38; b.Margin = new Thickness(0, 4, 0, 0);
            pila.Children.Add(b);
            // The help line is added only when it has visible text, and it sits directly under its
            // own button.
            if (!string.IsNullOrWhiteSpace(ayuda))
                pila.Children.Add(new TextBlock
                {
                    Text = ayuda, FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 6)
                });
        }
        if (conCancelar)
        {
            Button canc = Tema.Secundario(Idioma.T("cancelar"), () => w.Close());
            canc.MinWidth = 120; canc.Margin = new Thickness(0, 10, 0, 0);
            pila.Children.Add(canc);
        }
        w.KeyDown += (_, e) => { if (e.Key is Key.Escape) w.Close(); };
        await w.ShowDialog(owner);
        return elegido;
    }

    /// <summary>
    /// Elegir un elemento concreto de una lista larga (por ejemplo, una copia de seguridad).
    /// Devuelve el índice elegido, o -1 si se cancela.
    /// </summary>
    public static async Task<int> ElegirDeLista(Window owner, string titulo, IList<string> elementos)
    {
        // fijo: false makes the window resizable with a height of 460. Setting SizeToContent to
        // Manual then undoes Base's height-to-content sizing, so a long list scrolls inside the
        // window instead of stretching it.
        var w = Base(titulo, 640, 460, fijo: false);
        w.SizeToContent = SizeToContent.Manual;

        // Preselecting the first item means Accept or Enter returns 0 right away; an empty list
        // has no selection, and accepting then returns -1.
        var lista = new ListBox { ItemsSource = elementos, SelectedIndex = elementos.Count > 0 ? 0 : -1 };
        int resultado = -1;
        // Double-tapping returns whatever is currently selected, which is -1 if nothing is
        // selected.
        lista.DoubleTapped += (_, _) => { resultado = lista.SelectedIndex; w.Close(); };

        Button ok = Tema.Primario(Idioma.T("aceptar"), () => { resultado = lista.SelectedIndex; w.Close(); });
        Button canc = Tema.Secundario(Idioma.T("cancelar"), () => w.Close());
        var dock = new DockPanel();
        var fila = Botonera(ok, canc);
        fila.Margin = new Thickness(16, 8, 16, 12);
        // The button row is docked to the bottom and added first, so the bordered list, as the
        // last child, takes the rest of the space in the DockPanel.
        DockPanel.SetDock(fila, Dock.Bottom);
        dock.Children.Add(fila);
        dock.Children.Add(new Border { Margin = new Thickness(16, 12, 16, 0), Child = Tema.Tarjeta_(lista, 10, new Thickness(8)) });
        w.Content = dock;

        w.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape) w.Close();
            if (e.Key is Key.Return) { resultado = lista.SelectedIndex; w.Close(); }
        };
        await w.ShowDialog(owner);
        return resultado;
    }

    // ---------------------------------------------------------------- selector de carpeta / fichero

    /// <summary>Escoge una carpeta. Devuelve null si se cancela.</summary>
    public static async Task<string?> ElegirCarpeta(Window owner, string titulo, string? inicial = null)
    {
        IStorageProvider prov = owner.StorageProvider;
        IStorageFolder? desde = null;
        // Any failure while resolving the start folder is swallowed, so desde stays null and the
        // picker opens at its default location.
        try
        {
            // A lookup is tried only for a non-blank path that exists as a directory.
            if (!string.IsNullOrWhiteSpace(inicial) && Directory.Exists(inicial))
                desde = await prov.TryGetFolderFromPathAsync(inicial);
        }
        catch { }
        IReadOnlyList<IStorageFolder> carpetas =
            await prov.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = titulo, AllowMultiple = false, SuggestedStartLocation = desde
            });
        // Only the first folder is used. TryGetLocalPath can return null for a folder that has no
        // local path, so null here means either a cancel or a non-local folder.
        return carpetas.Count > 0 ? carpetas[0].TryGetLocalPath() : null;
    }

    /// <summary>Escoge uno o varios ficheros. Devuelve vacío si se cancela.</summary>
    public static async Task<IReadOnlyList<string>> ElegirFicheros(Window owner, string titulo, bool varios,
        params (string descripcion, string[] patrones)[] filtros)
    {
        // Each (descripcion, patrones) pair becomes one file type entry in the picker, in the
        // order given.
        var tipos = filtros.Select(f => new FilePickerFileType(f.descripcion) { Patterns = f.patrones }).ToList();
        // A catch-all "*" type is always appended last, so the user can still choose files that
        // match none of the given filters.
        tipos.Add(new FilePickerFileType("*") { Patterns = new[] { "*" } });
        IStorageProvider prov = owner.StorageProvider;
        IReadOnlyList<IStorageFile> ficheros =
            await prov.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = titulo, AllowMultiple = varios, FileTypeFilter = tipos
            });
        // Files without a local path are dropped, so the list can be shorter than the user's
        // selection; a cancel gives an empty list.
        return ficheros.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
    }

    /// <summary>Elige dónde guardar un fichero. Devuelve null si se cancela.</summary>
    public static async Task<string?> GuardarFichero(Window owner, string titulo, string nombreSugerido,
        (string descripcion, string[] patrones) filtro)
    {
        IStorageProvider prov = owner.StorageProvider;
        IStorageFile? f = await prov.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titulo, SuggestedFileName = nombreSugerido,
            FileTypeChoices = new[] { new FilePickerFileType(filtro.descripcion) { Patterns = filtro.patrones } },
            DefaultExtension = filtro.patrones.FirstOrDefault()?.TrimStart('*', '.')
        });
        // Returns null both when the user cancels and when the chosen file has no local path.
        return f?.TryGetLocalPath();
    }
}

/// <summary>El icono y el color de un mensaje.</summary>
public enum TipoMensaje { Info, Aviso, Error }
