using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace Solvivan.Tests;

public class BloquesTests
{
    private const string W = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>";

    private static string P(string texto) => $"<w:p><w:r><w:t>{texto}</w:t></w:r></w:p>";

    private static void Docx(string ruta, string cuerpo)
    {
        using var zip = ZipFile.Open(ruta, ZipArchiveMode.Create);
        foreach (var (nombre, texto) in new[]
        {
            ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("word/document.xml", W + cuerpo + "</w:body></w:document>"),
        })
        {
            using var f = new StreamWriter(zip.CreateEntry(nombre).Open());
            f.Write(texto);
        }
    }

    private static string LeerDocx(string ruta)
    {
        using var zip = ZipFile.OpenRead(ruta);
        using var r = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return r.ReadToEnd();
    }

    private static int Cuenta(string s, string trozo) => Regex.Matches(s, Regex.Escape(trozo)).Count;

    [Theory]
    [InlineData("Obra | 100;;Luz|50;; ;;")]          // as the command line passes it
    [InlineData("Obra | 100\r\nLuz|50\n\n")]         // as a marker stores it
    public void Crear_RepiteFilasParrafosYLineas(string lotes)
    {
        using var e = new Entorno();
        var p = e.Plantilla("Obras", [new Campo { Id = "Cliente" }, new Campo { Id = "Lotes", Tipo = "lista" }],
            new() { ["lotes.txt"] = "Cliente: {{Cliente}}\n{{#Lotes}}\n{{#}}. {{.1}} ({{.2}}) {{Cliente}}\n{{/Lotes}}\nFin\n" },
            patron: "{Numero} {Cliente}");
        // A table row block with its opening mark split across runs, then a paragraph block.
        Docx(Path.Combine(p.Arbol, "doc.docx"),
            "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>{{#</w:t></w:r><w:r><w:t>Lotes}}{{#}}</w:t></w:r></w:p></w:tc>" +
            "<w:tc>" + P("{{.1}}{{/Lotes}}") + "</w:tc></w:tr></w:tbl>" +
            P("{{#Lotes}}") + P("Lote {{.1}}: {{.2}} de {{Cliente}}") + P("{{/Lotes}}") + P("Fin"));

        var r = Creador.Crear(p, new Dictionary<string, string> { ["Cliente"] = "A&B", ["Lotes"] = lotes }, "7",
            e.Destino, new OpcionesCreacion { Listas = true, Indice = true });

        Assert.Equal("Cliente: A&B\n1. Obra (100) A&B\n2. Luz (50) A&B\nFin\n",
            File.ReadAllText(Path.Combine(r.Ruta, "lotes.txt")));
        var xml = LeerDocx(Path.Combine(r.Ruta, "doc.docx"));
        Assert.DoesNotContain("{{", xml);
        Assert.Equal(2, Cuenta(xml, "<w:tr>"));
        Assert.Equal(4 + 2 + 1, Cuenta(xml, "<w:p>"));   // the mark-only paragraphs are gone
        var texto = string.Join("/", Regex.Matches(xml, "<w:t>([^<]*)</w:t>").Select(m => m.Groups[1].Value).Where(t => t.Length > 0));
        Assert.Equal("1/Obra/2/Luz/Lote Obra: 100 de A&amp;B/Lote Luz: 50 de A&amp;B/Fin", texto);
        Assert.Contains("| Lotes | Obra \\| 100, Luz\\|50 |\n", File.ReadAllText(Path.Combine(r.Ruta, "LEEME.md")).ReplaceLineEndings("\n"));
    }

    [Theory]
    // An empty list removes the block and the lines of its marks.
    [InlineData("A\n{{#Lotes}}\n- {{.}}\n{{/Lotes}}\nB", "", "A\nB")]
    [InlineData("A\r\n  {{#Lotes}}\r\n- {{.}}\r\n{{/Lotes}}\r\nB", "x;;y", "A\r\n- x\r\n- y\r\nB")]
    // A missing part is empty; other marks are left for later.
    [InlineData("[{{#lotes}}{{.1}}-{{.3}} {{Cliente}};{{/LOTES}}]", "a|b\nc", "[a- {{Cliente}};c- {{Cliente}};]")]
    // An unknown list, or one without its closing mark, stays as written.
    [InlineData("{{#Otro}}\n{{.}}\n{{/Otro}}", "x", "{{#Otro}}\n{{.}}\n{{/Otro}}")]
    [InlineData("{{#Lotes}} {{.}}", "x", "{{#Lotes}} {{.}}")]
    public void ExpandirTexto_Bordes(string texto, string lotes, string esperado)
    {
        var n = 0;
        Assert.Equal(esperado, Bloques.ExpandirTexto(texto, new() { ["lotes"] = lotes }, ref n));
    }

    [Fact]
    public void ExpandirXml_ListaVaciaYDesconocida()
    {
        var fila = "<w:tbl><w:tr><w:tc>" + P("{{#Lotes}}{{.1}}") + "</w:tc><w:tc>" + P("{{.3}}{{/Lotes}}") + "</w:tc></w:tr></w:tbl>";
        var xml = W + P("A") + fila + P("{{#Lotes}} {{.}}") + P("B") + "</w:body></w:document>";
        var n = 0;

        // An empty list takes the row and the paragraph block away; the unclosed mark stays.
        var vacia = Bloques.ExpandirXml(xml, new() { ["lotes"] = ";;" }, ref n);
        Assert.Equal(W + P("A") + "<w:tbl></w:tbl>" + P("{{#Lotes}} {{.}}") + P("B") + "</w:body></w:document>", vacia);
        Assert.True(n > 0);   // so that Creador writes the part back

        // A missing part is empty.
        var una = Bloques.ExpandirXml(xml, new() { ["lotes"] = "a|b" }, ref n);
        Assert.Contains("<w:tr><w:tc>" + P("a") + "</w:tc><w:tc>" + P("") + "</w:tc></w:tr>", una);

        // No value for the list: the XML comes back untouched.
        n = 0;
        Assert.Equal(xml, Bloques.ExpandirXml(xml, new() { ["otro"] = "x" }, ref n));
        Assert.Equal(0, n);
    }
}
