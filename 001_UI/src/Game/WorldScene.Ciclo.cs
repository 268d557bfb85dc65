using System;
using System.Collections.Generic;
using System.Runtime;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

/// <summary>Ciclo de vida da cena: entrada e troca de mapa, cliques, andar e os eventos do HUD.</summary>
public partial class WorldScene
{
    /// <summary>Depois que a câmera andou no quadro: o que fica na tela sobre o mundo.</summary>
    private void ProcessoTardio(double delta)
    {
        // Runs after the camera has moved this frame, so the signs and labels are unprojected with
        // this frame's camera and do not trail it by a frame.
        PosicionarPlacasDeLoja();
        PosicionarPlacas();
        PosicionarRotuloDaSkill();
    }

    /// <summary>Primeira entrada no mapa (0x02EB): monta o mapa e põe o jogador.</summary>
    private void EntrarNoMapa(string mapa, int x, int y, int dir)
    {
        // Set before TrocarDeMapa: GuardarMapaVizinho compares its origin map with
        // Session.MapName, so neighbour maps still loading for the previous map get freed instead
        // of kept.
        Session.MapName = mapa;
        _direcaoAoTrocar = -1;
        CarregarAssistente();
        AgendarDespejoDeTexturas();
        TrocarDeMapa(mapa, x, y, dir);
    }

    /// <summary>Pede ao servidor para andar até a célula e marca o destino no chão.</summary>
    private void AndarAteCelula(Vector2I celula)
    {
        // No walk request while dead, before the map scene exists or without a map-server
        // connection.
        if (_jogador == null || _jogador.IsDead || _mapa == null || GameClient.Instance.Map == null) return;
        // Both are set. AoConfirmarAndar later clears only _celulaClicada, so _destinoDaCaminhada
        // still holds the target after the server accepts the step.
        _destinoDaCaminhada = _celulaClicada = celula;
        _cliqueEmMs = _ultimoCliqueMs = Time.GetTicksMsec();
        _diagSkill = Time.GetTicksMsec();
        if (GodotObject.IsInstanceValid(_marcadorNoChao)) _marcadorNoChao.Mostrar(_mapa, celula);
        // The packet length 5 counts the 2-byte opcode, which leaves 3 bytes for the cell written
        // by Pos.
        GameClient.Instance.Map.Send(new PacketWriter(0x035F, 5).Pos(celula.X, celula.Y), false);
    }

    /// <summary>Clique ou tecla que a interface deixou passar (os cliques do controle também chegam aqui): mira da skill, captura,
    /// comando do aliado, menu do botão direito, toque longo e as teclas do /bm; o clique esquerdo faz o que o cursor mostra
    /// (CursorPara): fala com o NPC, ataca o monstro (ou, com Ctrl, o jogador), pega o item, entra no portal ou anda até a célula.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // && binds tighter than ||. The skill aim, capture and ally checks run only for mouse
        // buttons and the two key checks only for keys. The first handler that returns true stops
        // the rest and consumes the event.
        if (e is InputEventMouseButton clique && (CliqueComSkillAtiva(clique) || TratarCliqueCaptura(clique) || TratarComandoAliado(clique))
            || HandleRightClick(e) || HandleTouch(e) || e is InputEventKey tecla && (AtalhoDoModoBatalha(tecla) || AlternarPelaTecla(tecla)))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only a left press goes on. Releases and other buttons stay unhandled.
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } esquerdo) return;
        Entity alvo = EntidadeEm(esquerdo.Position);
        GameCursor.Kind acao = CursorPara(esquerdo.Position, alvo);
        // Any left click ends auto-walk and drops the current action target, even when it only
        // walks.
        PararCaminharSozinho();
        _actorId = 0;
        // 7 bytes: opcode, 4-byte NPC id, 1 byte.
        if (acao == GameCursor.Kind.Talk)
            GameClient.Instance.Map?.Send(new PacketWriter(0x0090, 7).U32(alvo.Id).U8(1), false);
        else if (acao == GameCursor.Kind.Attack)
            Atacar(alvo);
        else if (acao == GameCursor.Kind.Pick)
            TryPickGroundItem(esquerdo.Position);
        else
        {
            Camera3D cam = _camera.Camera;
            // A miss on the ground returns before SetInputAsHandled, so the click stays unhandled.
            if (_mapa == null || !_mapa.PickCell(cam.ProjectRayOrigin(esquerdo.Position), cam.ProjectRayNormal(esquerdo.Position), out Vector2I celula)) return;
            // A portal near the clicked cell wins even when that cell itself is not walkable.
            Vector2I? portal = PortalPerto(celula);
            if (portal == null && !PodeAndar(celula.X, celula.Y)) return;
            AndarAteCelula(portal ?? celula);
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Teclas barras_vida e cursor_chao: mostram ou escondem as barras de HP/SP e o cursor no chão, gravadas como as do /noctrl.</summary>
    private bool AlternarPelaTecla(InputEventKey tecla)
    {
        // Ignores releases and key repeat, so holding the key flips the option once.
        if (!tecla.Pressed || tecla.Echo) return false;
        if (Teclas.Bate("barras_vida", tecla)) Entity.EsconderBarras = !Entity.EsconderBarras;
        else if (Teclas.Bate("cursor_chao", tecla)) SemCursorNoChao = !SemCursorNoChao;
        else return false;
        SalvarComandos();
        return true;
    }

    /// <summary>O servidor aceitou o passo (0x0087).</summary>
    private void AoConfirmarAndar()
    {
        // Only the pending click and the pre-move timer are cleared. The walk destination stays.
        _celulaClicada = null;
        _tempoDePreMovimento = -1;
    }

    private void AoClicarMinimapa(Vector2I celula) => CaminharAte(celula);

    private void Sentar() => AlternarSentar();

    private void EnviarEmote(int emote) => EnviarEmocaoComIntervalo(emote);

    /// <summary>Cochicho (0x0096): nome em 24 bytes e o texto terminado em zero.</summary>
    private void EnviarPm(string nome, string texto)
    {
        if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrEmpty(texto) || GameClient.Instance.Map == null) return;
        byte[] corpo = Enc.FromDisplay(texto);
        // 29 = 2 opcode + 2 length field + 24 name + 1 final zero. A 10-byte text gives 39.
        var w = new PacketWriter(0x0096, 29 + corpo.Length).U16(0).Bytes(NameBytes(nome, 24));
        GameClient.Instance.Map.Send(w.Bytes(corpo).U8(0), true);
        PmWindow.Enviou(nome, texto);   // o servidor não devolve o cochicho: a minha linha entra na janela de PM
    }

    /// <summary>Texto em bytes do servidor num campo de tamanho fixo, terminado em zero.</summary>
    private static byte[] NameBytes(string texto, int tamanho)
    {
        var campo = new byte[tamanho];
        byte[] bytes = Enc.FromDisplay(texto ?? "");
        // At most tamanho - 1 bytes are copied, so the last byte stays zero. With 24, a longer
        // name is cut to 23 bytes. Null is treated as an empty string.
        Array.Copy(bytes, campo, Math.Min(bytes.Length, tamanho - 1));
        return campo;
    }

    private void Renascer() => Lambdas.Instancia.Renascer();

    private void VoltarSelecao() => Lambdas.Instancia.VoltarSelecao();

    private void PedirReviverComToken() => Lambdas.Instancia.PedirReviverComToken();

    private void EnviarNpc(PacketWriter w) => GameClient.Instance.Map?.Send(w, false);

    private void EnviarNpcVariavel(PacketWriter w) => GameClient.Instance.Map?.Send(w, true);

    private void AoEntrarFilhoClima(Node no) => Lambdas.Instancia.AoEntrarFilhoClima(no);

    private void MostrarMensagem(string texto) => _hud.AddChat(texto, ColInfo, ChatKind.System);

    private void MostrarErro(string texto)
    {
        Log.Error(texto);
        _hud.HideMapLoading();
        _hud.AddChat(texto, ColBad, ChatKind.System);
    }

    // Mascote, homúnculo e refino: os pedidos ao servidor
    private void PetMenu(int acao) => Lambdas.Instancia.PetMenu(acao);
    private void PetRename(string nome) => Lambdas.Instancia.PetRename(nome);
    private void PetCapture(uint id) => Lambdas.Instancia.PetCapture(id);
    private void PetAutoFeed(bool ligado) => Lambdas.Instancia.PetAutoFeed(ligado);
    private void HomunAutoFeed(bool ligado) => Lambdas.Instancia.HomunAutoFeed(ligado);
    private void HomunMenu(int acao) => Lambdas.Instancia.HomunMenu(acao);
    private void HomunRename(string nome) => Lambdas.Instancia.HomunRename(nome);
    private void HomunFollow(bool seguir) => Lambdas.Instancia.HomunFollow(seguir);
    private void HomunSkillUp(int skill) => Lambdas.Instancia.SubirSkill(skill);
    private void HomunUseSkill(uint alvo, int skill, int nivel) => Lambdas.Instancia.HomunUseSkill(alvo, skill, nivel);
    private void RefineSelectItem(InvItem item) => Lambdas.Instancia.RefineSelectItem(item);
    private void RefineItem(InvItem item, int material, bool bencao) => Lambdas.Instancia.RefineItem(item, material, bencao);
    private void RefineClose() => Lambdas.Instancia.RefineClose();

    /// <summary>Entidade sob o mouse (não o jogador); a mais perto da câmera ganha.</summary>
    private Entity EntidadeEm(Vector2 mouse)
    {
        Camera3D cam = _camera?.Camera;
        if (cam == null) return null;
        Entity melhor = null;
        float menor = float.MaxValue;
        foreach (Entity e in _entidades.Values)
        {
            // Behind-camera entities are skipped because unprojecting them would still give a
            // point on screen.
            if (e == _jogador || e.Sprite == null || !e.Visible || cam.IsPositionBehind(e.GlobalPosition) || !CaixaDaEntidadeNaTela(e, cam).HasPoint(mouse)) continue;
            // When boxes overlap, the entity nearest the camera is picked.
            float dist = cam.GlobalPosition.DistanceTo(e.GlobalPosition);
            if (dist < menor) { menor = dist; melhor = e; }
        }
        return melhor;
    }

    /// <summary>Caixa da entidade na tela, do pé até a cabeça, na escala do zoom.</summary>
    private Rect2 CaixaDaEntidadeNaTela(Entity e, Camera3D cam)
    {
        // Distance is clamped to at least 10, so the scale tops out at 6. At distance 60 the scale
        // is 1 (box 36×76 px). At 30 it is 2 (72×152).
        float escala = 60f / Mathf.Max(10f, _camera.Distance);
        Vector2 pe = cam.UnprojectPosition(e.GlobalPosition);
        // The box spans 18 px on each side of the foot, from 72 px above it to 4 px below, times
        // the scale.
        return new Rect2(pe.X - 18f * escala, pe.Y - 72f * escala, 36f * escala, 76f * escala);
    }

    /// <summary>Ataque pedido há menos de meio segundo: não repete.</summary>
    private bool AtaqueEmCurso() => Time.GetTicksMsec() - _actionAt < 500;

    private void AcaoSemAlvo() => ProximoAlvo();

    // Troca de mapa: o que pertence ao mapa que sai
    private void LimparSelecao()
    {
        _actorId = idDoAlvoEscolhido = idDoPersonagemSeguido = 0;
        entidadeSobOMouse = null;
        MostrarAnelDoAlvo(null);
        _hud.SetWalkTarget(null);
        _destinoDaCaminhada = _celulaClicada = null;
    }

    private void FecharJanelasDoMapa()
    {
        _hud.Shop.Close();
        if (captcha != null && GodotObject.IsInstanceValid(captcha)) captcha.Encerrar();
    }

    private void LimparEstadoDoMapa()
    {
        ClearGroundItems();
        LimparPlacas();
        // Nodes are freed before the dictionaries are cleared. Clearing first would drop the only
        // references and leave the nodes in the tree.
        foreach (ShopSign placa in _vendingShops.Values) if (GodotObject.IsInstanceValid(placa)) placa.QueueFree();
        foreach (Node3D no in unidadesNoChao.Values) if (GodotObject.IsInstanceValid(no)) no.QueueFree();
        _vendingShops.Clear(); unidadesNoChao.Clear(); celulaDaUnidade.Clear(); tipoDaUnidade.Clear(); donoDaUnidade.Clear();
        cancoesNoChao.Clear(); efeitosDeArea.Clear(); ultimoAtacantePorAlvo.Clear(); ultimoSomDeGolpePorAlvo.Clear(); estadosDeAparenciaPorId.Clear(); comPosturaFixa.Clear(); efeitoDaAuraPorId.Clear();
        PararCaminharSozinho();
    }

    private void LimparEfeitosDoMapa()
    {
        comAuraDesenhada.Clear();
        espelhosDeCristal.Clear();
        _efeitos = null;
    }

    /// <summary>Para os sons em laço que o mapa pediu.</summary>
    private void SilenciarSons() => sonsEmLoopDoServidor.Clear();

    private void PararOcarina()
    {
        // IsInstanceValid skips a node that is already freed. The field is reset either way.
        if (GodotObject.IsInstanceValid(_ocarinaTocando)) _ocarinaTocando.QueueFree();
        _ocarinaTocando = null;
    }

    /// <summary>Esquece o que se guardava de uma unidade que saiu da vista.</summary>
    private void LimparEstadoDe(uint id)
    {
        ultimoAtacantePorAlvo.Remove(id); ultimoSomDeGolpePorAlvo.Remove(id); estadosDeAparenciaPorId.Remove(id); comPosturaFixa.Remove(id); _barrasConhecidas.Remove(id);
    }

    /// <summary>A unidade sumiu: deixa de ser alvo, seguida ou mira.</summary>
    private void EsquecerEntidade(uint id)
    {
        if (_actorId == id) _actorId = 0;
        if (idDoAlvoEscolhido == id) idDoAlvoEscolhido = 0;
        if (idDoPersonagemSeguido == id) idDoPersonagemSeguido = 0;
        if (entidadeSobOMouse?.Id == id) entidadeSobOMouse = null;
    }

    /// <summary>Mapa vizinho montado em segundo plano: guarda se o jogador ainda está no mapa de origem.</summary>
    private void GuardarMapaVizinho(string chave, string mapaDeOrigem, Task<MapView> carga)
    {
        // Removed from the loading set even on failure, so the same key can be requested again.
        _mapasVizinhosCarregando.Remove(chave);
        // A faulted or cancelled load has no MapView to keep or free.
        if (!carga.IsCompletedSuccessfully) return;
        // Kept only while the scene is in the tree, the player is still on the origin map and no
        // copy is stored under the key. Otherwise the loaded node is freed.
        if (IsInsideTree() && mapaDeOrigem == Session.MapName && !_mapasVizinhos.ContainsKey(chave)) _mapasVizinhos[chave] = carga.Result;
        else carga.Result.QueueFree();
    }

    /// <summary>Antes da coleta depois de entrar: compacta também os objetos grandes.</summary>
    private static void LiberarRecursosNaoUsados() => GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

    /// <summary>Manda os pontos iniciais guardados até o servidor responder.</summary>
    private void ContinuarEnvioDosPontos(int envio)
    {
        // Resends the stored command and reschedules itself. The chain ends when PontosParaEnviar
        // returns null or the scene has left the tree.
        string cmd = CharSelectScreen.PontosParaEnviar(envio);
        if (cmd == null || !IsInsideTree()) return;
        EnviarChat(cmd);
        AgendarEnvioDosPontos(3d, envio);
    }

    private void MostrarVirtudes(Entity ent) => SincronizarVirtudes(ent, 0);

    private void ReforcarClimaDeTeste(World.WeatherKind clima)
    {
        // Only switches when it differs, so a weather already in place is not set again.
        if (_clima.Kind != clima) _clima.SetManual(clima);
    }

    // Comandos de GM: uso, por nome (24 bytes) e por conta (id ou nome na tela)
    private void Uso(string uso) => MostrarMensagem(Lang.F("Uso: {0}", uso));

    private bool PorNome(ushort opcode, string uso, string args)
    {
        // Always returns true, so the command counts as handled even when only the usage line is
        // shown. 26 = 2 opcode + 24-byte name.
        if (args.Length == 0) Uso(uso);
        else GameClient.Instance.Map?.Send(new PacketWriter(opcode, 26).Bytes(NameBytes(args, 24)), false);
        return true;
    }

    private bool PorConta(ushort opcode, string uso, string args)
    {
        // 6 = 2 opcode + 4-byte id. Id 0 means ResolverIdDoAlvo found nobody and already said so,
        // so nothing is sent.
        if (args.Length == 0) { Uso(uso); return true; }
        uint id = ResolverIdDoAlvo(args);
        if (id != 0) GameClient.Instance.Map?.Send(new PacketWriter(opcode, 6).U32(id), false);
        return true;
    }
}
