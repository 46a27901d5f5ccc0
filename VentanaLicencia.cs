/*
 * Shows a licence window that rebuilds all of its content from Licencia.Actual. With a licence it
 * shows the activation details and a release button; without one it shows an email and code form.
 * Construir clears and refills the one StackPanel, and Activar and Liberar call it again after a
 * successful operation so the view follows the new state. Cambio records that one of these
 * operations succeeded, so the code that opened the window can react once it closes. Con lets a
 * control be set up inline while it is being added.
 */
namespace Solvivan;

using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Estado de la licencia y disparador del onboarding de activación.
/// </summary>
public sealed class VentanaLicencia : Window
{
    /// <summary>
    /// Set to true only after a successful activation or release. A failure leaves it as it was.
    /// </summary>
    public bool Cambio { get; private set; }

    private readonly StackPanel pila;
    /// <summary>
    /// These are assigned only in the unlicensed branch of Construir, so they stay null while a
    /// licence is shown. Activar can only be reached from the button that branch creates.
    /// </summary>
    private TextBox tbEmail = null!, tbCodigo = null!;
    private TextBlock lbEstado = null!;
    private Button btActivar = null!;

    public VentanaLicencia()
    {
        Title = Idioma.T("lic.titulo");
        Width = 640; MinWidth = 520;
        // The width is fixed and the height follows the content, so each rebuild resizes the
        // window vertically to fit the new controls.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Tema.B(Tema.Fondo);
        Icon = App.IconoVentana;

        pila = new StackPanel { Spacing = 6 };
        var b = Tema.Tarjeta_(pila, 10, new Thickness(24, 20));
        b.Margin = new Thickness(24, 20);
        Content = b;

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
        Construir();
    }

    /// <summary>Fija el contenido según el estado (licencia o no).</summary>
    private void Construir()
    {
        // Clearing first lets Construir run again after a state change without duplicating
        // controls.
        pila.Children.Clear();
        pila.Children.Add(new TextBlock
        {
            Text = Idioma.T("lic.titulo"), FontSize = 24, FontWeight = FontWeight.Bold,
            Foreground = Tema.B(Tema.Texto), Margin = new Thickness(0, 0, 0, 4)
        });

        var lic = Licencia.Actual;
        if (lic != null)
        {
            pila.Children.Add(Tema.Parrafo(Idioma.T("lic.activada"), 14, null, true));
            pila.Children.Add(Tema.Parrafo(
                Idioma.T("lic.activada.desde", lic.ActivadaEn.ToString("d"), lic.Email),
                14, Tema.TextoSuave));
            // Ocultar keeps the first 10 characters and replaces the rest with the same number of
            // bullets. A 28-character code in the placeholder format shows 10 characters and 18
            // bullets. A code of 10 characters or fewer is shown whole.
            pila.Children.Add(Con(Tema.Parrafo(Idioma.T("lic.codigo") + ": " + Ocultar(lic.Codigo), 14, Tema.TextoSuave),
                t => t.FontFamily = Tema.Mono));
            pila.Children.Add(Tema.Parrafo(Idioma.T("lic.equipo", Equipo.Nombre), 14, Tema.TextoSuave));
            pila.Children.Add(Tema.Parrafo(Idioma.T("lic.equipos", 3), 12, Tema.TextoSuave));
            var liberar = Tema.Peligroso(Idioma.T("lic.liberar"), async () => await Liberar());
            var cerrar = Tema.Secundario(Idioma.T("cerrar"), Close);
            foreach (var x in new[] { liberar, cerrar }) { x.Width = 180; x.Height = 38; }
            pila.Children.Add(Con(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) },
                s => { s.Children.Add(liberar); s.Children.Add(cerrar); }));
            // Returning here keeps the activation form from being built while a licence exists.
            return;
        }

        pila.Children.Add(Tema.Parrafo(Idioma.T("lic.intro"), 14, Tema.TextoSuave));
        pila.Children.Add(Con(Tema.Etiqueta(Idioma.T("lic.email")),
            l => l.Margin = new Thickness(0, 14, 0, 2)));
        tbEmail = Tema.Caja(placeholder: "nombre@correo.com");
        pila.Children.Add(tbEmail);
        pila.Children.Add(Con(Tema.Etiqueta(Idioma.T("lic.codigo")),
            l => l.Margin = new Thickness(0, 12, 0, 2)));
        tbCodigo = Tema.Caja(placeholder: "MOLD-XXXXX-XXXXX-XXXXX-XXXXX");
        tbCodigo.FontFamily = Tema.Mono;
        // Los códigos van en mayúsculas. Se normaliza al teclear.
        tbCodigo.TextChanged += (_, _) =>
        {
            var t = tbCodigo.Text ?? "";
            var u = t.ToUpperInvariant();
            // Replacing Text moves the caret, so its position is saved and restored. The
            // reassignment fires TextChanged again, but t then equals u, so the handler stops.
            if (t != u) { var c = tbCodigo.CaretIndex; tbCodigo.Text = u; tbCodigo.CaretIndex = c; }
        };
        pila.Children.Add(tbCodigo);
        lbEstado = new TextBlock { Foreground = Tema.B(Tema.Peligro), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0) };
        pila.Children.Add(lbEstado);

        btActivar = Tema.Primario(Idioma.T("lic.activar"), async () => await Activar());
        // IsDefault lets Enter submit the form.
        btActivar.IsDefault = true;
        pila.Children.Add(Con(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) },
            s =>
            {
                s.Children.Add(btActivar);
                s.Children.Add(Tema.Secundario(Idioma.T("lic.comprar"),
                    () => Plataforma.Abrir("https://sitio-producto.example/#precio")));
                s.Children.Add(Tema.Secundario(Idioma.T("cerrar"), Close));
                // Gives the same size to the three buttons just added.
                foreach (var x in s.Children.OfType<Button>()) { x.Width = 160; x.Height = 38; }
            }));
        var olvido = new Button
        {
            Content = Idioma.T("lic.recuperar"), FontSize = 12, Foreground = Tema.B(Tema.Acento2),
            Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(0)
        };
        olvido.Classes.Add("enlace");
        olvido.Click += (_, _) => Plataforma.Abrir("https://sitio-producto.example/licencia.php");
        pila.Children.Add(olvido);
        pila.Children.Add(Tema.Parrafo(Idioma.T("lic.equipos", 3), 12, Tema.TextoSuave));

        Opened += (_, _) => tbEmail.Focus();
    }

    /// <summary>Llama a la activación e informa del resultado.</summary>
    private async Task Activar()
    {
        lbEstado.Foreground = Tema.B(Tema.TextoSuave);
        lbEstado.Text = Idioma.T("lic.conectando");
        // Disabling the button blocks a second request while the first is running. The finally
        // block enables it again whatever the outcome.
        btActivar.IsEnabled = false;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
        try
        {
            await Licencia.ActivarAsync(tbEmail.Text ?? "", tbCodigo.Text ?? "");
            Cambio = true;
            await Dialogos.Mensaje(this, Idioma.T("lic.titulo"), Idioma.T("lic.ok"), TipoMensaje.Info);
            // Rebuilding switches to the licensed view and removes the old form controls,
            // btActivar included, from the panel.
            Construir();
        }
        catch (ErrorLicencia ex)
        {
            // Only ErrorLicencia is turned into a message in lbEstado. Any other exception still
            // propagates after the finally block runs.
            lbEstado.Foreground = Tema.B(Tema.Peligro);
            lbEstado.Text = Licencia.MensajeError(ex);
        }
        finally
        {
            Cursor = Avalonia.Input.Cursor.Default;
            btActivar.IsEnabled = true;
        }
    }

    /// <summary>Libera el equipo y vuelve al estado sin licencia.</summary>
    private async Task Liberar()
    {
        if (!await Dialogos.Confirmar(this, Idioma.T("lic.liberar"), Idioma.T("lic.liberar.confirmar"),
                null, null, peligroso: true)) return;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
        // If LiberarAsync throws, the cursor is restored, but Cambio, the message and the rebuild
        // are all skipped.
        try { await Licencia.LiberarAsync(); }
        finally { Cursor = Avalonia.Input.Cursor.Default; }
        Cambio = true;
        await Dialogos.Mensaje(this, Idioma.T("lic.titulo"), Idioma.T("lic.liberada"), TipoMensaje.Info);
        Construir();
    }

    /// <summary>Oculta la parte final de un código al mostrarlo.</summary>
    private static string Ocultar(string codigo)
        => codigo.Length <= 10 ? codigo : codigo[..10] + new string('•', codigo.Length - 10);

    /// <summary>Aplica un ajuste a un control y lo devuelve.</summary>
    private static T Con<T>(T c, Action<T> ajuste) where T : Control
    {
        // The action runs before the control is returned, so a caller can create, configure and
        // add a control in one expression.
        ajuste(c);
        return c;
    }
}
