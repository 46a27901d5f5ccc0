/*
 * Parses the command line and runs one console action: licence activation, help, listing
 * templates, updating an existing case folder, filling a loose file, or creating a new case folder
 * from a template. Correr loads the configuration, sets the language and loads the templates, then
 * reads every argument before acting. Only --activar and help act as soon as they are met. After
 * parsing, --listar wins over --actualizar, which wins over --rellenar; creation runs only when
 * none of these was given. Exit code 0 means success, 1 means the work failed, and 2 means missing
 * or bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solvivan;

/// <summary>
/// Modo sin ventanas: Solvivan desde la línea de órdenes.
/// </summary>
public static class Cli
{
    /// <summary>¿Las ordenes indican modo de consola en vez de abrir la ventana?</summary>
    public static bool EsCli(string[] args) =>
        args.Any(a => a is "--plantilla" or "--listar" or "--ayuda" or "--campo" or "-h" or "/?"
            or "--actualizar" or "--rellenar" or "--activar");


    /// <summary>
    /// Only ArgumentException is turned into exit code 2 here, which covers a missing option value,
    /// a bad --si-existe word and a malformed --campo. Any other exception that escapes Correr is
    /// not caught.
    /// </summary>
    public static int Ejecutar(string[] args)
    {
        try { return Correr(args); }
        catch (ArgumentException a) { Console.Error.WriteLine(a.Message); return 2; }
    }

    /// <summary>
    /// Activar Solvivan Pro en este equipo: correo y código del comprador.
    /// </summary>
    static int Activar(string email, string codigo)
    {
        try
        {
            // Waiting with GetAwaiter().GetResult() makes a failure surface as the original
            // ErrorLicencia rather than an AggregateException. Any other exception type passes on
            // to Ejecutar.
            Licencia.ActivarAsync(email, codigo).GetAwaiter().GetResult();
            Console.WriteLine(Idioma.T("lic.ok"));
            return 0;
        }
        catch (ErrorLicencia e)
        {
            Console.Error.WriteLine(Licencia.MensajeError(e));
            return 1;
        }
    }

    static int Correr(string[] args)
    {
        var cfg = Config.Cargar();
        Idioma.Elegir(cfg.Idioma);
        // Template warnings go to stderr and do not stop the run.
        var plantillas = Plantilla.CargarTodas(cfg.CarpetaPlantillas, out var avisos);
        foreach (var a in avisos)
            Console.Error.WriteLine("aviso: " + a);

        string? nombrePlantilla = null;
        string? numero = null;
        string? destino = null;
        bool abrir = true;
        bool listar = false;
        var siExiste = SiExiste.Error;
        string? actualizar = null;
        string? rellenar = null;
        string? expediente = null;
        // Ids are case-insensitive, so "--campo cliente=A --campo Cliente=B" leaves one entry
        // holding "B"; the last value wins.
        var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            // Valor moves the shared index i onto the value, so the loop does not read the value
            // again as an option. It throws when the option is the last argument.
            string Valor()
            {
                if (i + 1 >= args.Length) throw new ArgumentException("falta el valor de " + args[i]);
                return args[++i];
            }
            // Only the option name is lowercased; values keep their case.
            switch (args[i].ToLowerInvariant())
            {
                case "--plantilla": nombrePlantilla = Valor(); break;
                case "--numero": numero = Valor(); break;
                case "--destino": destino = Valor(); break;
                case "--sin-abrir": abrir = false; break;
                case "--si-existe":
                    // Spanish and English words are both accepted; "sobrescribir" also maps to
                    // Sobrescribir.
                    siExiste = Valor().ToLowerInvariant() switch
                    {
                        "completar" or "complete" => SiExiste.Completar,
                        "sustituir" or "overwrite" or "sobrescribir" => SiExiste.Sobrescribir,
                        "otro" or "other" => SiExiste.OtroNombre,
                        _ => throw new ArgumentException("--si-existe espera completar, sustituir u otro")
                    };
                    break;
                case "--listar": listar = true; break;
                case "--actualizar": actualizar = Valor(); break;
                case "--rellenar": rellenar = Valor(); break;
                case "--expediente": expediente = Valor(); break;
                case "--campo":
                    {
                        var par = Valor();
                        // The pair is split at the first '=', so "Cliente=A=B" gives Id "Cliente"
                        // and value "A=B". An empty value is allowed. A missing '=' (index -1) or
                        // an empty Id (index 0) is rejected.
                        int e = par.IndexOf('=');
                        if (e <= 0) throw new ArgumentException("--campo espera Id=Valor");
                        campos[par[..e]] = par[(e + 1)..];
                        break;
                    }
                case "--activar":
                    // The arguments are evaluated left to right, so the first value is the email
                    // and the second is the code. Anything after them is ignored. If only one
                    // value follows, the second Valor throws and the exit code is 2.
                    return Activar(Valor(), Valor());
                // Help returns 0 at once, so options that come after it are never read.
                case "--ayuda": case "-h": case "/?":
                    Console.WriteLine("Solvivan --plantilla NOMBRE --campo Id=Valor ... [--numero N] [--destino RUTA] [--sin-abrir] [--si-existe completar|sustituir|otro]");
                    Console.WriteLine("Solvivan --listar");
                    Console.WriteLine("Solvivan --activar CORREO CODIGO      activa Solvivan Pro en este equipo");
                    return 0;
                // An unknown argument stops the run before any action is taken, even if valid
                // options came before it.
                default:
                    Console.Error.WriteLine("argumento desconocido: " + args[i]);
                    return 2;
            }
        }

        if (listar)
        {
            Console.WriteLine("Plantillas en " + cfg.CarpetaPlantillas + ":");
            foreach (var p in plantillas)
            {
                Console.WriteLine($"  {p.Nombre}  ->  {p.DestinoExpandido()}  [{p.Patron}]");
                foreach (var c in p.Campos)
                    Console.WriteLine("      " + c.Id + (c.TipoNormalizado != "texto" ? " (" + c.TipoNormalizado + ")" : "")
                        + (c.Obligatorio ? " (obligatorio)" : ""));
            }
            return 0;
        }

        if (actualizar != null)
        {
            var marca = Marcador.Leer(actualizar);
            // A folder without a marker cannot be updated, because the template and the stored
            // values both come from the marker.
            if (marca == null)
            {
                Console.Error.WriteLine(Idioma.T("ex.sin.marcador"));
                return 2;
            }
            var plantilla = plantillas.FirstOrDefault(p =>
                p.Nombre.Equals(marca.Plantilla, StringComparison.OrdinalIgnoreCase));
            if (plantilla == null)
            {
                Console.Error.WriteLine("no hay ninguna plantilla llamada «" + marca.Plantilla + "»");
                return 2;
            }
            // The values stored in the marker are copied first, and the values from --campo
            // replace them key by key, ignoring case.
            var mezcla = new Dictionary<string, string>(marca.Campos, StringComparer.OrdinalIgnoreCase);
            foreach (var e in campos) mezcla[e.Key] = e.Value;   // lo que llega se aplica encima
            // The formula errors that Calcular returns are discarded here, while the creation path
            // below prints them.
            if (cfg.OpcionesEfectivas.CamposCalculados) Formulas.Calcular(plantilla, mezcla);
            try
            {
                var plan = Actualizador.Planificar(plantilla, actualizar, mezcla,
                    OpcionesCreacion.De(cfg.OpcionesEfectivas));
                foreach (var c in plan.Ficheros)
                    Console.WriteLine($"  {c.Estado,-9} {c.Relativo}"
                        + (c.NombreNuevo != Path.GetFileName(c.Relativo) ? "  ->  " + c.NombreNuevo : ""));
                var (ruta, copias, movidos) = Actualizador.Aplicar(plan, OpcionesCreacion.De(cfg.OpcionesEfectivas), true);
                Console.WriteLine(ruta);
                Console.WriteLine(Idioma.T("act.hecho", Path.GetFileName(ruta), copias, movidos));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        if (rellenar != null)
        {
            if (expediente == null)
            {
                Console.Error.WriteLine("falta --expediente");
                return 2;
            }
            // Unlike --actualizar, a missing marker does not stop this path; RellenarSuelto then
            // receives a null template.
            var marca = Marcador.Leer(expediente);
            var plantilla = marca == null ? null
                : plantillas.FirstOrDefault(p => p.Nombre.Equals(marca.Plantilla, StringComparison.OrdinalIgnoreCase));
            try
            {
                Console.WriteLine(Actualizador.RellenarSuelto(rellenar, expediente, plantilla,
                    OpcionesCreacion.De(cfg.OpcionesEfectivas)));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        if (nombrePlantilla == null)
        {
            Console.Error.WriteLine("falta --plantilla");
            return 2;
        }
        var elegida =
            plantillas.FirstOrDefault(p => p.Nombre.Equals(nombrePlantilla, StringComparison.OrdinalIgnoreCase));
        if (elegida == null)
        {
            Console.Error.WriteLine("no hay ninguna plantilla llamada «" + nombrePlantilla + "»");
            return 2;
        }
        // The destination must be resolved before the number, because SiguienteNumero looks at
        // that destination.
        destino ??= elegida.DestinoExpandido();
        numero ??= elegida.SiguienteNumero(destino);

        // valores por defecto
        foreach (var c in elegida.Campos)
            if (!campos.ContainsKey(c.Id) && !string.IsNullOrEmpty(c.Defecto))
                campos[c.Id] = c.Defecto;

        // Defaults fill only Ids that were not given and that have a non-empty default. Formulas
        // then run over the values and defaults together, and validation comes after, so
        // calculated values are checked too.
        if (cfg.OpcionesEfectivas.CamposCalculados)
            foreach (var error in Formulas.Calcular(elegida, campos))
                Console.Error.WriteLine("aviso: fórmula " + error);

        // Only the first failure is reported, and nothing is created.
        var fallo = Validador.Comprobar(elegida, campos, cfg.OpcionesEfectivas);
        if (fallo != null) { Console.Error.WriteLine(fallo); return 2; }

        try
        {
            // The with expression copies the options built from the configuration and changes only
            // SiExiste. SiExiste stays Error unless --si-existe was given.
            var opciones = OpcionesCreacion.De(cfg.OpcionesEfectivas) with { SiExiste = siExiste };
            var resultado = Creador.Crear(elegida, campos, numero, destino, opciones);
            // The run is logged only after Crear returns; an exception from either call ends with
            // exit code 1.
            Registro.Apuntar(elegida.Nombre, numero, resultado.Nombre, resultado.Ruta);
            // A failed note is only a warning; the case folder is already created, so the exit
            // code stays 0.
            if (cfg.OpcionesEfectivas.NotaObsidian)
                try
                {
                    Console.WriteLine("nota: " + Obsidian.EscribirNota(
                        cfg.OpcionesEfectivas.CarpetaNotas, elegida, resultado, numero, campos));
                }
                catch (Exception e) { Console.Error.WriteLine("aviso: no se pudo escribir la nota: " + e.Message); }
            Console.WriteLine(resultado.Ruta);
            Console.WriteLine($"{resultado.Carpetas} carpetas, {resultado.Ficheros} ficheros, {resultado.Sustituciones} marcas rellenadas"
                + (resultado.Omitidos > 0 ? $", {resultado.Omitidos} omitidos por condición" : "") + ".");
            foreach (var m in resultado.MarcasSinValor)
                Console.WriteLine($"aviso: la marca {{{m}}} no tiene valor y se ha dejado tal cual.");
            // The created folder is not opened when --sin-abrir was given.
            if (abrir) Plataforma.Abrir(resultado.Ruta);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
    }
}
