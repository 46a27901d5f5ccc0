using Avalonia.Controls;

namespace Solvivan;

public sealed partial class VentanaPrincipal
{
    private Plantilla? PlantillaElegida => plantillas.FirstOrDefault();
    private Control SeccionCrear() => new TextBlock { Text = "Crear" };
    private Task CrearAsync() => Task.CompletedTask;
    private void LimpiarFormulario() { }
}
