using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace EvneVik.Core;

/// <summary>Botão de controle de cada AÇÃO, configurável. Salvo em user://controle.cfg. Padrões: fileira 1
/// da barra de atalhos em X/Y e no D-pad, fileira 2 nos mesmos botões com L1.</summary>
public static class ControleCfg
{
    public sealed class Acao
    {
        public string Id, Nome;
        public int PadraoBotao;
        public bool PadraoL1;
        public int Botao;            // índice de botão do joypad, ou -1 = sem atalho
        public bool L1;              // exige o segurador L1
    }

    // Botões sintéticos dos gatilhos R2/L2.
    public const int R2 = 100, L2 = 101, Nenhum = -1;

    /// <summary>Toda ação configurável — ações nativas do jogo E cada tecla da aba 1 de Teclas.Todas.</summary>
    public static readonly List<Acao> Todas = new();
    static readonly Dictionary<string, Acao> _porId = new();
    /// <summary>
    /// Defaults are registered first and Carregar runs last, so saved bindings override them; only
    /// ids registered here are read from the file.
    /// </summary>
    static ControleCfg()
    {
        void Add(string id, string nome, int padraoBotao, bool padraoL1 = false)
        {
            var a = new Acao { Id = id, Nome = nome, PadraoBotao = padraoBotao, PadraoL1 = padraoL1, Botao = padraoBotao, L1 = padraoL1 };
            Todas.Add(a);
            _porId[id] = a;
        }
        Add("acao", "Acao (NPC perto ou atacar)", 0);
        Add("alvo", "Proximo alvo", 10);
        Add("clique", "Clique esquerdo (no cursor)", R2);
        Add("clique_dir", "Clique direito (no cursor)", L2);
        Add("cancelar", "Cancelar / fechar janela (Esc)", 1);
        Add("menu", "Menu", 6);

        // Barra de atalhos: fileira 1 nos botões nus, fileira 2 nos mesmos botões com L1.
        int[] padraoBase = [2, 3, 11, 14, 12, 13]; // X, Y, cruz cima/direita/baixo/esquerda pras 6 primeiras posições
        // Nine positions per row, and only the first six get defaults; row 2 reuses row 1's
        // buttons with L1, so the two rows never share a trigger.
        for (int i = 0; i < 9; i++)
            Add("tecla:barra1_" + (i + 1), "Barra - fileira 1, posicao " + (i + 1), i < padraoBase.Length ? padraoBase[i] : Nenhum, false);
        for (int i = 0; i < 9; i++)
            Add("tecla:barra2_" + (i + 1), "Barra - fileira 2, posicao " + (i + 1), i < padraoBase.Length ? padraoBase[i] : Nenhum, true);

        // Cada tecla da aba 1 (menos as de andar) vira uma ação de controle. Padrões: inventário=4,
        // mapa=20, sentar=7, skills=8; o resto começa sem botão.
        foreach (var ta in Teclas.Todas)
        {
            if (ta.Aba != 1 || ta.Id.StartsWith("andar_")) continue;
            int b = ta.Id switch
            {
                "inventario" => 4,
                "mapa" => 20,
                "sentar" => 7,
                "skills" => 8,
                _ => Nenhum
            };
            Add("tecla:" + ta.Id, ta.Nome, b);
        }

        Carregar();
    }

    public static Acao De(string id) => _porId.TryGetValue(id, out var a) ? a : null;

    /// <summary>Ação com esse botão+L1, com tolerância: se nada bate exato e L1 está segurado, aceita
    /// a ação do mesmo botão que NÃO exige o segurador.</summary>
    public static Acao DoBotao(int botao, bool l1)
    {
        // With L1 held and no exact match, this falls back to the last L1-free action on that
        // button in Todas. For example, if barra2_1 is unbound, L1 plus button 2 fires barra1_1.
        // Without L1 held, it never picks an action that needs L1.
        if (botao == Nenhum) return null;
        Acao mais = null;
        foreach (var a in Todas)
            if (a.Botao == botao)
            {
                if (a.L1 == l1) return a;
                if (!a.L1) mais = a;
            }
        return l1 ? mais : null;
    }

    /// <summary>Só a combinação exata de botão+L1, sem tolerância.</summary>
    public static Acao DoBotaoExato(int botao, bool l1)
    {
        if (botao == Nenhum) return null;
        foreach (var a in Todas)
            if (a.Botao == botao && a.L1 == l1) return a;
        return null;
    }

    /// <summary>O primeiro controle conectado tem nome de controle PlayStation? Senão, os rótulos são os do Xbox.</summary>
    public static bool EstiloPlaystation()
    {
        var controles = Input.GetConnectedJoypads();
        // With no joypad the name is empty, which gives Xbox labels; a substring such as "ps"
        // matches anywhere in the lowercased name.
        string nome = controles.Count > 0 ? Input.GetJoyName(controles[0]).ToLowerInvariant() : "";
        return nome.Contains("ps") || nome.Contains("dualsense") || nome.Contains("dualshock")
            || nome.Contains("sony") || nome.Contains("wireless controller");
    }

    public static string NomeDoBotao(int b)
    {
        bool ps = EstiloPlaystation();
        return b switch
        {
            Nenhum => "-",
            R2 => ps ? "R2" : "RT",
            L2 => ps ? "L2" : "LT",
            0 => ps ? "Cruz (X)" : "A",
            1 => ps ? "Bola" : "B",
            2 => ps ? "Quadrado" : "X",
            3 => ps ? "Triangulo" : "Y",
            9 => ps ? "L1" : "LB",
            10 => ps ? "R1" : "RB",
            7 => ps ? "L3" : "LS",
            8 => ps ? "R3" : "RS",
            6 => ps ? "Options" : "Menu",
            4 => ps ? "Create" : "View",
            5 => ps ? "PS" : "Xbox",
            20 => "Touchpad",
            15 => ps ? "Microfone" : "Share",
            11 => "Dir. cima", 12 => "Dir. baixo", 13 => "Dir. esquerda", 14 => "Dir. direita",
            _ => "Botao " + b,
        };
    }

    public static string Texto(Acao a) =>
        a.Botao == Nenhum ? "-" : (a.L1 ? (EstiloPlaystation() ? "L1 + " : "LB + ") : "") + Lang.T(NomeDoBotao(a.Botao));

    /// <summary>Define (2 ações não compartilham o mesmo gatilho: a antiga fica sem). Devolve a que perdeu.</summary>
    public static Acao Definir(Acao a, int botao, bool l1)
    {
        Acao perdeu = null;
        // Clearing a button skips the conflict sweep and always drops L1. Each call saves the
        // whole file and raises Mudou.
        if (botao != Nenhum)
            foreach (var o in Todas)
                if (o != a && o.Botao == botao && o.L1 == l1) { o.Botao = Nenhum; o.L1 = false; perdeu = o; }
        a.Botao = botao; a.L1 = botao != Nenhum && l1;
        Salvar();
        Mudou?.Invoke();
        return perdeu;
    }

    public static void Padrao()
    {
        foreach (var a in Todas) { a.Botao = a.PadraoBotao; a.L1 = a.PadraoL1; }
        Salvar();
        Mudou?.Invoke();
    }

    const string Arq = "user://controle.cfg";
    public static event Action Mudou;

    static void Carregar()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file keeps the defaults. An entry not shaped as "button|0 or 1"
        // (e.g. "2|1") is ignored, and L1 is true only for exactly "1".
        if (cfg.Load(Arq) != Error.Ok) return;
        foreach (var a in Todas)
            if (cfg.HasSectionKey("botoes", a.Id))
            {
                var p = ((string)cfg.GetValue("botoes", a.Id, "")).Split('|');
                if (p.Length == 2 && int.TryParse(p[0], out int b)) { a.Botao = b; a.L1 = p[1] == "1"; }
            }
    }

    static void Salvar()
    {
        var cfg = new ConfigFile();
        foreach (var a in Todas) cfg.SetValue("botoes", a.Id, a.Botao + "|" + (a.L1 ? "1" : "0"));
        cfg.Save(Arq);
    }
}
