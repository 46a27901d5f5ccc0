namespace Solvivan;

public static class Bloques
{
    public static List<string> Elementos(string valor) => throw new NotImplementedException();
    public static string ExpandirTexto(string texto, Dictionary<string, string> valores, ref int n) => throw new NotImplementedException();
    public static string ExpandirXml(string xml, Dictionary<string, string> valores, ref int n) => throw new NotImplementedException();
}
