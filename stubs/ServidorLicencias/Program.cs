// Sustituto del servidor de licencias de Solvivan, para probar a mano: el servidor de verdad no
// se puede tener aquí, así que este rechaza toda activación con {"error":"no_existe"} y contesta
// a cada liberación con un OK vacío. No firma nada: con él ninguna activación sale bien.
//
//   dotnet run --project stubs/ServidorLicencias -- 8765
//   config.json junto a Solvivan: {"servidorLicencias": "http://127.0.0.1:8765/licencia/"}

using System.Net;
using System.Text;
using System.Text.Json;

int puerto = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8765;
using var oyente = new HttpListener();
oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/licencia/");
oyente.Start();
Console.WriteLine($"Sustituto del servidor de licencias en http://127.0.0.1:{puerto}/licencia/ (rechaza toda activación). Ctrl+C para parar.");

while (true)
{
    var ctx = await oyente.GetContextAsync();
    var req = ctx.Request;
    string cuerpo;
    using (var lector = new StreamReader(req.InputStream, Encoding.UTF8)) cuerpo = await lector.ReadToEndAsync();
    string accion = "";
    try
    {
        // The request is JSON; only its "accion" field matters here.
        using var doc = JsonDocument.Parse(cuerpo);
        if (doc.RootElement.TryGetProperty("accion", out var a) && a.ValueKind == JsonValueKind.String)
            accion = a.GetString() ?? "";
    }
    catch (JsonException) { }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url?.PathAndQuery} HTTP/{req.ProtocolVersion}"
        + (accion.Length > 0 ? $"  accion={accion}" : "  activación"));

    var res = ctx.Response;
    if (accion == "liberar")
        res.StatusCode = 200;
    else
    {
        var datos = Encoding.UTF8.GetBytes("{\"error\":\"no_existe\"}");
        res.StatusCode = 404;
        res.ContentType = "application/json; charset=utf-8";
        await res.OutputStream.WriteAsync(datos);
    }
    res.Close();
}
