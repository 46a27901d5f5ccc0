using Avalonia.Controls;

namespace Solvivan;

public sealed partial class VentanaPrincipal
{
    private Control SeccionPlantillas() => new TextBlock { Text = "Plantillas" };
}
