using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>Ciclo de vida (terceira parte): entrada no mapa, ouvinte dos sons, estados visuais, minimapa da guilda, cliques e consultas.</summary>
public partial class WorldScene
{
    /// <summary>Pedido de entrada no servidor de mapa (0x0436, como GameClient.ConnectMap): conta, personagem, login, relógio do cliente e sexo.</summary>
    private static void EnviarPedidoDeEntrada() => GameClient.Instance.Map?.Send(new PacketWriter(0x0436, 23)
        .U32(Session.AccountId).U32(Session.Current.CharId).U32(Session.LoginId1).U32((uint)Time.GetTicksMsec()).U32(0).U8(Session.Sex), false);

    /// <summary>Passos e sons 3D se ouvem do jogador (o alcance deles é menor que a distância da câmera): o ouvinte vai para quem entrou no mapa.</summary>
    private void AtualizarPasso()
    {
        // The listener is recreated if freed and hangs under the camera node.
        if (!GodotObject.IsInstanceValid(ouvinte))
        {
            ouvinte = new AudioListener3D { Name = "Ouvinte" };
            _camera.AddChild(ouvinte);
        }
        // It is made current on each call so this listener is used instead of the camera's.
        ouvinte.MakeCurrent();
        PosicionarOuvinte();
    }

    /// <summary>A cada quadro: o ouvinte no jogador, virado como a câmera (esquerda e direita da tela).</summary>
    private void PosicionarOuvinte()
    {
        // The camera's basis keeps left and right matching the screen, while the position is the
        // player's.
        if (GodotObject.IsInstanceValid(ouvinte) && _jogador != null && _camera?.Camera != null)
            ouvinte.GlobalTransform = new Transform3D(_camera.Camera.GlobalBasis, _jogador.GlobalPosition);
    }

    /// <summary>A cada quadro: membros da guilda no minimapa, os à vista pela entidade, os outros pela última posição avisada.</summary>
    private void AtualizarGuildaNoMinimapa()
    {
        posicoesDaGuildaNoMinimapa.Clear();
        // Members on screen use their live cell. The others use the last position the server
        // reported.
        foreach (var (id, (pos, _)) in posicoesAvisadasDaGuilda)
            posicoesDaGuildaNoMinimapa[id] = _entidades.TryGetValue(id, out Entity e) ? new Vector2(e.CellX, e.CellY) : pos;
    }

    /// <summary>Ambiente sonoro da área do mapa (cidade, campo ou caverna), de novo pelo mapa atual.</summary>
    private void AtualizarAreaDaCidade() => ambiente?.EntrarNoMapa(Session.MapName);

    // Opções com efeito em volta do corpo: Sight (1) e Ruwach (8192), marcadas "estado:opção:id".
    private static readonly (int Bit, string Efeito)[] EstadosVisuais = { (1, "EF_SIGHT"), (8192, "EF_RUWACH") };

    /// <summary>Efeitos das opções visuais da entidade conforme o EffectState: liga os que faltam, tira os que acabaram.</summary>
    private void AtualizarEstadosVisuais(Entity e)
    {
        if (_efeitos == null || e == null) return;
        // Remove reports whether the entity had effects. It is added back only if some bit is
        // still active.
        bool visivel = !e.IsDead && !EstaEscondida(e), tinha = _comEstadoVisual.Remove(e.Id);
        foreach (var (bit, efeito) in EstadosVisuais)
        {
            string marca = $"estado:{bit}:{e.Id}";
            if (!visivel || (e.EffectState & bit) == 0)
            {
                if (tinha) _efeitos.RemoveTag(marca);
                continue;
            }
            _comEstadoVisual.Add(e.Id);
            // This spawns when the bit is newly on, or when its tagged effect is no longer
            // present. Effects with no constant are skipped.
            if ((!tinha || !_efeitos.TemMarca(marca)) && EffectDb.Const(efeito) is string id)
                _efeitos.Spawn(id, new EffectContext { Owner = e, Persistent = true, Tag = marca });
        }
    }

    /// <summary>A cada segundo: as opções visuais de quem está à vista (quem chegou ou reapareceu ganha as suas).</summary>
    private void AtualizarEstadosVisuaisAVista()
    {
        foreach (Entity e in _entidades.Values) AtualizarEstadosVisuais(e);
    }

    /// <summary>Golpes seguidos no mesmo monstro (até 1,5 s entre eles): do segundo em diante, a contagem acima dele.</summary>
    private void MostrarContagemDeGolpes(Entity alvo, float escala)
    {
        ulong agora = Time.GetTicksMsec();
        // Hits on the same target within 1500 ms increase the count, and anything else restarts at
        // 1. Hits at 0, 1.2 and 2.5 s count 1, 2, 3, and a 1.6 s gap restarts the count.
        danoContagem = alvo.Id == danoAlvo && agora - danoUltimoMs < 1500 ? danoContagem + 1 : 1;
        danoAlvo = alvo.Id;
        danoUltimoMs = agora;
        if (danoContagem < 2) return;
        // The previous label is freed so only one count shows at a time.
        if (GodotObject.IsInstanceValid(danoLabel)) danoLabel.QueueFree();
        danoLabel = FloatingText.Spawn(Entity.NameLayer, _camera.Camera, alvo, Lang.F("{0} golpes", danoContagem),
            new Color(1f, 0.85f, 0.4f), Mathf.RoundToInt(14 * escala), new Vector2(0, -130f * escala));
    }

    private MarcaDeDestino _marcaDoClique;

    /// <summary>A célula escolhida para a habilidade responde no chão com o anel do clique.</summary>
    private void MarcarCelulaDaHabilidade(Vector2I celula)
    {
        if (_mapa == null) return;
        // The mark is also rebuilt when the map root has changed.
        if (!GodotObject.IsInstanceValid(_marcaDoClique) || _marcaDoClique.GetParent() != _mapa.Root)
        {
            _marcaDoClique = new MarcaDeDestino();
            _mapa.Root.AddChild(_marcaDoClique);
        }
        _marcaDoClique.Mostrar(_mapa.RoPosition(celula.X, celula.Y) - new Vector3(0f, 0.03f, 0f));
    }

    /// <summary>Ação na célula: ataca o monstro (ou, com Ctrl, o jogador) que estiver nela; sem alvo, anda até ela (na própria célula, para).</summary>
    private void AttackCell(Vector2I celula)
    {
        if (_jogador == null || _jogador.IsDead || GameClient.Instance.Map == null) return;
        // `&&` binds tighter than `||`, so this matches a live monster or any entity
        // PodeAtacarJogador accepts. The first entity on the cell wins.
        foreach (Entity e in _entidades.Values)
            if ((e.Kind == EntityKind.Monster && !e.IsDead || PodeAtacarJogador(e)) && Mathf.RoundToInt(e.CellX) == celula.X && Mathf.RoundToInt(e.CellY) == celula.Y)
            {
                Atacar(e);
                return;
            }
        AndarAteCelula(celula);
    }

    /// <summary>Ataca a unidade (0x0437, ação 7), se o jogador pode atacar e nenhum ataque está em curso.</summary>
    private void Atacar(Entity alvo)
    {
        if (_jogador == null || _jogador.IsDead || GameClient.Instance.Map == null || AtaqueEmCurso() || PesoImpedeAtaque()) return;
        _actionAt = Time.GetTicksMsec();
        GameClient.Instance.Map.Send(new PacketWriter(0x0437, 7).U32(alvo.Id).U8(7), false);
    }

    /// <summary>Redesenha a cena com o estado que já tem: visual, nome e estados das entidades, o status e os minimapas.</summary>
    private void Refresh()
    {
        foreach (Entity e in _entidades.Values)
        {
            if (!GodotObject.IsInstanceValid(e)) continue;
            e.RefreshLook();
            e.UpdateName();
            e.ApplyStates(e == _jogador);
        }
        _hud.RefreshStatus();
        RefrescarMinimapas();
    }

    /// <summary>Atalho da barra acionado depois do quadro em curso: usa o que está no slot.</summary>
    private void OnDeferredAction(int slot)
    {
        // Slots outside the hot bar are ignored.
        if (slot >= 0 && slot < _hud.HotBar.Entries.Length) AoAtivarAtalho(slot);
    }

    /// <summary>Foto do salto (--fotosalto): grava o quadro atual em PNG no caminho pedido.</summary>
    private void SalvarFotoDoSalto(string caminho)
    {
        string pasta = Path.GetDirectoryName(caminho);
        // A bare file name has no folder, so nothing is created.
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        GetViewport().GetTexture().GetImage().SavePng(caminho);
        Log.Info("[salto] foto em " + caminho);
    }

    /// <summary>O mascote não tem o quadro de deslize dos personagens: desliza andando.</summary>
    private static void AjustarPet(Entity pet)
    {
        if (pet.Sprite != null) pet.Sprite.ForcedFrame = -1;
    }

    /// <summary>Efeito de recuperação avisado pelo servidor: toca no ator.</summary>
    private void AtualizarRecuperacao(uint aid, int efeito) => OnServerEffect(aid, efeito);

    /// <summary>Estado de loja que o servidor avisa: vendendo e comprando; a janela da própria loja fecha quando a venda acaba.</summary>
    private void AplicarEstado(bool vendendo, bool comprando)
    {
        // The own shop window closes only on the change from selling to not selling.
        if (_vendendo && !vendendo) _hud.VendMine?.Close();
        _vendendo = vendendo;
        _comprando = comprando;
    }

    // Consultas por texto: "@consulta pedido" vai como fala; a resposta volta numa linha "<CONSULTA>...", com o pedido ecoado.
    private const string MarcaDaConsulta = "<CONSULTA>";
    private readonly List<(string Acao, Action<string> Retorno)> _consultas = new();

    /// <summary>Manda o pedido ("ACAO|..."); a resposta que ecoar a ação vai para <paramref name="retorno"/>.</summary>
    private void Consultar(string pedido, Action<string> retorno)
    {
        // Without a map connection or session, the callback gets null at once.
        if (GameClient.Instance.Map == null || Session.Current == null) { retorno?.Invoke(null); return; }
        // The action is the text before the first '|', or the whole request when there is none.
        // Requests without a callback are not queued.
        if (retorno != null) _consultas.Add((pedido.Split('|')[0], retorno));
        EnviarComandoAoServidor("@consulta " + pedido);
    }

    /// <summary>Linha do servidor: se for resposta de consulta, entrega ao primeiro pedido da mesma ação e devolve true.</summary>
    private bool RespostaDaConsulta(string texto)
    {
        if (texto == null || !texto.StartsWith(MarcaDaConsulta, StringComparison.Ordinal)) return false;
        string resposta = texto[MarcaDaConsulta.Length..];
        // The earliest pending request whose "action|" appears in the reply gets it. An unmatched
        // reply still returns true, so it counts as handled.
        int i = _consultas.FindIndex(c => resposta.Contains(c.Acao + "|", StringComparison.Ordinal));
        if (i < 0) return true;
        Action<string> retorno = _consultas[i].Retorno;
        // The entry is removed before the callback runs, so the callback may start a new query.
        _consultas.RemoveAt(i);
        retorno(resposta);
        return true;
    }
}
