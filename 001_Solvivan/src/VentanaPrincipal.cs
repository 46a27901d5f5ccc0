using Avalonia.Controls;

namespace Solvivan;

public sealed partial class VentanaPrincipal : Window
{
    public VentanaPrincipal(int seccion, string? destino)
    {
    }
}
