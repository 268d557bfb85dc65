using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>Ciclo de vida (segunda parte): respostas aos convites, entrada no mapa, alvo e o Assistente.</summary>
public partial class WorldScene
{
    // Respostas aos convites: o servidor espera o pacote de aceite ou recusa

    /// <summary>Convite de grupo (0x02C7): id do grupo e 1 para entrar.</summary>
    private static void AnswerPartyInvite(bool ok, uint partyId) => GameClient.Instance.Map?.Send(new PacketWriter(0x02C7, 7).U32(partyId).U8(ok ? 1 : 0), false);

    /// <summary>Convite de guilda (0x016B): id da guilda e 1 para entrar.</summary>
    private static void AnswerGuildInvite(uint guildId, bool accept) => GameClient.Instance.Map?.Send(new PacketWriter(0x016B, 10).U32(guildId).U32(accept ? 1u : 0u), false);

    /// <summary>Pedido de amizade (0x0208): conta, personagem e 1 para aceitar.</summary>
    private static void AnswerFriendRequest(bool ok, uint aid, uint cid) => GameClient.Instance.Map?.Send(new PacketWriter(0x0208, 14).U32(aid).U32(cid).U32(ok ? 1u : 0u), false);

    /// <summary>Pedido de adoção (0x01F7): conta e personagem de quem adota e 1 para aceitar.</summary>
    private static void AnswerAdoption(uint aid, uint cid, bool accept) => GameClient.Instance.Map?.Send(new PacketWriter(0x01F7, 14).U32(aid).U32(cid).U32(accept ? 1u : 0u), false);

    /// <summary>Pedido para entrar no grupo da agência (0x0AF8): personagem, conta e 1 para aceitar.</summary>
    private static void AnswerAgencyRequest(bool ok, uint first, uint second) => GameClient.Instance.Map?.Send(new PacketWriter(0x0AF8, 11).U32(first).U32(second).U8(ok ? 1 : 0), false);

    /// <summary>Chamada do campo de batalha (0x08E0): 1 entra, 2 desiste, com os dois nomes que vieram no chamado.</summary>
    private static void AnswerBattlefield(bool ok, byte[] first, byte[] second) => GameClient.Instance.Map?.Send(new PacketWriter(0x08E0, 51).U8(ok ? 1 : 2).Bytes(first).Bytes(second), false);

    /// <summary>Sensação (0x0254): grava o mapa do Sol, da Lua ou das Estrelas só quando aceito.</summary>
    private static void SaveFeelMap(int which, bool accept)
    {
        // Declining sends nothing. Only acceptance reaches the server.
        if (accept) GameClient.Instance.Map?.Send(new PacketWriter(0x0254, 3).U8(which), false);
    }

    // Troca automática de teste (TradeWatch): oferece poção e zeny, trava e confirma
    private void TradeScriptFirst() => Lambdas.Instancia.OferecerNaTrocaTeste();
    private void TradeScriptSecond() => Lambdas.Instancia.TravarTrocaTeste();
    private void TradeScriptFinal() => Lambdas.Instancia.ConfirmarTrocaTeste();

    /// <summary>Escolha no menu de teleporte (0x011B): a habilidade e o mapa da lista; fora da lista, "cancel".</summary>
    private readonly struct WarpMenuPacket
    {
        /// <summary>Destinos da última lista que o servidor mandou, na ordem do menu.</summary>
        public static List<string> Destinos = new();
        private readonly PacketWriter _pacote;
        public WarpMenuPacket(ushort skill, ushort indice) =>
            _pacote = new PacketWriter(0x011B, 20).U16(skill).Fixed(indice < Destinos.Count ? Destinos[indice] : "cancel", 16, false);
        public static implicit operator PacketWriter(WarpMenuPacket p) => p._pacote;
    }

    // Loja de cash: a lista chega em vários pacotes; abre quando param de chegar
    private void CashItensChegaram(int pedido)
    {
        // Only the current request number opens the shop. Callbacks left over from an earlier
        // request are ignored.
        if (pedido == seqDoPedidoCash) MostrarLojaCash();
    }

    private void CashPedidoExpirou(int pedido)
    {
        // On expiry the shop opens only if no items arrived. When items did arrive, opening is
        // left to CashItensChegaram.
        if (pedido == seqDoPedidoCash && itensDaLojaCash.Count == 0) MostrarLojaCash();
    }

    /// <summary>Vende para a loja de compra (0x0819): índice, item e quantidade de cada um.</summary>
    private void VenderParaComprador(uint compradorId, uint lojaId, List<(int Index, int Qtd)> itens)
    {
        // Size is 12 bytes of header (id, length, buyer, shop) plus 8 per item (U16 index, U32
        // item, U16 quantity). Three items make 36 bytes, and the value is written both as the
        // buffer size and the length field.
        var w = new PacketWriter(0x0819, 12 + itens.Count * 8).U16(12 + itens.Count * 8).U32(compradorId).U32(lojaId);
        foreach (var (indice, qtd) in itens)
            w.U16(indice).U32((uint)(Inventory.Items.TryGetValue(indice, out InvItem it) ? it.ItemId : 0)).U16(qtd);
        GameClient.Instance.Map?.Send(w, true);
    }

    // Mascote e cartas: rótulos da janela de escolha
    private static (string, string) EggLabel(int itemId) => (ItemDb.DisplayName(itemId, true), "");

    /// <summary>O ovo escolhido: choca o primeiro da lista com esse item.</summary>
    private void HatchChosen(List<int> indices, int itemId)
    {
        foreach (int indice in indices)
            if (Inventory.Items.TryGetValue(indice, out InvItem ovo) && ovo.ItemId == itemId) { Pet.Hatch?.Invoke(indice); return; }
    }

    private static (string, string) CardTargetLabel(int indice) => Inventory.Items.TryGetValue(indice, out InvItem it) ? (SlotName(it), "") : ("", "");

    /// <summary>Ícone de cada equipamento que aceita a carta: o item no índice.</summary>
    private static int InsertSupported(int indice) => Inventory.Items.TryGetValue(indice, out InvItem it) ? it.ItemId : 0;

    private void RefreshHud() => _hud.RefreshStatus();

    /// <summary>Fala em mapa de PK: o nome de quem fala some.</summary>
    private static string Embaralhar(string fala)
    {
        int i = fala.IndexOf(" : ", StringComparison.Ordinal);
        // A speaker name is hidden by swapping it for "[PK]" plus asterisks, keeping the text
        // before " : " the same length. For "abcdef : oi", i is 6, giving "[PK]**" + " : oi". With
        // i below 4, or no " : " at all (i is -1), the line is returned unchanged.
        return i < 4 ? fala : "[PK]" + new string('*', i - 4) + fala[i..];
    }

    /// <summary>Fim da conjuração: tira a barra de quem conjurava.</summary>
    private void EndCast(uint id)
    {
        // Ids not in view are ignored.
        if (_entidades.TryGetValue(id, out Entity e)) e.StopCast();
    }

    // Sala de bate-papo
    private static string NomeDoJogador() => Enc.ToDisplay(Session.Current?.Name ?? "");

    /// <summary>Quantos estão na sala atual: atualiza a sala e a placa dela.</summary>
    private void AtualizarUsuariosDaSala(int usuarios)
    {
        ChatRoomInfo sala = ChatRooms.FindById(ChatRooms.CurrentId);
        // With no current room, the count is discarded.
        if (sala == null) return;
        sala.Users = usuarios;
        AtualizarPlaca(sala.Owner, sala);
    }

    // Alvo e minimapa, a cada quadro
    /// <summary>Membros da guilda no mapa (posições avisadas pelo servidor).</summary>
    private IEnumerable<Vector2> MembrosDaGuildaNoMinimapa() => posicoesDaGuildaNoMinimapa.Values;

    /// <summary>Anel embaixo do alvo escolhido com TAB.</summary>
    private void AtualizarAnelDoAlvoEscolhido() => MostrarAnelDoAlvo(idDoAlvoEscolhido != 0 && _entidades.TryGetValue(idDoAlvoEscolhido, out Entity alvo) ? alvo : null);

    /// <summary>O alvo escolhido morreu ou saiu da vista: deixa de ser alvo.</summary>
    private void ConferirAlvoEscolhido()
    {
        // The chosen target is dropped once it leaves the entity table, dies or is freed.
        if (idDoAlvoEscolhido != 0 && (!_entidades.TryGetValue(idDoAlvoEscolhido, out Entity alvo) || alvo.IsDead || !GodotObject.IsInstanceValid(alvo))) idDoAlvoEscolhido = 0;
    }

    // Assistente: a configuração do personagem, que a janela edita
    public static event Action AssistenteAlterado;
    private static bool _assistenteSujo;

    /// <summary>A janela mudou a configuração: grava no fim do quadro.</summary>
    public static void AssistenteSujar()
    {
        // A dirty flag folds every change made in one frame into a single deferred save. Later
        // calls before the save runs do nothing.
        if (_assistenteSujo) return;
        _assistenteSujo = true;
        Callable.From(GravarAssistente).CallDeferred();
    }

    private static void GravarAssistente()
    {
        // The flag is cleared before saving, so a change made during or after Salvar schedules a
        // new save.
        _assistenteSujo = false;
        Assistente.Salvar(NomeDoJogador());
    }

    /// <summary>Lê a configuração do Assistente do personagem que entrou.</summary>
    private static void CarregarAssistente()
    {
        Assistente = AssistenteCfg.Carregar(NomeDoJogador());
        AssistenteAlterado?.Invoke();
    }

    /// <summary>Nó que agrupa as entidades da cena.</summary>
    private Node3D CriarEntidades()
    {
        var raiz = new Node3D { Name = "Entidades" };
        AddChild(raiz);
        return raiz;
    }

    /// <summary>Conexão perdida ou entrada recusada: volta para o login com o motivo.</summary>
    private void Voltar(string motivo) => GameClient.Instance.ShowLogin(motivo);

    /// <summary>Pacote recebido: no diagnóstico, anota o id e o tamanho.</summary>
    private static void AnotarPacoteRecebido(Packet p)
    {
        if (Log.Diag) Log.Info($"[map] <- 0x{p.Id:X4} ({p.Data.Length} bytes)");
    }

    /// <summary>O jogador chegou ao destino do clique (o servidor já confirmou o passo): tira a marca do chão.</summary>
    private void TirarMarcaAoChegar()
    {
        // The ground mark is cleared only with a destination set, no clicked cell pending, and the
        // player standing still.
        if (_destinoDaCaminhada == null || _celulaClicada != null || _jogador == null || _jogador.IsWalking) return;
        _destinoDaCaminhada = null;
        if (GodotObject.IsInstanceValid(_marcadorNoChao)) _marcadorNoChao.Mostrar(_mapa, null);
    }

    /// <summary>Saindo da cena: solta as referências estáticas ao jogador.</summary>
    private void SoltarReferenciasDoJogador()
    {
        // These statics outlive the scene. They are cleared so nothing keeps pointing at the
        // player once it is gone.
        Effects.Passos.Jogador = null;
        Entity.IdDoJogador = 0;
        Effects.EffectManager.Eu = null;
    }

    /// <summary>Mirando uma habilidade: o anel vai para quem está sob o mouse.</summary>
    private void MostrarAnelNaMira(Entity mira)
    {
        if (mira != null) MostrarAnelDoAlvo(mira);
    }

    /// <summary>Outro jogador com Ctrl apertado: dá para atacar (PvP).</summary>
    private bool PodeAtacarJogador(Entity e) => e.Kind == EntityKind.Player && e != _jogador && !e.IsDead && Input.IsKeyPressed(Key.Ctrl);

    /// <summary>A unidade saiu da vista pelo motivo (1 = morreu): some da cena, o morto depois da queda.</summary>
    private void RemoverEntidade(Entity ent, int tipo)
    {
        if (ent == _jogador) return;
        // Any reason other than 1 removes the unit at once. A death plays Die first and removes it
        // after 1.5 s, so the fall can be seen. The local player is never removed here.
        if (tipo != 1) { RemoverEntidade(ent.Id, ent); return; }
        ent.Die();
        GetTree().CreateTimer(1.5).Timeout += () => RemoverEntidade(ent.Id, ent);
    }

    /// <summary>Nível da água dos reflexos: o dado ou, sem ele, o da célula do jogador.</summary>
    private void SetAgua(float? nivel)
    {
        if (_mapa == null) return;
        if (nivel == null && _jogador != null) _mapa.AguaDaCelula((int)_jogador.CellX, (int)_jogador.CellY);
        reflexos.WaterY = nivel ?? _mapa.WaterY;
    }

    // Comandos do chat
    /// <summary>"@nome fala" é cochicho quando o nome é de alguém conhecido (amigo, na tela ou o último que cochichou); senão é comando.</summary>
    private bool SussurrarSeConhecido(string msg)
    {
        // The leading '@' is dropped, and the rest is split once at the first space into name and
        // message.
        string[] partes = msg[1..].Split(' ', 2);
        // A missing or blank message returns false, so the text is handled as a command instead.
        if (partes.Length < 2 || partes[1].Trim().Length == 0) return false;
        string nome = partes[0];
        // Names match case-insensitively against the last whisperer, every friend, and every
        // player entity in view. Any single match is enough.
        bool conhecido = nome.Equals(ultimoQueSussurrou, StringComparison.OrdinalIgnoreCase);
        foreach (FriendInfo amigo in Friends.List.Values) conhecido |= nome.Equals(amigo.Name, StringComparison.OrdinalIgnoreCase);
        foreach (Entity e in _entidades.Values) conhecido |= e.Kind == EntityKind.Player && nome.Equals(e.Name, StringComparison.OrdinalIgnoreCase);
        if (conhecido) EnviarPm(nome, partes[1].Trim());
        return conhecido;
    }

    /// <summary>Chat do grupo (0x0108): "nome : fala".</summary>
    private void EnviarChatDoGrupo(string fala) => Enviar(fala);

    /// <summary>Fala num canal (#trade, #global): vai pelo chat comum com o nome do canal na frente.</summary>
    private void FalarNoCanal(string canal, string texto)
    {
        // Blank text shows usage instead of sending an empty channel line.
        if (texto.Trim().Length == 0) Uso(canal + " mensagem");
        else EnviarChat(canal + " " + texto.Trim());
    }

    /// <summary>/clima: liga o clima pedido pelo nome, ou volta ao automático.</summary>
    private void ComandoClima(string nome)
    {
        // An empty name or "auto" returns the weather to automatic.
        if (nome is "" or "auto") { _clima.SetAuto(); MostrarMensagem(Lang.F("Clima: {0}", World.WeatherSystem.Label(_clima.Kind))); return; }
        // An unknown name shows usage listing every known name plus "auto".
        if (!World.WeatherSystem.Names.TryGetValue(nome, out World.WeatherKind clima)) { Uso("/clima " + string.Join("|", World.WeatherSystem.Names.Keys) + "|auto"); return; }
        _clima.SetManual(clima);
        MostrarMensagem(Lang.F("Clima: {0}", World.WeatherSystem.Label(clima)));
    }

    // Janelas pedidas pelo servidor
    private void CloseAllWindows()
    {
        Node raiz = _hud.GetNodeOrNull("HudRoot");
        // Without HudRoot there is nothing to close.
        if (raiz == null) return;
        foreach (Node no in raiz.GetChildren())
            if (no is ThemedWindow janela && janela.Visible) janela.Close();
    }

    private void OpenStorage() => _hud.StorageWin?.Open();

    /// <summary>Abre (ou fecha) as coleções de mapas.</summary>
    private void AlternarColecoes()
    {
        // The window is created again when it was never made or has been freed.
        if (colecao == null || !GodotObject.IsInstanceValid(colecao))
        {
            colecao = new ColecaoWindow { Pedir = Consultar };
            _hud.GetNode<Control>("HudRoot").AddChild(colecao);
        }
        if (colecao.Visible) colecao.Close();
        else { colecao.Open(); colecao.Carregando(); Consultar("GRID", "x", colecao.Grade); }
    }

    /// <summary>Nota da IA do homúnculo/mercenário no chat (/traceai).</summary>
    private void HomunNote(string texto) => Aviso(texto);

    /// <summary>Confirmou fechar a loja de compra.</summary>
    private void ConfirmarFecharLoja(bool ok)
    {
        if (ok) FecharLojaDeCompra();
    }

    /// <summary>Carrinho escolhido na janela do servidor (0x0980): a identidade do pedido e o modelo.</summary>
    private static void TrocarCarrinho(uint pedido, int tipo) => GameClient.Instance.Map?.Send(new PacketWriter(0x0980, 7).U32(pedido).U8(tipo), false);

    // Juntar pilhas: item -> índices da mochila com ele
    private static (string, string) InfoDaPilha(Dictionary<int, List<int>> pilhas, int itemId) => (ItemDb.DisplayName(itemId, true), Lang.F("{0} pilhas", pilhas[itemId].Count));

    /// <summary>Pede para juntar as pilhas do item (0x096E): os índices delas.</summary>
    private static void JuntarPilha(Dictionary<int, List<int>> pilhas, int itemId)
    {
        List<int> indices = pilhas[itemId];
        // Size is 4 bytes of id and length plus 2 per inventory index. Five stacks make 14 bytes.
        var w = new PacketWriter(0x096E, 4 + indices.Count * 2).U16(4 + indices.Count * 2);
        foreach (int indice in indices) w.U16(indice);
        GameClient.Instance.Map?.Send(w, true);
    }

    // Verificação anti-macro (captcha)
    private static ImageTexture ImagemDoCaptcha(byte[] dados)
    {
        var img = new Image();
        // BMP is tried first and PNG second. Null comes back when neither decodes.
        if (img.LoadBmpFromBuffer(dados) != Error.Ok && img.LoadPngFromBuffer(dados) != Error.Ok) return null;
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Shader das muralhas (a cor do uniforme "cor") e do piso do desafio (a cor de cada instância), sem luz.</summary>
    private static Shader BuildMuralhaShader(bool piso) => new()
    {
        Code = piso
            ? "shader_type spatial;\nrender_mode unshaded;\nvarying vec4 c;\nvoid vertex() { c = COLOR; }\nvoid fragment() { ALBEDO = c.rgb; }\n"
            : "shader_type spatial;\nrender_mode unshaded, cull_disabled;\nuniform vec4 cor : source_color;\nvoid fragment() { ALBEDO = cor.rgb; ALPHA = cor.a; }\n"
    };

    /// <summary>Linha do Discord: o mapa onde o jogador está, ou de volta ao menu.</summary>
    private static void AtualizarDiscord(string mapa) => DiscordPresenca.Definir(mapa == null ? Lang.T("No menu") : Lang.F("Jogando em {0}", MapNames.Display(mapa.Replace(".gat", ""))));

    /// <summary>Mapa novo montado: status e a linha do Discord.</summary>
    private void AtualizarHudDoMapa()
    {
        _hud.RefreshStatus();
        AtualizarDiscord(Session.MapName);
    }

    /// <summary>Depois de entrar: missões, guilda e o mapa-múndi redesenhados para o mapa novo.</summary>
    private void RefrescarMinimapas()
    {
        // Outside the tree the HUD is not touched.
        if (!IsInsideTree()) return;
        _hud.SetMinimapQuests(_missoesNoMinimapa.Values);
        _hud.SetMinimapGuilda(MembrosDaGuildaNoMinimapa());
        _hud.WorldMap?.QueueRedraw();
    }

    // Habilidades
    /// <summary>Grafite e caixa falante (0x0190): nível, habilidade, célula e o texto (80 bytes).</summary>
    private static void EscreverTextoNoChao(int skill, int nivel, Vector2I celula, string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        // 2 bytes id + 4 × U16 + 80 bytes of text = 90. Blank text sends nothing, and the text is
        // trimmed before it fills the 80 bytes.
        GameClient.Instance.Map?.Send(new PacketWriter(0x0190, 90).U16(nivel).U16(skill).U16(celula.X).U16(celula.Y).Fixed(texto.Trim(), 80), false);
    }

    /// <summary>Mais um golpe da habilidade de vários golpes, se quem bate não saiu do lugar.</summary>
    private static void GolpeExtra(Entity origem, Vector3 posicao)
    {
        // The extra hit plays only while the attacker is valid, alive and still at the position
        // captured when the skill began.
        if (GodotObject.IsInstanceValid(origem) && !origem.IsDead && origem.Position == posicao) origem.Attack(GolpeExtraMs);
    }

    private const int GolpeExtraMs = 200;

    /// <summary>O golpe da habilidade chega: o alvo apanha (menos com Vigor, ação 9), soa a pancada e mostra o dano.</summary>
    private void AoImpacto(Entity alvo, int skill, int dano, int golpes, int acao)
    {
        if (!GodotObject.IsInstanceValid(alvo) || alvo.IsDead) return;
        // The hurt animation needs positive damage. It is skipped for action 9.
        if (dano > 0 && acao != 9) alvo.MonsterAction("hurt");
        bool noJogador = alvo == _jogador;
        // Damage is marked as the player's own only on other targets whose last recorded attacker
        // is the player.
        MostrarDano(alvo, dano, !noJogador && ultimoAtacantePorAlvo.TryGetValue(alvo.Id, out var quem) && quem.ent == _jogador, noJogador);
        if (Log.Diag) Log.Info($"[dano] habilidade {skill}: {dano} em {alvo.Name} ({golpes} golpe(s))");
    }
}
