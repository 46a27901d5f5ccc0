/*
 * Builds a read-only window that lists, for one template, every placeholder the user can write and
 * what each one yields. The rows are grouped as the template's own fields, system values, output
 * file-name patterns and, when calculated fields are enabled, formula functions. The options
 * decide which rows appear. Double-tapping a row or pressing the copy button puts the selected
 * placeholder on the clipboard through the shared Copiar method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Solvivan;

public sealed class VentanaMarcas : Window
{
    /// <summary>
    /// One grid row. Heading rows carry the translated group title in Marca, leave Que empty and
    /// are styled differently and never copied.
    /// </summary>
    private sealed class Fila
    {
        public string Grupo { get; init; } = "";
        public string Marca { get; init; } = "";
        public string Que { get; init; } = "";
        public bool Cabecera { get; init; }
    }

    public VentanaMarcas(Plantilla p, Opciones op)
    {
        Title = Idioma.T("marcas.titulo", p.Nombre);
        Width = 720; Height = 640; MinWidth = 560; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Tema.B(Tema.Fondo);
        Icon = App.IconoVentana;

        var filas = new List<Fila>();
        void Grupo(string clave) => filas.Add(new Fila { Marca = Idioma.T(clave), Cabecera = true });
        void Fila(string marca, string que) => filas.Add(new Fila { Marca = marca, Que = que });

        // --- Tus campos ------------------------------------------------------
        Grupo("marcas.g.campos");
        foreach (Campo c in p.Campos)
        {
            bool f = !string.IsNullOrWhiteSpace(c.Formula) && op.CamposCalculados;
            // The doubled braces in the interpolation produce literal braces, so a field with Id
            // "Cliente" shows as {{Cliente}}. The formula is appended only when calculated fields
            // are on, and the type only when it is not plain text.
            Fila($"{{{{{c.Id}}}}}", c.EtiquetaVisible + (f ? $"  = {c.Formula}" : "")
                                                     + (c.TipoNormalizado != "texto" ? $"  ({c.TipoNormalizado})" : ""));

            if (op.MarcasConFormato)
            {
                // With field types switched off every field is treated as text, so only the text
                // formats are offered.
                string tp = op.TiposDeCampo ? c.TipoNormalizado : "texto";
                if (tp is "importe" or "numero")
                {
                    Fila($"{{{{{c.Id}:cifra}}}}",        "12.345,50");
                    Fila($"{{{{{c.Id}:moneda}}}}",       "12.345,50 €");
                    Fila($"{{{{{c.Id}:letras}}}}",       "doce mil trescientos cuarenta y cinco con cincuenta céntimos");
                    Fila($"{{{{{c.Id}:letrasmayus}}}}",  "DOCE MIL TRESCIENTOS CUARENTA Y CINCO…");
                }
                else if (tp == "fecha")
                {
                    Fila($"{{{{{c.Id}:larga}}}}",  "8 de septiembre de 2026");
                    Fila($"{{{{{c.Id}:corta}}}}",  "08/09/2026");
                    Fila($"{{{{{c.Id}:ano}}}}", "2026");
                    Fila($"{{{{{c.Id}:mes}}}}",    "Septiembre");
                }
                else
                {
                    Fila($"{{{{{c.Id}:mayusculas}}}}", "TODO EN MAYÚSCULAS");
                    Fila($"{{{{{c.Id}:minusculas}}}}", "todo en minúsculas");
                    Fila($"{{{{{c.Id}:capital}}}}",    "Primera Letra De Cada Palabra");
                }
            }
        }

        // --- Fechas y datos del sistema --------------------------------------
        Grupo("marcas.g.fijas");
        Fila("{{Numero}}", Idioma.T("marcas.numero"));
        // Shows today's date in yyyy-MM-dd. When formats are on, it also shows the same date
        // rendered by Creador.Formatear in the current language as a sample of {{Fecha:larga}}.
        Fila("{{Fecha}}",  $"{DateTime.Now:yyyy-MM-dd}" + (op.MarcasConFormato ? $"   ·  {{{{Fecha:larga}}}} → {Creador.Formatear($"{DateTime.Now:yyyy-MM-dd}", "larga", Idioma.Actual)}" : ""));
        Fila("{{Año}}", $"{DateTime.Now.Year}");
        Fila("{{Usuario}}", Environment.UserName);
        Fila("{{Plantilla}}", p.Nombre);

        // --- Nombres de salida -----------------------------------------------
        Grupo("marcas.g.nombres");
        // Single braces here, unlike the doubled ones above, because file-name patterns use {Id}.
        // The first field's Id is used as the sample, for example {Cliente}, and "Campo" is used
        // when the template has no fields.
        Fila($"{{{p.Campos.FirstOrDefault()?.Id ?? "Campo"}}}", Idioma.T("marcas.nombres.simple"));
        if (op.MarcasConFormato)
            Fila($"{{{p.Campos.FirstOrDefault()?.Id ?? "Campo"},mayusculas}}", Idioma.T("marcas.nombres.formato"));
        if (op.TiposDeCampo)
        {
            Fila("{si Campo=Valor} Fichero.docx", Idioma.T("marcas.nombres.si"));
            Fila("{no Campo=Valor} Fichero.docx", Idioma.T("marcas.nombres.no"));
        }

        // --- Funciones -------------------------------------------------------
        if (op.CamposCalculados)
        {
            Grupo("marcas.g.funciones");
            Fila("PBL * Anios",                     Idioma.T("marcas.f.aritmetica"));
            Fila("redondear(x, 2)",                 Idioma.T("marcas.f.redondear"));
            Fila("si(Tipo = simplificado, a, b)",   Idioma.T("marcas.f.si"));
            Fila("min(a, b)  max(a, b)  abs(x)",    Idioma.T("marcas.f.minmax"));
            Fila("unir('Servicio de ', Objeto)",    Idioma.T("marcas.f.unir"));
            Fila("mayusculas(x)  minusculas(x)  largo(x)  vacio(x)", Idioma.T("marcas.f.texto"));
        }

        var lista = new DataGrid
        {
            ItemsSource = filas,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        lista.Columns.Add(new DataGridTextColumn { Header = Idioma.T("marcas.marca"), Binding = new Avalonia.Data.Binding("Marca"), Width = new DataGridLength(300), FontFamily = Tema.Mono });
        lista.Columns.Add(new DataGridTextColumn { Header = Idioma.T("marcas.que"), Binding = new Avalonia.Data.Binding("Que"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Each branch sets weight, text colour and background, so a row that is reused for a
        // different item does not keep the previous item's heading style.
        lista.LoadingRow += (_, e) =>
        {
            if (e.Row.DataContext is Fila f)
            {
                e.Row.FontWeight = f.Cabecera ? FontWeight.Bold : FontWeight.Normal;
                e.Row.Foreground = Tema.B(f.Cabecera ? Tema.Acento : Tema.Texto);
                e.Row.Background = Tema.B(f.Cabecera ? Tema.Fondo : Tema.Tarjeta);
            }
        };
        // Double-tap copies whatever row is currently selected, using the same path as the copy
        // button.
        lista.DoubleTapped += async (_, _) => await Copiar(lista);

        var cuerpo = Tema.Tarjeta_(lista, 10, new Thickness(12));
        cuerpo.Margin = new Thickness(16, 12, 16, 8);

        var pie = new DockPanel { Margin = new Thickness(16, 12, 16, 12), Height = 40 };
        var copiar = Tema.Primario(Idioma.T("marcas.copiar"), async () => await Copiar(lista));
        var cerrar = Tema.Secundario(Idioma.T("cerrar"), Close);
        foreach (var b in new[] { copiar, cerrar }) { b.Width = 120; b.Height = 36; b.Margin = new Thickness(8, 0, 0, 0); }
        var botones = new StackPanel { Orientation = Orientation.Horizontal };
        botones.Children.Add(copiar); botones.Children.Add(cerrar);
        DockPanel.SetDock(botones, Dock.Right);
        pie.Children.Add(botones);
        // Added after the docked buttons, so the hint text fills the space to their left and wraps
        // if it is narrow.
        pie.Children.Add(new TextBlock { Text = Idioma.T("marcas.pista"), FontSize = Tema.Pequena, Foreground = Tema.B(Tema.TextoSuave), VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        DockPanel.SetDock(pie, Dock.Bottom);

        // The footer must come first so it docks at the bottom, and the card, as the last child,
        // fills the rest.
        Content = new DockPanel { Children = { pie, cuerpo } };

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private async Task Copiar(DataGrid lista)
    {
        // Nothing is copied when no row is selected or the selected row is a group heading.
        if (lista.SelectedItem is not Fila f || f.Cabecera) return;
        await Sistema.Copiar(lista, f.Marca);
        // The copied placeholder is confirmed through the window title rather than a separate
        // message.
        Title = Idioma.T("marcas.copiada", f.Marca);
    }
}
