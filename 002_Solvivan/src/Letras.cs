namespace Solvivan;

public static class Letras
{
    public static string EnLetras(decimal n, string idioma) => throw new NotImplementedException();
}
