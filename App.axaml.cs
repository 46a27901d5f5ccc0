using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Solvivan
{
    /// <summary>
    /// Clase App de Solvivan — aplicación Avalonia cross-platform.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// A compile-time constant marking the store build.
        /// </summary>
        public const bool Tienda = false;

        /// <summary>
        /// Icono de la ventana cargado una sola vez en memoria.
        /// </summary>
        public static WindowIcon? IconoVentana { get; private set; }

        /// <summary>
        /// Logotipo de Solvivan (Bitmap original).
        /// </summary>
        public static Bitmap? Logo { get; private set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Cargar el logo como Bitmap y como WindowIcon (para el icono de la ventana)
            try
            {
                // If the asset is missing or fails to decode, Logo and IconoVentana stay null, so
                // every reader must allow for null.
                using var s   = AssetLoader.Open(new Uri("avares://Solvivan/Recursos/logo.png"));
                Logo          = new Bitmap(s);
                // The icon reuses the decoded Logo rather than reading the file twice.
                IconoVentana  = new WindowIcon(Logo);
            }
            catch { }

            // A main window is created only under the classic desktop lifetime; any other lifetime
            // gets none.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            {
                d.MainWindow = new VentanaPrincipal(Program.Seccion, Program.Destino);
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
