using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Lua;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Ícones dos estados (EFST) do personagem com o tempo que falta. Arrastada fica
///  solta na posição salva; clique direito a devolve ao lugar. No modo clássico desce em
///  coluna à direita, abaixo do minimapa.</summary>
public partial class BuffBar : Control
{
    /// <summary>Foi arrastada para uma posição própria (client.cfg).</summary>
    public static bool Solta => PosSalva.X >= 0f;
    public static Vector2 PosSalva = new(-1f, -1f);
    /// <summary>Altura do topo da coluna no modo clássico; negativa fora dele.</summary>
    public static float TopoClassico = -1;
    /// <summary>Devolve a barra ao lugar padrão (abaixo do status).</summary>
    public Action VoltarAoLugar;

    /// <summary>Marca de estado vinda como texto: &lt;BUFF&gt;efst;segundos&lt;/BUFF&gt; (0 desliga).</summary>
    public const string Marca = "<BUFF>";
    private const float Icone = 26f, Passo = 30f;
    private const int PorLinha = 12;

    private sealed class Estado { public int Efst; public long Inicio, Fim; public string Origem; }
    private static readonly Dictionary<int, Estado> _ativos = new();
    private static (int Skill, int Nivel, bool Propria, long Quando) _ultimaSkill;
    private static event Action Mudou;
    private static Dictionary<int, string> _idsDosNomes;

    private bool _arrastando;
    private Vector2 _agarre;
    private int _sobre = -1;

    private static long Agora => System.Environment.TickCount64;
    private static void Avisar() => SafeEvents.Invoke(Mudou);

    /// <summary>Liga ou desliga o estado; <paramref name="restanteMs"/> 0 = sem tempo.</summary>
    public static void Set(int efst, bool ligado, uint totalMs = 0, uint restanteMs = 0, int val1 = 0)
    {
        if (!ligado) { if (_ativos.Remove(efst)) Avisar(); return; }
        long agora = Agora;
        var e = new Estado { Efst = efst, Inicio = agora - Math.Max(0, (long)totalMs - restanteMs), Fim = restanteMs > 0 ? agora + restanteMs : 0 };
        if (_ultimaSkill.Skill > 0 && agora - _ultimaSkill.Quando < 1500)
            e.Origem = SkillDb.Name(_ultimaSkill.Skill) + (_ultimaSkill.Propria ? " " + Lang.F("nv {0}", _ultimaSkill.Nivel) : " (" + Lang.T("recebida") + ")");
        _ativos[efst] = e;
        Avisar();
    }

    public static bool Ativo(int efst) => _ativos.TryGetValue(efst, out var e) && (e.Fim == 0 || e.Fim > Agora);

    public static void Clear() { _ativos.Clear(); Avisar(); }

    /// <summary>O jogador usou uma habilidade de suporte: o estado que ligar a seguir vem dela.</summary>
    public static void SkillDoJogador(int skillId, int nivel) => _ultimaSkill = (skillId, nivel, true, Agora);

    /// <summary>Outro usou uma habilidade de suporte no jogador.</summary>
    public static void SkillRecebida(int skillId) => _ultimaSkill = (skillId, 0, false, Agora);

    /// <summary>Id de um EFST pelo nome (EFST_IDs do cliente); -1 se não existe.</summary>
    public static int IdDoEfst(string nome)
        => nome != null && ClientData.Lua.Globals["EFST_IDs"] is LuaTable t && t[nome] is double id ? (int)id : -1;

    /// <summary>Lê uma marca &lt;BUFF&gt;efst;segundos&lt;/BUFF&gt; (efst por número ou nome);
    ///  true se o texto era uma marca (não vai para o chat).</summary>
    public static bool LerMarca(string texto)
    {
        int i = texto?.IndexOf(Marca, StringComparison.Ordinal) ?? -1;
        if (i < 0) return false;
        string corpo = texto[(i + Marca.Length)..];
        int f = corpo.IndexOf("</", StringComparison.Ordinal);
        var p = (f >= 0 ? corpo[..f] : corpo).Split(';');
        int efst = int.TryParse(p[0], out int n) ? n : IdDoEfst(p[0].Trim());
        int seg = p.Length > 1 && int.TryParse(p[1], out int s) ? s : -1;
        if (efst >= 0) Set(efst, seg != 0, (uint)Math.Max(0, seg) * 1000, (uint)Math.Max(0, seg) * 1000);
        return true;
    }

    private static string Nome(int efst)
    {
        if (ClientData.Lua.Globals["StateIconList"] is LuaTable l && l[(double)efst] is LuaTable e
            && e["descript"] is LuaTable d && d[1d] is LuaTable linha && linha[1d] is string s)
            return Enc.ToDisplay(s);
        _idsDosNomes ??= ClientData.Lua.Globals["EFST_IDs"] is LuaTable ids
            ? ids.Hash.Where(kv => kv.Value is double).GroupBy(kv => (int)(double)kv.Value).ToDictionary(g => g.Key, g => g.First().Key.ToString())
            : new Dictionary<int, string>();
        return _idsDosNomes.TryGetValue(efst, out var nome) ? nome : "EFST " + efst;
    }

    /// <summary>Ícone do estado (StateIconImgList, por prioridade), em data\texture\effect.</summary>
    private static Texture2D IconeDe(int efst)
    {
        if (ClientData.Lua.Globals["StateIconImgList"] is not LuaTable porPrioridade) return null;
        foreach (var lista in porPrioridade.Hash.Values)
            if (lista is LuaTable t && t[(double)efst] is string arquivo)
                return ResourceCache.GetTexture(@"data\texture\effect\" + Enc.ToDiskPath(arquivo));
        return null;
    }

    private static string Resta(Estado e)
    {
        if (e.Fim == 0) return "";
        long s = Math.Max(0, (e.Fim - Agora + 999) / 1000);
        return s >= 3600 ? $"{s / 3600}h" : s >= 60 ? $"{s / 60}m" : $"{s}s";
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        TooltipText = " ";
        Mudou += Refazer;
        Refazer();
    }

    public override void _ExitTree() => Mudou -= Refazer;

    private List<Estado> Visiveis => _ativos.Values.Where(e => e.Fim == 0 || e.Fim > Agora).OrderBy(e => e.Inicio).ToList();

    private bool EmColuna => TopoClassico >= 0 && !Solta;

    private Vector2 Lugar(int i) => EmColuna ? new Vector2(0, i * (Passo + 10)) : new Vector2(i % PorLinha * Passo, i / PorLinha * (Passo + 10));

    private void Refazer()
    {
        int n = Math.Max(1, _ativos.Count);
        Size = EmColuna ? new Vector2(Passo, n * (Passo + 10)) : new Vector2(Math.Min(n, PorLinha) * Passo, ((n - 1) / PorLinha + 1) * (Passo + 10));
        QueueRedraw();
    }

    private double _relogio;
    public override void _Process(double delta)
    {
        if (EmColuna)
        {
            var pos = new Vector2(UiTheme.ViewSize(this).X - Passo - 8, TopoClassico);
            if (Position != pos) { Position = pos; Refazer(); }
        }
        if ((_relogio -= delta) > 0) return;
        _relogio = 0.5;
        if (_ativos.Values.Any(e => e.Fim > 0 && e.Fim <= Agora))
            foreach (var k in _ativos.Where(kv => kv.Value.Fim > 0 && kv.Value.Fim <= Agora).Select(kv => kv.Key).ToList()) _ativos.Remove(k);
        Refazer();
    }

    private int Indice(Vector2 p)
    {
        var v = Visiveis;
        for (int i = 0; i < v.Count; i++)
            if (new Rect2(Lugar(i), new Vector2(Icone, Icone)).HasPoint(p)) return i;
        return -1;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } && Solta)
        {
            PosSalva = new Vector2(-1f, -1f);
            VoltarAoLugar?.Invoke();
            ClientConfig.Save();
            AcceptEvent();
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
        {
            _arrastando = b.Pressed;
            _agarre = b.Position;
            if (!b.Pressed && Solta) ClientConfig.Save();
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion m)
        {
            if (_arrastando)
            {
                Position = PosSalva = (Position + m.Position - _agarre).Clamp(Vector2.Zero, (UiTheme.ViewSize(this) - Size).Max(Vector2.Zero));
                AcceptEvent();
            }
            int s = Indice(m.Position);
            if (s != _sobre) { _sobre = s; QueueRedraw(); }
        }
    }

    public override Control _MakeCustomTooltip(string forText)
    {
        var v = Visiveis;
        if (_sobre < 0 || _sobre >= v.Count) return null;
        var e = v[_sobre];
        string texto = Nome(e.Efst) + (e.Origem != null ? "\n" + e.Origem : "") + (e.Fim > 0 ? "\n" + Lang.F("Resta {0}", Resta(e)) : "");
        var l = new Label { Text = texto };
        l.AddThemeFontOverride("font", HudStyle.Font);
        l.AddThemeFontSizeOverride("font_size", 12);
        var painel = new PanelContainer();
        painel.AddThemeStyleboxOverride("panel", UiTheme.TooltipBox());
        painel.AddChild(l);
        return painel;
    }

    public override void _Draw()
    {
        var v = Visiveis;
        for (int i = 0; i < v.Count; i++)
        {
            var r = new Rect2(Lugar(i), new Vector2(Icone, Icone));
            DrawStyleBox(UiTheme.Flat(new Color(0, 0, 0, 0.45f), i == _sobre ? UiTheme.Orange : new Color(1, 1, 1, 0.3f), 1, 3), r.Grow(1));
            if (IconeDe(v[i].Efst) is { } tex) DrawTextureRect(tex, r, false);
            else DrawString(HudStyle.Bold, r.Position + new Vector2(0, 17), v[i].Efst.ToString(), HorizontalAlignment.Center, Icone, 10, Colors.White);
            string resta = Resta(v[i]);
            if (resta.Length > 0)
                HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X, r.End.Y + 9), resta, 9, Colors.White, 3, HorizontalAlignment.Center, Icone, false);
        }
    }
}
