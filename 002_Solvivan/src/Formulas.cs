namespace Solvivan;

public static class Formulas
{
    public static decimal? Numero(string texto) => throw new NotImplementedException();
    public static List<string> Calcular(Plantilla p, IDictionary<string, string> valores) => throw new NotImplementedException();
}
