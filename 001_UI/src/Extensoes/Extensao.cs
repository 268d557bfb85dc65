/*
 * Lets a method chain run an action on a value and return it.
 */
namespace Extensoes;

internal static class Extensao
{
    public static T Com<T>(this T alvo, System.Action<T> acao)
    {
        acao(alvo);
        return alvo;
    }
}
