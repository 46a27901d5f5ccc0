using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Solvivan;

/// <summary>Paleta de colores, escala de letra y controles con el estilo de la app.</summary>
public static class Tema
{
    public static bool Oscuro { get; private set; }

    public static Color Fondo, Cabecera, CabeceraSuave, Acento, AcentoOscuro, Acento2, AcentoClaro,
        AcentoTexto, Tarjeta, Borde, Texto, TextoSuave, Peligro, Ambar;

    /// <summary>Letra de ancho fijo, con alternativas para cada SO.</summary>
    public static readonly FontFamily Mono = new("Cascadia Mono, Menlo, Consolas, DejaVu Sans Mono, monospace");

    // ---- Tamaños de letra: una sola escala para toda la app

    public const double Base = 14, Pequena = 12, Seccion = 16, Grande = 21, Titulo = 24;

    /// <summary>
    /// The static constructor fills the light palette without touching resources, because
    /// Application.Current may not exist yet.
    /// </summary>
    static Tema() => Aplicar(false, publicar: false);

    /// <summary>Fija la paleta («true» = noche) y, si se pide, la publica en los recursos de la app.</summary>
    public static void Aplicar(bool oscuro, bool publicar = true)
    {
        Oscuro = oscuro;
        // Accent colours are the same in both modes; only the rest depends on «oscuro».
        Acento = Color.Parse("#0A9BE0");
        AcentoOscuro = Color.Parse("#027DBD");
        Acento2 = Color.Parse("#E6007E");
        Peligro = oscuro ? Color.Parse("#F87171") : Color.Parse("#DC2626");
        Ambar = oscuro ? Color.Parse("#FBBF24") : Color.Parse("#B45309");

        if (oscuro)
        {
            Fondo = Color.Parse("#0B1220"); Cabecera = Color.Parse("#030712"); CabeceraSuave = Color.Parse("#94A3B8");
            AcentoClaro = Color.Parse("#0C3A5B"); AcentoTexto = Color.Parse("#BAE6FD");
            Tarjeta = Color.Parse("#161E2E"); Borde = Color.Parse("#2E374B");
            Texto = Color.Parse("#F3F4F6"); TextoSuave = Color.Parse("#9CA3AF");
        }
        else
        {
            Fondo = Color.Parse("#F3F4F6"); Cabecera = Color.Parse("#0F172A"); CabeceraSuave = Color.Parse("#94A3B8");
            AcentoClaro = Color.Parse("#E0F2FE"); AcentoTexto = Color.Parse("#0369A1");
            Tarjeta = Colors.White; Borde = Color.Parse("#E5E7EB");
            Texto = Color.Parse("#111827"); TextoSuave = Color.Parse("#6B7280");
        }
        // Styles read the resources, so without publishing, controls built earlier keep the old
        // brushes.
        if (publicar) Publicar();
    }

    /// <summary>Mete la paleta en los RECURSOS de toda la app, que es lo que mira cada estilo.</summary>
    public static void Publicar()
    {
        var recursos = Application.Current?.Resources;
        // Nothing is done before the application exists; the static fields are still updated.
        if (recursos == null) return;
        foreach (var (nombre, c) in new (string, Color)[]
        {
            ("Fondo", Fondo), ("Cabecera", Cabecera), ("CabeceraSuave", CabeceraSuave),
            ("Acento", Acento), ("AcentoOscuro", AcentoOscuro), ("Acento2", Acento2), ("AcentoClaro", AcentoClaro),
            ("AcentoTexto", AcentoTexto), ("Tarjeta", Tarjeta), ("Borde", Borde),
            ("Texto", Texto), ("TextoSuave", TextoSuave), ("Peligro", Peligro), ("Ambar", Ambar),
        }) recursos[nombre] = new SolidColorBrush(c);
    }

    /// <summary>
    /// A fresh brush each time, so controls built with it keep the colour of the moment and do not
    /// follow a later Aplicar.
    /// </summary>
    public static IBrush B(Color c) => new SolidColorBrush(c);

    public static TextBlock Etiqueta(string texto) => new()
    {
        Text = texto, FontSize = Base, Foreground = B(TextoSuave),
        VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 9, Pequena, 0),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    /// <summary>Nota debajo del control.</summary>
    public static TextBlock Ayuda(string texto) => new()
    {
        Text = texto, FontSize = Pequena, Foreground = B(TextoSuave),
        Margin = new(2, 0, 0, 8),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    /// <summary>Título de una sección dentro de una página.</summary>
    public static TextBlock Seccion_(string texto) => new()
    {
        Text = texto, FontSize = Seccion, FontWeight = FontWeight.SemiBold,
        Foreground = B(Texto), Margin = new(0, 0, 0, 10),
    };

    /// <summary>Párrafo corriente para las páginas de información (Licencia, Ayuda).</summary>
    public static TextBlock Parrafo(string texto, double tam = Base, Color? color = null, bool negrita = false) => new()
    {
        Text = texto, FontSize = tam, Foreground = B(color ?? Texto),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        FontWeight = negrita ? FontWeight.SemiBold : FontWeight.Normal,
    };

    // ---- Controles con su estilo

    public static TextBox Caja(string? texto = null, string? placeholder = null) => new()
    {
        Text = texto ?? "", PlaceholderText = placeholder, Margin = new(0, 4, 0, 4),
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Stretch so the combo fills its form column instead of sizing to its content.
    /// </summary>
    public static ComboBox Combo() => new() { Margin = new(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>Caja con SUGERENCIAS al escribir, que también admite texto libre.</summary>
    public static AutoCompleteBox ComboEditable(System.Collections.Generic.IEnumerable<string> valores, string texto) => new()
    {
        ItemsSource = valores.ToList(), Text = texto,
        Margin = new(0, 4, 0, 4),
        FilterMode = AutoCompleteFilterMode.StartsWith, MinimumPrefixLength = 0,
    };

    public static Button Primario(string texto, System.Action alPulsar) => Boton(texto, alPulsar, "primario");
    public static Button Secundario(string texto, System.Action alPulsar) => Boton(texto, alPulsar, "secundario");
    /// <summary>
    /// A danger button keeps the «secundario» class too, so «peligroso» styles only need to
    /// override colours.
    /// </summary>
    public static Button Peligroso(string texto, System.Action alPulsar) => Boton(texto, alPulsar, "secundario", "peligroso");

    private static Button Boton(string texto, System.Action alPulsar, params string[] clases)
    {
        // Margin 10 on the right only, so buttons placed in a row stay apart.
        var b = new Button { Content = texto, Margin = new(0, 0, 10, 0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var c in clases) b.Classes.Add(c);
        b.Click += (_, _) => alPulsar();
        return b;
    }

    /// <summary>Contenedor con fondo y borde = cada bloque de la pantalla es una tarjeta.</summary>
    public static Border Tarjeta_(Control? contenido = null, double radio = 10, Thickness? padding = null) => new()
    {
        Background = B(Tarjeta), BorderBrush = B(Borde), BorderThickness = new(1),
        CornerRadius = new(radio), Padding = padding ?? new(18), Child = contenido,
    };

    /// <summary>Marco discreto alrededor de una imagen, una lista, una tabla.</summary>
    public static Border Marco(Control contenido, double padding = 1) => new()
    {
        BorderBrush = B(Borde), BorderThickness = new(1), CornerRadius = new(6),
        Padding = new(padding), Child = contenido, ClipToBounds = true,
    };

    // ---- Filas y columnas (las páginas se arman con estas dos ayudas)

    public static StackPanel Fila(double espacio = 10, params Control[] hijos)
    {
        var f = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = espacio };
        foreach (var h in hijos) f.Children.Add(h);
        return f;
    }

    public static StackPanel Pila(double espacio = 0, params Control[] hijos)
    {
        var p = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Spacing = espacio };
        foreach (var h in hijos) p.Children.Add(h);
        return p;
    }

    /// <summary>Tabla con dos columnas: etiqueta | control.</summary>
    public static Grid Formulario(double anchoEtiqueta = 150)
    {
        var g = new Grid();
        // The label column has a fixed pixel width and the control column takes the rest.
        g.ColumnDefinitions.Add(new(anchoEtiqueta, GridUnitType.Pixel));
        g.ColumnDefinitions.Add(new(1, GridUnitType.Star));
        return g;
    }

    /// <summary>Añade una fila {etiqueta | control} a un Formulario; sin etiqueta el control ocupa las dos columnas.</summary>
    public static int FilaFormulario(Grid g, Control? etiqueta, Control valor, int columnas = 1)
    {
        // The new row index equals the current count, so rows are added in order from 0.
        int fila = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new(GridLength.Auto));
        if (etiqueta != null) { Grid.SetRow(etiqueta, fila); Grid.SetColumn(etiqueta, 0); g.Children.Add(etiqueta); }
        Grid.SetRow(valor, fila); Grid.SetColumn(valor, etiqueta != null ? 1 : 0);
        // Without a label the control spans both columns and «columnas» is ignored; with a label
        // it starts in column 1, so spanning more than 1 only makes sense on a grid with more
        // columns.
        Grid.SetColumnSpan(valor, etiqueta == null ? 2 : columnas);
        g.Children.Add(valor);
        return fila;
    }
}
