/*
 * Runs Cli.Ejecutar with argument lists as a user would type them and checks the exit code, the
 * captured console text and what is left on disk: the project folder and its filled files, the
 * marker and the register. Success gives 0, bad arguments give 2, and a run that meets its own
 * earlier folder without --si-existe gives 1. Each test builds a fresh Entorno plus the Convenio
 * template. Several tests call Correr more than once, so later calls see the folders made by
 * earlier ones.
 */
using Xunit;

namespace Solvivan.Tests;

/// <summary>Las órdenes de la línea de comandos, como las escribe quien las usa.</summary>
public class CliTests
{
    /// <summary>
    /// Swaps Console.Out and Console.Error for string writers so the output can be asserted. Tuple
    /// elements are evaluated left to right, so Ejecutar finishes before the writers are read. The
    /// finally block restores the real streams even if Ejecutar throws.
    /// </summary>
    private static (int codigo, string salida, string errores) Correr(params string[] args)
    {
        var (antes, antesErr) = (Console.Out, Console.Error);
        var (salida, errores) = (new StringWriter(), new StringWriter());
        Console.SetOut(salida); Console.SetError(errores);
        try { return (Cli.Ejecutar(args), salida.ToString(), errores.ToString()); }
        finally { Console.SetOut(antes); Console.SetError(antesErr); }
    }

    /// <summary>
    /// Entidad is required and Nombre is optional. Single braces mark names in paths and double
    /// braces mark file content. The pattern gives folders such as "26.01 ACME".
    /// </summary>
    private static Plantilla Convenio(Entorno e) => e.Plantilla("Convenio",
        [new Campo { Id = "Entidad", Obligatorio = true }, new Campo { Id = "Nombre" }],
        new() { ["Docs {Entidad}/Carta {Nombre}.txt"] = "Con {{Entidad}}: {{Nombre}} ({{Numero}})" },
        "{Numero} {Entidad}");

    [Fact]
    public void Ayuda_ImprimeElUsoYSaleConCero()
    {
        using var e = new Entorno();
        var (codigo, salida, _) = Correr("--ayuda");
        Assert.Equal(0, codigo);
        Assert.Contains("--plantilla NOMBRE", salida);
    }

    [Fact]
    public void Listar_MuestraLasPlantillasConSusCampos()
    {
        using var e = new Entorno();
        Convenio(e);
        var (codigo, salida, _) = Correr("--listar");
        Assert.Equal(0, codigo);
        Assert.Contains("Convenio", salida);
        Assert.Contains("Entidad (obligatorio)", salida);
    }

    [Fact]
    public void Plantilla_CreaElProyectoNumeradoRellenoYApuntado()
    {
        using var e = new Entorno();
        // An existing "26.07" folder makes the new project take 26.08, as the assertions below
        // expect.
        Directory.CreateDirectory(Path.Combine(e.Destino, "26.07 Antiguo"));
        var legado = System.Text.Encoding.Latin1;   // un texto guardado en la página de códigos de Windows
        // The template text is stored as Latin1, and the assertion on its bytes shows the filled
        // copy keeps that encoding. The lowercase "convenio" below shows template names match
        // regardless of case.
        File.WriteAllBytes(Path.Combine(Convenio(e).Arbol, "Señas.txt"), legado.GetBytes("Señas de {{Entidad}}"));
        var (codigo, salida, _) = Correr("--plantilla", "convenio", "--campo", "Entidad=ACME", "--campo", "Nombre=Obra", "--sin-abrir");
        Assert.Equal(0, codigo);
        var ruta = Path.Combine(e.Destino, "26.08 ACME");
        Assert.Contains(ruta, salida);
        Assert.Equal("Con ACME: Obra (26.08)", File.ReadAllText(Path.Combine(ruta, "Docs ACME", "Carta Obra.txt")));
        Assert.Equal(legado.GetBytes("Señas de ACME"), File.ReadAllBytes(Path.Combine(ruta, "Señas.txt")));
        Assert.Equal("ACME", Marcador.Leer(ruta)!.Campos["Entidad"]);
        Assert.Equal(ruta, Assert.Single(Registro.Recientes()).Ruta);
    }

    [Fact]
    public void Plantilla_ConNotaObsidian_EscribeLosCamposComoYaml()
    {
        using var e = new Entorno();
        // OpcionesEfectivas switches some options off without a licence (see DatosTests), so this
        // run is given one first.
        e.Pro();
        var cfg = Config.Cargar();
        cfg.Opciones = new Opciones { NotaObsidian = true, CarpetaNotas = Path.Combine(e.Raiz, "Notas") };
        cfg.Guardar();
        Convenio(e);
        var (codigo, salida, _) = Correr("--plantilla", "Convenio", "--campo", "Entidad=ACME", "--campo", @"Nombre=C:\Obras\Nueva", "--sin-abrir");
        Assert.Equal(0, codigo);
        var nota = Path.Combine(e.Raiz, "Notas", "26.01 ACME.md");
        Assert.Contains("nota: " + nota, salida);
        // The YAML key is the field id in lowercase.
        Assert.Contains(@"nombre: ""C:\\Obras\\Nueva""", File.ReadAllLines(nota));   // la barra doblada, o YAML la lee como escape
    }

    [Theory]
    [InlineData("--campo", "Nombre=x")]            // falta el obligatorio
    [InlineData("--campo", "SinIgual")]            // --campo sin '='
    [InlineData("--si-existe", "nada")]
    [InlineData("--numero")]                       // falta el valor
    public void Plantilla_ArgumentosMalos_SalenConDos(params string[] resto)
    {
        using var e = new Entorno();
        Convenio(e);
        // No folder may exist afterwards, so each bad argument is rejected before anything is
        // written.
        var (codigo, _, errores) = Correr(["--plantilla", "Convenio", "--sin-abrir", .. resto]);
        Assert.Equal(2, codigo);
        Assert.NotEmpty(errores);
        Assert.Empty(Directory.GetDirectories(e.Destino));
    }

    [Theory]
    [InlineData(null, 1, "viejo")]
    [InlineData("completar", 0, "viejo")]
    [InlineData("sustituir", 0, "Con ACME: Obra (1)")]
    [InlineData("otro", 0, "viejo")]
    public void SiExiste_DecideQueHacerConLaCarpetaQueYaEsta(string? siExiste, int esperado, string carta)
    {
        using var e = new Entorno();
        var p = Convenio(e);
        // Without {Numero} in the pattern, the second run targets the same "ACME" folder as the
        // first. --numero 1 fixes the "(1)" in the content.
        p.Categoria = ""; p.Patron = "{Entidad}"; p.Guardar();
        string[] args = ["--plantilla", "Convenio", "--campo", "Entidad=ACME", "--campo", "Nombre=Obra", "--numero", "1", "--sin-abrir"];
        Assert.Equal(0, Correr(args).codigo);
        var fichero = Path.Combine(e.Destino, "ACME", "Docs ACME", "Carta Obra.txt");
        File.WriteAllText(fichero, "viejo");
        // With no option the run exits 1 and keeps the edited file. "completar" keeps it too,
        // "sustituir" rewrites it, and only "otro" makes "ACME (2)".
        var (codigo, _, _) = Correr(siExiste is null ? args : [.. args, "--si-existe", siExiste]);
        Assert.Equal(esperado, codigo);
        Assert.Equal(carta, File.ReadAllText(fichero));
        Assert.Equal(siExiste == "otro", Directory.Exists(Path.Combine(e.Destino, "ACME (2)")));
    }

    [Fact]
    public void Actualizar_CambiaLosDatosRenombraYRegenera()
    {
        using var e = new Entorno();
        Convenio(e);
        Correr("--plantilla", "Convenio", "--campo", "Entidad=ACME", "--campo", "Nombre=Obra", "--sin-abrir");
        // The folder is renamed to "26.01 Beta", keeping its number, and the letter is rebuilt
        // under "Docs Beta" with the stored Nombre.
        var (codigo, salida, _) = Correr("--actualizar", Path.Combine(e.Destino, "26.01 ACME"), "--campo", "Entidad=Beta");
        Assert.Equal(0, codigo);
        var ruta = Path.Combine(e.Destino, "26.01 Beta");
        Assert.Contains(ruta, salida);
        Assert.Equal("Con Beta: Obra (26.01)", File.ReadAllText(Path.Combine(ruta, "Docs Beta", "Carta Obra.txt")));
        Assert.Equal("Beta", Marcador.Leer(ruta)!.Campos["Entidad"]);
    }

    [Fact]
    public void Rellenar_CopiaElDocumentoSueltoAlProyectoConSusDatos()
    {
        using var e = new Entorno();
        Convenio(e);
        Correr("--plantilla", "Convenio", "--campo", "Entidad=ACME", "--sin-abrir");
        // The loose file's own name holds a mark, filled when it is copied in.
        var suelto = Path.Combine(e.Raiz, "Acta {Entidad}.txt");
        File.WriteAllText(suelto, "Acta de {{Entidad}}, {{Numero}}");
        var ruta = Path.Combine(e.Destino, "26.01 ACME");
        var (codigo, _, _) = Correr("--rellenar", suelto, "--expediente", ruta);
        Assert.Equal(0, codigo);
        Assert.Equal("Acta de ACME, 26.01", File.ReadAllText(Path.Combine(ruta, "Acta ACME.txt")));
        // Without --expediente there is no target project, so the command exits 2.
        Assert.Equal(2, Correr("--rellenar", suelto).codigo);
    }
}
