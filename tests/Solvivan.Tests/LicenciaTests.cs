/*
 * Exercises licence activation against a fake HTTP server on loopback, and the loading of the
 * stored licence file. Servidor answers each request with a settable body, counts the requests and
 * keeps the last body. Resguardo snapshots licencia.json, then puts it back and reloads it.
 * Failures come out as ErrorLicencia codes: formato before any request, the server's own code,
 * servidor for an unreadable reply, firma for a bad signature and red when nothing answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Solvivan.Tests;

public class LicenciaTests
{
    /// <summary>Un servidor de licencias de mentira en 127.0.0.1, en un puerto libre.</summary>
    private sealed class Servidor : IDisposable
    {
        private readonly HttpListener oyente = new();
        public string Url { get; }
        /// <summary>
        /// Incremented on the listener loop with Interlocked and read from the test thread.
        /// </summary>
        public int Peticiones;
        public string Ultima = "";
        /// <summary>
        /// The default body makes every activation end as a no_existe rejection.
        /// </summary>
        public string Respuesta = "{\"error\":\"no_existe\"}";

        public Servidor()
        {
            // Port 0 lets the OS pick a free port. The TcpListener is only used to find that port,
            // and it is stopped so that HttpListener can bind it.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/licencia/";
            t.Stop();
            oyente.Prefixes.Add(Url);
            oyente.Start();
            // The loop runs in the background until Dispose closes the listener. The pending
            // GetContextAsync then throws, and the empty catch ends the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var c = await oyente.GetContextAsync();
                        // The body is stored before the reply is sent, so once ActivarAsync has
                        // returned the test can read it.
                        Ultima = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                        Interlocked.Increment(ref Peticiones);
                        // Any body that contains "error" is answered with 404, and any other body
                        // with 200.
                        c.Response.StatusCode = Respuesta.Contains("\"error\"") ? 404 : 200;
                        await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Respuesta));
                        c.Response.Close();
                    }
                }
                catch { }   // closed
            });
        }

        public void Dispose() => oyente.Close();
    }

    /// <summary>Guarda la licencia.json que haya en Licencia.Carpeta y la devuelve al terminar.</summary>
    private sealed class Resguardo : IDisposable
    {
        private readonly byte[]? copia = File.Exists(Licencia.Fichero) ? File.ReadAllBytes(Licencia.Fichero) : null;

        public void Dispose()
        {
            if (copia is not null) File.WriteAllBytes(Licencia.Fichero, copia);
            else if (File.Exists(Licencia.Fichero)) File.Delete(Licencia.Fichero);
            // Reloading makes Licencia.Actual match the restored file rather than the last file a
            // test wrote.
            Licencia.Cargar();
        }
    }

    private static async Task<string> Codigo(string email, string codigo)
    {
        // Bounded: a hang fails the test instead of stalling the run.
        var e = await Assert.ThrowsAsync<ErrorLicencia>(() =>
            Licencia.ActivarAsync(email, codigo).WaitAsync(TimeSpan.FromSeconds(20)));
        return e.Codigo;
    }

    [Fact]
    public async Task Activar_FormatoRechazoFirmaYRed()
    {
        using var e = new Entorno();
        using var r = new Resguardo();
        // Kept so the end of the test can check that no failed activation replaced the current
        // licence.
        var antes = Licencia.Actual;
        string url;
        using (var s = new Servidor())
        {
            url = s.Url;
            // Rewrites the config that Entorno saved, so activation talks to this fake server.
            new Config { Plantillas = e.Plantillas, Idioma = "es", ServidorLicencias = url }.Guardar();

            Assert.Equal("formato", await Codigo("a@b.c", "MAL"));
            Assert.Equal("formato", await Codigo("  ", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"));
            Assert.Equal("formato", await Codigo("a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDD-"));
            Assert.Equal(1, await Task.Run(() => Cli.Ejecutar(["--activar", "a@b.c", "MAL"]), TestContext.Current.CancellationToken)
                .WaitAsync(TimeSpan.FromSeconds(20)));
            // The three malformed inputs and the command-line run were all rejected locally, so
            // the server saw no request.
            Assert.Equal(0, s.Peticiones);

            // Email and code are trimmed and the code is upper-cased before sending. The body is
            // JSON with codigo, email, and equipo from Plataforma.Actual.IdEquipo.
            Assert.Equal("no_existe", await Codigo(" a@b.c ", " mold-aaaaa-bbbbb-ccccc-ddddd "));
            Assert.Equal(1, s.Peticiones);
            using (var j = JsonDocument.Parse(s.Ultima))
            {
                Assert.Equal("MOLD-AAAAA-BBBBB-CCCCC-DDDDD", j.RootElement.GetProperty("codigo").GetString());
                Assert.Equal("a@b.c", j.RootElement.GetProperty("email").GetString());
                Assert.Equal(Plataforma.Actual.IdEquipo(), j.RootElement.GetProperty("equipo").GetString());
            }
            Assert.Equal(1, await Task.Run(() => Cli.Ejecutar(["--activar", "a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"]), TestContext.Current.CancellationToken)
                .WaitAsync(TimeSpan.FromSeconds(20)));

            s.Respuesta = "{\"error\":\"sin_equipos\",\"equipos\":5}";
            var err = await Assert.ThrowsAsync<ErrorLicencia>(() => Licencia.ActivarAsync("a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"));
            Assert.Equal(("sin_equipos", 5), (err.Codigo, err.Equipos));

            // The body has no "error", so this is a 200 reply that is not JSON, which gives
            // servidor.
            s.Respuesta = "no es json";
            Assert.Equal("servidor", await Codigo("a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"));

            // A licence for this computer that the server's key did not sign.
            s.Respuesta = JsonSerializer.Serialize(new { licencia = Firmada(Plataforma.Actual.IdEquipo()) }, Config.Json);
            Assert.Equal("firma", await Codigo("a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"));
        }
        // Nothing listens there any more.
        Assert.Equal("red", await Codigo("a@b.c", "MOLD-AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Same(antes, Licencia.Actual);
    }

    /// <summary>Una licencia firmada con una clave cualquiera, que no es la del servidor.</summary>
    private static DatosLicencia Firmada(string equipo)
    {
        // Signs TextoFirmado as UTF-8 with SHA-256 and a fresh P-256 key that is then discarded,
        // so the signature fails the program's check, as the firma case expects.
        var d = new DatosLicencia { Email = "a@b.c", Codigo = "MOLD-AAAAA-BBBBB-CCCCC-DDDDD", ActivadaEn = DateTime.UtcNow, Equipo = equipo };
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        d.Firma = Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(d.TextoFirmado()), HashAlgorithmName.SHA256));
        return d;
    }

    [Fact]
    public void Cargar_RechazaLoQueNoEstaFirmadoOEsDeOtroEquipo()
    {
        using var r = new Resguardo();
        Directory.CreateDirectory(Licencia.Carpeta);
        var propia = Firmada(Plataforma.Actual.IdEquipo());
        var sinFirma = Firmada(Plataforma.Actual.IdEquipo());
        sinFirma.Firma = "";
        var cambiada = Firmada(Plataforma.Actual.IdEquipo());
        cambiada.Email = "otro@b.c";
        var basura = Firmada(Plataforma.Actual.IdEquipo());
        basura.Firma = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        var ajena = Firmada("otro-equipo");
        // Each variant is written and loaded in turn, and every one must leave Actual null and
        // Activa false. That includes propia, signed by the discarded key, along with the changed
        // email, the empty and random signatures, the other computer, broken JSON and an empty
        // file.
        foreach (var texto in new[] { propia, sinFirma, cambiada, basura, ajena }
                     .Select(d => JsonSerializer.Serialize(d, Config.Json)).Append("{ roto").Append(""))
        {
            File.WriteAllText(Licencia.Fichero, texto);
            Licencia.Cargar();
            Assert.Null(Licencia.Actual);
            Assert.False(Licencia.Activa);
        }
    }

    [Fact]
    public void MensajeError_TextosDeLicErr()
    {
        using var e = new Entorno();
        // An unknown code such as raro falls back to the servidor text, and sin_equipos puts its
        // count into the message.
        Assert.Equal(Idioma.T("lic.err.no_existe"), Licencia.MensajeError(new ErrorLicencia("no_existe")));
        Assert.StartsWith("Ese código no existe", Licencia.MensajeError(new ErrorLicencia("no_existe")));
        Assert.Contains("en 4 equipos", Licencia.MensajeError(new ErrorLicencia("sin_equipos", 4)));
        Assert.Equal(Idioma.T("lic.err.servidor"), Licencia.MensajeError(new ErrorLicencia("raro")));
        Assert.Equal(Idioma.T("lic.err.red"), Licencia.MensajeError(new ErrorLicencia("red")));
    }
}
