/*
 * Covers the data rules beneath the commands: how configured paths expand, what Config.Cargar
 * falls back to, and how options are masked without a licence. It also covers how a Marcador
 * survives a save and read, how register lines split on quoted semicolons, and how a project's
 * deadline is picked. Tests that touch files use an Entorno; the Partir and PlazoDe tests need
 * none.
 */
using Xunit;

namespace Solvivan.Tests;

/// <summary>Las reglas de los datos en que se apoyan las órdenes: config, marcador, registro y plazos.</summary>
public class DatosTests
{
    [Fact]
    public void Expandir_VariablesTildeYRutasRelativasAlPrograma()
    {
        // The variable is set for the whole process, so %SOLVIVAN_PRUEBA% expands to "/datos".
        Environment.SetEnvironmentVariable("SOLVIVAN_PRUEBA", "/datos");
        var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A blank value expands to an empty string.
        Assert.Equal("", Config.Expandir("  "));
        Assert.Equal(Path.GetFullPath("/datos/x"), Config.Expandir("%SOLVIVAN_PRUEBA%/x"));
        Assert.Equal(Path.GetFullPath(Path.Combine(casa, "Proyectos")), Config.Expandir("~/Proyectos"));
        // A bare relative name resolves against the program folder, not the current directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Plantillas"), Config.Expandir("Plantillas"));
    }

    [Fact]
    public void Config_SinFicheroOIlegible_DaLosValoresDeFabrica()
    {
        using var e = new Entorno();
        // Malformed JSON gives the factory defaults instead of throwing. Deleting the file below
        // gives them too.
        File.WriteAllText(Config.Fichero, "{ esto no es json");
        var c = Config.Cargar();
        Assert.Equal("Plantillas", c.Plantillas);
        Assert.Equal(7, c.Opciones.DiasAviso);
        File.Delete(Config.Fichero);
        Assert.Equal("auto", Config.Cargar().Idioma);
    }

    [Fact]
    public void OpcionesEfectivas_SinLicenciaApaganLasPro()
    {
        using var e = new Entorno();
        var c = new Config { Opciones = new() { MarcasConFormato = true, EstadoExpedientes = true, AltaMasiva = true, Atajos = true, ModoOscuro = true } };
        var libre = c.OpcionesEfectivas;
        Assert.False(libre.MarcasConFormato || libre.EstadoExpedientes || libre.AltaMasiva);
        // Atajos and ModoOscuro stay on without a licence; only the pro options are masked.
        Assert.True(libre.Atajos && libre.ModoOscuro);
        Assert.True(c.Opciones.MarcasConFormato);   // lo guardado no se pierde
        e.Pro();
        Assert.True(c.OpcionesEfectivas.MarcasConFormato && c.OpcionesEfectivas.AltaMasiva);
    }

    [Fact]
    public void Marcador_IdaYVueltaConFaseEHistorial()
    {
        using var e = new Entorno();
        Assert.Null(Marcador.Leer(e.Destino));
        var m = new Marcador { Plantilla = "Convenio", Numero = "26.01", Campos = { ["Número de Lote"] = "3" } };
        m.CambiarFase("Firma");
        m.Guardar(e.Destino);
        // A second save adds no history entry: Single below needs exactly the one from
        // CambiarFase.
        m.Guardar();    // otra vez encima del fichero oculto
        var leido = Marcador.Leer(e.Destino)!;
        Assert.Equal(e.Destino, leido.Ruta);
        Assert.Equal("Firma", leido.Fase);
        Assert.Contains("Firma", Assert.Single(leido.Historial));
        // Normalizados lowercases keys and drops accents ("Número de Lote" becomes "numero de
        // lote"), and adds Numero under "numero".
        Assert.Equal("3", leido.Normalizados()["numero de lote"]);
        Assert.Equal("26.01", leido.Normalizados()["numero"]);
        // An unreadable marker reads as null, the same as a missing one.
        File.WriteAllText(Path.Combine(e.Destino, Marcador.NombreFichero), "roto");
        Assert.Null(Marcador.Leer(e.Destino));
    }

    /// <summary>
    /// The second case keeps a quoted semicolon inside its cell and turns doubled quotes into one.
    /// Its trailing separator yields a final empty cell.
    /// </summary>
    [Theory]
    [InlineData("a;b;c", new[] { "a", "b", "c" })]
    [InlineData("\"x;y\";\"di \"\"hola\"\"\";", new[] { "x;y", "di \"hola\"", "" })]
    public void Partir_RespetaLasComillas(string linea, string[] celdas) =>
        Assert.Equal(celdas, Registro.Partir(linea, ';'));

    [Fact]
    public void Registro_ApuntaYLeeRecientesConComillas()
    {
        using var e = new Entorno();
        Registro.Apuntar("Convenio", "26.01", "Uno", "/a");
        Registro.Apuntar("Convenio", null, "Dos; con punto y coma", "/b");
        var r = Registro.Recientes();
        // Recientes lists the newest first. A null number comes back as "".
        Assert.Equal(["Dos; con punto y coma", "Uno"], r.Select(a => a.Nombre));
        Assert.Equal("", r[0].Numero);
    }

    [Fact]
    public void PlazoDe_ElMasCercanoSalvoEnLaUltimaFase()
    {
        var p = new Plantilla
        {
            Fases = ["Inicio", "Cerrado"],
            Campos = [new Campo { Id = "Entrega", Plazo = true }, new Campo { Id = "Fin", Plazo = true }, new Campo { Id = "Firma" }],
        };
        var hoy = DateTime.Today;
        // Both ISO and dd/MM/yyyy dates are parsed. Fin at -3 wins over Entrega at +10, while
        // Firma at -9 is ignored because it is not a Plazo field.
        var m = new Marcador { Fase = "Inicio", Campos = { ["Entrega"] = hoy.AddDays(10).ToString("yyyy-MM-dd"),
            ["Fin"] = hoy.AddDays(-3).ToString("dd/MM/yyyy"), ["Firma"] = hoy.AddDays(-9).ToString("yyyy-MM-dd") } };
        var plazo = Plazos.PlazoDe(p, m)!.Value;
        Assert.Equal(("Fin", -3), (plazo.etiqueta, plazo.dias));
        Assert.Equal("vencido hace 3 días", Plazos.Texto(plazo.dias));
        Assert.Null(Plazos.PlazoDe(p, null));
        m.Fase = "Cerrado";
        // In the last phase, here "Cerrado", no deadline is reported.
        Assert.Null(Plazos.PlazoDe(p, m));
    }
}
