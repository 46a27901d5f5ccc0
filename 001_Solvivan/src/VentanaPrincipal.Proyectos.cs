using Avalonia.Controls;

namespace Solvivan;

public sealed partial class VentanaPrincipal
{
    private Control SeccionProyectos() => new TextBlock { Text = "Proyectos" };
}
