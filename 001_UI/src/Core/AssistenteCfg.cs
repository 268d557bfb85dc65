using System;
using System.Collections.Generic;
using System.Text.Json;

using System.Text.Json.Serialization;

namespace EvneVik.Core;

/// <summary>
/// Configuracao do Assistente: poção no automatico, gerenciamento de buffs e o repetir por tecla.
/// Por personagem (arquivo assistente/<perfil>.json) - o que serve para um pode ser inutil para
/// outro (quem nao tem cartola nao liga o automatico da fuga). Os indices casam com a tabela de
/// slots da aba Ações, que e a mesma para todo mundo.
/// </summary>
public sealed class AssistenteCfg
{
    public sealed class Pocao
    {
        public bool Ativa;
        public bool Sp;                    // false = HP
        public int Percentual = 50;        // recarrega abaixo disto
        public int ItemId;                 // 0 = a poção selecionada no jogo
        public int IntervaloMs = 300;      // pausa entre uma poção e outra
    }

    public sealed class Buff
    {
        public bool Ativo;
        public bool Item;                  // true = usa o item (Gás Reacionário / Poção de Preciosa)
        public int Id;                     // StatusID da skill (0 = segura so por slot)
        public int Efst;                   // efeito de status - cai ao morrer; e o que decide se precisa renovar
        public int Segundos;               // duracao (0 = nao se sabe: vale segurar a tecla)
    }

    public sealed class Temporizador
    {
        public bool Ativo;
        public int Slot;
        public int Segundos = 30;
    }

    /// <summary>Uma peça de um conjunto do Trocar: o item que tem que estar equipado e o refino dele.</summary>
    public sealed class Peca
    {
        public int ItemId;
        public int Refino;
    }

    public bool Ligado;
    public int TeclaLigar = (int)Godot.Key.End;        // fora de acao/nivel para liga-lo nao disparar uma skill
    public int TeclaTroca;

    public List<Pocao> Pocoes = new();                 // 4: HP, HP, ?, SP
    public List<Buff> Buffs = new();                   // ao menos 4 itens, mais as skills

    public List<int> Repetir = new();                  // indice do slot
    public int RepetirMs = 150;

    public List<Temporizador> Temporizadores = new();

    /// <summary>Conjunto de equipamento A do Trocar por teclado.</summary>
    public List<Peca> ConjuntoA = new();
    /// <summary>Conjunto B do Trocar por teclado.</summary>
    public List<Peca> ConjuntoB = new();
    /// <summary>As macros: cada uma e uma sequencia de slots, uma tecla e quanto espera entre eles.</summary>
    public List<Macro> Macros = new();

    /// <summary>Uma macro: aperta uma tecla e o motor usa os slots em sequencia.</summary>
    public sealed class Macro
    {
        public int Tecla;                              // 0 = vazio
        public List<int> Slots = new();                // indices do slot, em ordem
        public int EsperaMs = 250;                     // entre um slot e o proximo
    }

    /// <summary>
    /// Every member is a public field, so without IncludeFields the JSON would save and load
    /// nothing.
    /// </summary>
    static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true, IncludeFields = true };

    static string Caminho(string personagem)
    {
        var b = new System.Text.StringBuilder();
        var c = personagem ?? "";
        for (var i = 0; i < c.Length; i++)
        {
            var ch = c[i];
            // Anything that is not a letter or digit becomes '_', so "Ana.B" and "Ana B" share
            // Ana_B.json; a null or empty name uses sem_nome.
            b.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }
        return "user://assistente/" + (b.Length > 0 ? b.ToString() : "sem_nome") + ".json";
    }

    public static AssistenteCfg Carregar(string personagem)
    {
        AssistenteCfg c = null;
        try
        {
            var p = Caminho(personagem);
            if (Godot.FileAccess.FileExists(p))
                c = JsonSerializer.Deserialize<AssistenteCfg>(Godot.FileAccess.GetFileAsString(p), Opcoes);
        }
        catch (Exception ex)
        {
            Log.Warn("Assistente: nao consegui ler a configuracao: " + ex.Message);
        }
        // A missing file, a read or parse failure, or a file holding "null" all fall back to the
        // defaults, and Completar always runs.
        if (c == null) c = new AssistenteCfg();
        c.Completar();
        return c;
    }

    public void Salvar(string personagem)
    {
        try
        {
            // The folder has to exist before Open, and f? covers Open returning null.
            Godot.DirAccess.MakeDirRecursiveAbsolute(Godot.ProjectSettings.GlobalizePath("user://assistente"));
            using var f = Godot.FileAccess.Open(Caminho(personagem), Godot.FileAccess.ModeFlags.Write);
            f?.StoreString(JsonSerializer.Serialize(this, Opcoes));
        }
        catch (Exception ex)
        {
            Log.Warn("Assistente: nao consegui gravar a configuracao: " + ex.Message);
        }
    }

    void Completar()
    {
        // A JSON file can carry "null" for a list, which replaces the initializer, so each list is
        // rebuilt before the counts below.
        Pocoes ??= new List<Pocao>();
        Buffs ??= new List<Buff>();
        Repetir ??= new List<int>();
        Temporizadores ??= new List<Temporizador>();
        ConjuntoA ??= new List<Peca>();
        ConjuntoB ??= new List<Peca>();
        Macros ??= new List<Macro>();
        while (Pocoes.Count < 4)
            Pocoes.Add(new Pocao { Sp = Pocoes.Count == 3, Percentual = Pocoes.Count == 1 ? 25 : 50 });
        var itens = 0;
        foreach (var b in Buffs) if (b.Item) itens++;
        // Only item buffs count toward the 4, so skill buffs from the file never stand in for
        // them; a file with 1 item buff and 5 skills gets 3 more.
        for (; itens < 4; itens++) Buffs.Add(new Buff { Item = true });
        while (Temporizadores.Count < 3) Temporizadores.Add(new Temporizador());
        while (Macros.Count < 3) Macros.Add(new Macro());
        // Keeps values from the file within range, e.g. 10 becomes 40 and 5000 becomes 2000.
        RepetirMs = Math.Clamp(RepetirMs, 40, 2000);
    }
}
