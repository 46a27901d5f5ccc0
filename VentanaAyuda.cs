using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;

namespace Solvivan;

/// <summary>
/// Guía de uso de Solvivan y del contrato de las plantillas, pensada para quien tenga que crear o corregir
/// una sin leerse el manual de arriba abajo.
/// </summary>
public sealed class VentanaAyuda : Window
{
    public VentanaAyuda()
    {
        Title = Idioma.T("ayuda.titulo");
        Width = 760;
        Height = 720;
        MinWidth = 520;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Tema.B(Tema.Fondo);
        Icon = App.IconoVentana;

        var pila = new StackPanel { Spacing = 4 };
        Rellenar(pila, Idioma.T("ayuda.texto"));

        var scroll = new ScrollViewer { Content = pila, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var marco = Tema.Tarjeta_(scroll, 10, new Avalonia.Thickness(18));
        marco.Margin = new Avalonia.Thickness(16, 12, 16, 8);

        var cerrar = Tema.Primario(Idioma.T("cerrar"), Close);
        cerrar.Width = 120;
        cerrar.Height = 36;
        cerrar.HorizontalAlignment = HorizontalAlignment.Right;
        cerrar.Margin = new Avalonia.Thickness(16, 12, 16, 12);
        DockPanel.SetDock(cerrar, Dock.Bottom);

        Content = new DockPanel { Children = { cerrar, marco } };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>
    /// Monta el texto de la guía sobre un panel, sin visor de Markdown: la guía usa dos estilos de
    /// línea (título y viñeta) y el resto son párrafos seleccionables para poder copiar un ejemplo.
    /// </summary>
    static void Rellenar(StackPanel pila, string guia)
    {
        // The guide is read line by line. A trailing carriage return is removed so text with CRLF
        // line endings still matches the prefixes.
        foreach (string l in guia.Split('\n'))
        {
            string t = l.TrimEnd('\r');
            // A line starting with "# " becomes a heading; every heading except the first gets a
            // top gap to set it off from the section above.
            if (t.StartsWith("# "))
                pila.Children.Add(new TextBlock
                {
                    Text = t[2..], FontSize = Tema.Seccion, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = Tema.B(Tema.Acento), Margin = new Avalonia.Thickness(0, pila.Children.Count > 0 ? 14 : 0, 0, 2),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            else if (t.StartsWith("- "))
                pila.Children.Add(new SelectableTextBlock
                {
                    Text = "•  " + t[2..], Foreground = Tema.B(Tema.Texto),
                    Margin = new Avalonia.Thickness(18, 0, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            else if (t.Trim().Length == 0)
                pila.Children.Add(new TextBlock { Height = 6 });
            else
                pila.Children.Add(new SelectableTextBlock { Text = t, Foreground = Tema.B(Tema.Texto), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
    }
}
