using EvneVik.Data;

namespace EvneVik.Core;

/// <summary>Consultas às tabelas do jogo fora das janelas.</summary>
public static class Database
{
    public static class Itens
    {
        /// <summary>Nome do item como está na tabela do cliente, sem tradução; fora da tabela, o nome dado.</summary>
        public static string NomeExato(int id, string nome) =>
            ItemDb.Get(id) is { Name.Length: > 0 } item ? Enc.ToDisplay(item.Name) : nome ?? $"Item {id}";
    }
}
