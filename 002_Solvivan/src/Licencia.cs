namespace Solvivan;

public sealed class ErrorLicencia(string codigo) : Exception(codigo)
{
    public string Codigo { get; } = codigo;
}

public static class Equipo
{
    public static string Nombre => Environment.MachineName;
}

public sealed class DatosLicencia
{
    public string Email { get; set; } = "";
    public string Codigo { get; set; } = "";
    public DateTime ActivadaEn { get; set; }
}

public static class Licencia
{
    public static string Carpeta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvivan");
    public static DatosLicencia? Actual { get; private set; }
    public static bool Activa => Actual != null;
    public static string VersionApp() => typeof(Licencia).Assembly.GetName().Version?.ToString(3) ?? "";
    public static void Cargar() { }
    public static Task ActivarAsync(string email, string codigo) => throw new ErrorLicencia("red");
    public static Task LiberarAsync() => Task.CompletedTask;
    public static string MensajeError(ErrorLicencia e) => Idioma.T("lic.err." + e.Codigo);
}
