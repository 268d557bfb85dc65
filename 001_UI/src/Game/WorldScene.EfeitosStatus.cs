/*
 * Registers packet handlers for several feature groups, runs extra per-frame HUD work, and keeps
 * persistent visual effects in step with entity states. The persistent effects cover status
 * effects, spheres, amulets, auras, hats and monster effects. Each effect is spawned with a string
 * tag such as "aura:id" or "hat:id:state", so a later RemoveTag with the same string clears it.
 * Sets and dictionaries keyed by entity id record what is drawn. Lookup tables from EFST names to
 * status ids are built lazily on first use. AtualizarEfeitosPersistentes runs once per second to
 * prune entries for entities no longer in _entidades and to redraw auras, hats and monster
 * effects.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>
    /// Indexer assignment replaces any handler already registered for these ids, while TryAdd keeps
    /// an existing handler for 2076 and 2532 and adds one only when the slot is empty.
    /// </summary>
    private void RegistrarPacotesDiversos()
    {
        this._handlers[2068] = new Action<Packet>(HandleCompradorAbriu);
        this._handlers[2070] = new Action<Packet>(HandleCompradorFechou);
        this._handlers[2072] = new Action<Packet>(HandleCompradorLista);
        this._handlers[2084] = new Action<Packet>(HandleCompradorFalhou);
        this._handlers.TryAdd(2076, new Action<Packet>(HandleShoplistBuyAck));
        this._handlers.TryAdd(2532, new Action<Packet>(HandleCompradorVenda));
    }
    /// <summary>
    /// Takes the frame delta. Shows the minimap shortcuts only when the map is ready, nothing is
    /// loading and Classico is off, and it always hides the collections button. It then drives the
    /// test sequences, the pending reward window and the throttled corner label.
    /// </summary>
    private void ProcessarHudExtra(double delta)
    {
        if (this.atalhosDoMinimapa != null)
        {
            this.atalhosDoMinimapa.Visible = this._mapaPronto && !this._carregando && !Classico.Ligado;
        }
        if (this.botaoColecoes != null)
        {
            this.botaoColecoes.Visible = false;
        }
        // The test runs only once: tempoDoTeste accumulates delta, and after 9 seconds it is set
        // to -1, which fails the ">= 0.0" check on every later frame.
        if ((TestRoleta || TestColecao) && this._mapaPronto && this.tempoDoTeste >= 0.0)
        {
            double tempo = this.tempoDoTeste + delta;
            this.tempoDoTeste = tempo;
            if (tempo > 9.0)
            {
                this.tempoDoTeste = -1.0;
                if (TestColecao)
                {
                    this.AlternarColecoes();
                    // Both timers start at the same moment, so the detail request fires 3 seconds
                    // after the window opens and the close fires 5 seconds after it, not 8.
                    base.GetTree().CreateTimer(3.0, true, false, false).Timeout += new Action(this.ColecaoPedirDetalhe);
                    base.GetTree().CreateTimer(5.0, true, false, false).Timeout += new Action(this.FecharColecao);
                }
                else
                {
                    Log.Info(string.Format("[roleta] teste: antes, andando de ({0},{1})", this._jogador.CellX, this._jogador.CellY));
                    // Sends packet 863 with a cell four columns to the right of the player's
                    // current cell and the same row. RoletaTesteAntes then runs 4 seconds later.
                    GameClient.Instance.Map?.Send(new PacketWriter(863, 5).Pos((int)this._jogador.CellX + 4, (int)this._jogador.CellY, 0), false);
                    base.GetTree().CreateTimer(4.0, true, false, false).Timeout += new Action(this.RoletaTesteAntes);
                }
            }
        }
        this.AtualizarPresencaNosAtalhos();
        // The pending reward waits until the scene has been continuously ready for 1.5 seconds.
        // Any frame where a condition fails resets the accumulator. For example, with deltas of
        // 0.5 the window opens on the third ready frame.
        ValueTuple<int, bool>? pendente = this._premiacao;
        if (pendente != null && this._mapaPronto && !this._carregando && !this._telaDeCarregamento && this._jogador != null && !this._hud.Carregando)
        {
            (int valor, bool marcado) = pendente.GetValueOrDefault();
            this.tempoComPremiacaoPendente += delta;
            if (this.tempoComPremiacaoPendente >= 1.5)
            {
                // The pending value is cleared even when TestSemLogueGanhe suppresses the window,
                // so the reward is not retried on later frames.
                this._premiacao = null;
                this.tempoComPremiacaoPendente = 0.0;
                if (!WorldScene.TestSemLogueGanhe)
                {
                    LogueGanheWindow.Mostrar((Control)this._hud.GetChild(0, false), valor, marcado);
                }
            }
        }
        else
        {
            this.tempoComPremiacaoPendente = 0.0;
        }
        this.AvancarTesteCash(delta);
        // Counts down the label refresh. While time remains the method returns here; when the
        // countdown reaches zero it reloads to 0.5, so the label updates at most twice per second.
        double restante = this.tempoAteAtualizarRotulo - delta;
        this.tempoAteAtualizarRotulo = restante;
        if (restante > 0.0)
        {
            return;
        }
        this.tempoAteAtualizarRotulo = 0.5;
        string texto = "";
        if (this.textoDoRotuloNoCanto != null)
        {
            texto = this.textoDoRotuloNoCanto;
        }
        // A null or empty text only hides an existing label and never creates one.
        if (texto.Length == 0)
        {
            if (this.rotuloNoCanto != null)
            {
                this.rotuloNoCanto.Visible = false;
            }
            return;
        }
        // The label is created lazily and is rebuilt if Godot has freed the previous instance. It
        // is anchored top-right, with offsets that span from 330 px to 14 px left of the right
        // edge and from 352 px to 432 px down.
        if (this.rotuloNoCanto == null || !Godot.GodotObject.IsInstanceValid(this.rotuloNoCanto))
        {
            this.rotuloNoCanto = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled
            };
            this.rotuloNoCanto.AddThemeFontOverride("font", HudStyle.Bold);
            this.rotuloNoCanto.AddThemeFontSizeOverride("font_size", 13);
            this.rotuloNoCanto.AddThemeConstantOverride("outline_size", 5);
            this.rotuloNoCanto.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
            this.rotuloNoCanto.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.55f, 1f));
            this.rotuloNoCanto.SetAnchorsPreset(Control.LayoutPreset.TopRight, false);
            this.rotuloNoCanto.OffsetLeft = -330f;
            this.rotuloNoCanto.OffsetRight = -14f;
            this.rotuloNoCanto.OffsetTop = 352f;
            this.rotuloNoCanto.OffsetBottom = 432f;
            // Attached under the HUD's first child, the same parent used by the reward and
            // memorial windows.
            this._hud.GetChild(0, false).AddChild(this.rotuloNoCanto, false, Node.InternalMode.Disabled);
        }
        this.rotuloNoCanto.Visible = true;
        this.rotuloNoCanto.Text = texto;
    }
	/// <summary>
	/// Returns the cached memorial window, recreating it under the HUD's first child when it was
	/// never built or has been freed.
	/// </summary>
	private MemorialWindow ObterMemorial()
	{
		if (this.memorial == null || !Godot.GodotObject.IsInstanceValid(this.memorial))
		{
			return this.memorial = MemorialWindow.Criar((Control)this._hud.GetChild(0, false));
		}
		return this.memorial;
	}
	/// <summary>
	/// One PacotesDeCampo instance serves every battlefield handler and reaches the scene through
	/// Cena.
	/// </summary>
	private void RegistrarPacotesDeCampo()
	{
		WorldScene.PacotesDeCampo handlers = new WorldScene.PacotesDeCampo();
		handlers.Cena = this;
		this._handlers[717] = new Action<Packet>(handlers.OnMemorialInfo);
		Action<Packet> anterior;
		// The existing handler for 718 must be read before it is overwritten below, so that
		// OnMemorialNotice can receive it through AvisoAnterior. Reversing the two lines would
		// store the new handler, or null.
		handlers.AvisoAnterior = this._handlers.TryGetValue(718, out anterior) ? anterior : null;
		this._handlers[718] = new Action<Packet>(handlers.OnMemorialNotice);
		this._handlers[734] = new Action<Packet>(handlers.OnBattlefieldScore);
		this._handlers[732] = new Action<Packet>(handlers.OnBattlefieldChat);
		this.IgnorarPacotes(new ushort[]
		{
			733,
			735,
			2574
		});
		this._handlers[2264] = new Action<Packet>(handlers.OnQueueJoinResult);
		this._handlers[2265] = new Action<Packet>(handlers.OnQueuePosition);
		this._handlers[2267] = new Action<Packet>(handlers.OnQueueLeaveResult);
		this._handlers[2271] = new Action<Packet>(OnBattlefieldInvite);
	}
	/// <summary>
	/// A blank or whitespace name only prints the usage line. Otherwise it sends packet 2263 with
	/// the type as U16, followed by the trimmed name written with Fixed at width 24.
	/// </summary>
	private void PedirCampoDeBatalha(string campo, int tipo)
	{
		if (string.IsNullOrWhiteSpace(campo))
		{
			this._hud.AddChat("Uso: /bg nome-do-campo   (ou /bgsair nome-do-campo)", WorldScene.ijn, ChatKind.System);
			return;
		}
		GameClient.Instance.Map?.Send(new PacketWriter(2263, 28).U16(tipo).Fixed(campo.Trim(), 24, true), false);
	}
	/// <summary>
	/// The delegates handed to Guild are cached in static Lambdas fields, so each later
	/// registration reuses the same delegate instance instead of allocating a new one.
	/// </summary>
	private void RegistrarPacotesDeGuilda()
	{
		this._handlers[354] = new Action<Packet>(HandleGuildSkills);
		Guild.PedirSkills = (WorldScene.Lambdas.pedirSkillsDaGuilda ?? (WorldScene.Lambdas.pedirSkillsDaGuilda = new Action(WorldScene.Lambdas.Instancia.PedirSkillsDaGuilda)));
		Guild.SubirSkill = (WorldScene.Lambdas.subirSkillDaGuilda ?? (WorldScene.Lambdas.subirSkillDaGuilda = new Action<int>(WorldScene.Lambdas.Instancia.SubirSkillDaGuilda)));
		this._handlers[332] = new Action<Packet>(HandleGuildRelacoes);
		this._handlers[352] = new Action<Packet>(HandleGuildTabela);
	}
	/// <summary>
	/// Prints an error when the player has no guild.
	/// </summary>
	private void MostrarHabilidadesDaGuilda()
	{
		if (!Guild.InGuild)
		{
			this._hud.AddChat("Voce nao esta em uma guilda.", WorldScene.ColBad, ChatKind.Guild);
			return;
		}
		// With no skills cached, it only issues the requests and asks the player to repeat the
		// command. The list shown below is filled only after a reply arrives.
		if (this.skillsDaGuilda.Count == 0)
		{
			Guild.RequestInfo?.Invoke();
			GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(3U), false);
			this._hud.AddChat("Pedindo as habilidades da guilda... repita o comando.", WorldScene.ijn, ChatKind.Guild);
			return;
		}
		List<string> list = [];
		foreach (ValueTuple<int, int, string, bool> habilidade in this.skillsDaGuilda)
		{
			int skillId = habilidade.Item1;
			int nivel = habilidade.Item2;
			string nome = habilidade.Item3;
			bool podeSubir = habilidade.Item4;
			// Each entry shows the SkillDb name, falling back to the name stored with the skill,
			// plus the level. "(+)" is appended only when the skill can be raised, the player is
			// master and points remain. Example: skill level 3, raisable, master with 2 points
			// gives "Name  Nv.3  (+)".
			list.Add((SkillDb.Name(skillId, nome) ?? nome) + "  Nv." + nivel.ToString() + ((podeSubir && Guild.IsMaster && this.pontosDeSkillDaGuilda > 0) ? "  (+)" : ""));
		}
		// The chosen index is passed to SubirGuildSkill, so the order of the list must match the
		// order of skillsDaGuilda.
		this._dialogoNpc.Choose(Lang.F("Habilidades da guilda\nPontos: {0}", [this.pontosDeSkillDaGuilda]) + (Guild.IsMaster ? ("\n" + Lang.T("Clique para subir um nivel.")) : ""), list, new Action<int>(this.SubirGuildSkill), WorldScene.Lambdas.cancelarSkillsDaGuilda ?? (WorldScene.Lambdas.cancelarSkillsDaGuilda = new Action(WorldScene.Lambdas.Instancia.CancelarSkillsDaGuilda)));
	}
	private void MostrarAliancasDaGuilda()
	{
		if (!Guild.InGuild)
		{
			this._hud.AddChat("Voce nao esta em uma guilda.", WorldScene.ColBad, ChatKind.Guild);
			return;
		}
		// When no relations are cached, it sends request 335 with value 0 and prints the no-allies
		// line in the same call.
		if (this.relacoesDaGuilda.Count == 0)
		{
			GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(0U), false);
			this._hud.AddChat("Sua guilda nao tem aliadas nem inimigas.", WorldScene.corDosAvisosDaGuilda, ChatKind.Guild);
			return;
		}
		foreach (ValueTuple<bool, string> relacao in this.relacoesDaGuilda)
		{
			bool inimiga = relacao.Item1;
			string nome = relacao.Item2;
			// Enemies are printed in the ColBad colour and allies in the guild notice colour, in
			// the order stored in relacoesDaGuilda.
			this._hud.AddChat(Lang.F(inimiga ? "Inimiga: {0}" : "Aliada: {0}", [nome]), inimiga ? WorldScene.ColBad : WorldScene.corDosAvisosDaGuilda, ChatKind.Guild);
		}
	}
	/// <summary>
	/// The usage check runs before the master check, so malformed input shows usage even for
	/// non-masters.
	/// </summary>
	private void MudarCargoDaGuilda(string argumentos)
	{
		// Splits into at most two parts, the rank number and the rest as the new name, so names
		// may contain spaces.
		string[] array = (argumentos ?? "").Trim().Split(' ', 2, StringSplitOptions.None);
		int num;
		if (array.Length < 2 || !int.TryParse(array[0], out num) || num < 1 || num > 20)
		{
			this._hud.AddChat("Uso: /cargo numero(1-20) novo nome", WorldScene.ijn, ChatKind.Guild);
			return;
		}
		if (!Guild.IsMaster)
		{
			this._hud.AddChat("So o lider da guilda muda os cargos.", WorldScene.ColBad, ChatKind.Guild);
			return;
		}
		// Converts the 1-20 rank to a zero-based position. For example, "/cargo 3 Tesoureiro"
		// gives position 2.
		int posicao = num - 1;
		ValueTuple<int, int> valueTuple;
		int modo;
		int imposto;
		// Keeps the rank's current mode and tax from cargosDaGuilda, or uses 0 for both when the
		// rank is not cached, so only the name changes.
		if (this.cargosDaGuilda.TryGetValue(posicao, out valueTuple))
		{
			modo = valueTuple.Item1;
			imposto = valueTuple.Item2;
		}
		else
		{
			modo = 0;
			imposto = 0;
		}
		// Writes the position twice, around the mode, then the tax and the trimmed name at width
		// 24.
		PacketWriter packetWriter = new PacketWriter(353, 44).U16(44).U32((uint)posicao).U32((uint)modo).U32((uint)posicao).U32((uint)imposto).Fixed(array[1].Trim(), 24, true);
		GameClient.Instance.Map?.Send(packetWriter, true);
		// Sends 335 with value 2 after the change.
		GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(2U), false);
	}
	/// <summary>
	/// Does nothing when the entity is unknown or the flag already matches. Otherwise it refreshes
	/// the look and re-applies states, passing true only for the local player.
	/// </summary>
	private void DefinirTodasMontarias(uint id, bool ligado)
	{
		Entity entity;
		if (!this._entidades.TryGetValue(id, out entity) || entity.TodasMontarias == ligado)
		{
			return;
		}
		entity.TodasMontarias = ligado;
		entity.RefreshLook();
		entity.ApplyStates(entity == this._jogador);
	}
	/// <summary>
	/// Handles only statuses 1675 and 1680, which map to jobs 4356 and 4357. Any other status falls
	/// through and changes nothing.
	/// </summary>
	private void AplicarTransformacao(uint id, int status, bool ligado)
	{
		int job;
		switch (status)
		{
		case 1675:
		case 1680:
		{
			job = ((status == 1675) ? 4356 : 4357);
			// The local account's transformation is tracked even when its entity is not loaded.
			// Turning a status off clears it only if it still holds that status's job.
			if (id == Session.AccountId)
			{
				if (ligado)
				{
					this.minhaTransformacao = job;
				}
				else if (this.minhaTransformacao == job)
				{
					this.minhaTransformacao = 0;
				}
			}
			Entity entity;
			if (!this._entidades.TryGetValue(id, out entity))
			{
				break;
			}
			// On: the new job. Off: 0 only if the entity shows this job; otherwise its current
			// value is kept. For example, switching 1680 off while 4356 is shown leaves 4356.
			int novo = (ligado ? job : ((entity.Transformado == job) ? 0 : entity.Transformado));
			if (novo == entity.Transformado)
			{
				break;
			}
			entity.Transformado = novo;
			entity.RefreshLook();
			entity.ApplyStates(entity == this._jogador);
			break;
		}
		}
	}
	/// <summary>
	/// Handles statuses 621 and 665. The form is valor when the status turns on with a positive
	/// value; otherwise it is 0. An unchanged form skips the refresh.
	/// </summary>
	private void AplicarFormaDeMonstro(uint id, int status, bool ligado, int valor)
	{
		switch (status)
		{
		case 621:
		case 665:
		{
			Entity entity;
			if (!this._entidades.TryGetValue(id, out entity))
			{
				break;
			}
			int forma = ((ligado && valor > 0) ? valor : 0);
			if (forma == entity.FormaDeMonstro)
			{
				break;
			}
			entity.FormaDeMonstro = forma;
			entity.RefreshLook();
			// Body poses are rebuilt after the look refresh and before states are re-applied.
			entity.PosesDoCorpoNovo();
			entity.ApplyStates(entity == this._jogador);
			break;
		}
		}
	}
	/// <summary>
	/// For 2435, 2436 and 406, the previous handler is captured before it is replaced, so the new
	/// handlers can chain to it. If this runs before those handlers are registered, the Anterior
	/// fields stay null.
	/// </summary>
	private void RegistrarPacotesDeStatus()
	{
		WorldScene.PacotesDeStatus handlers = new WorldScene.PacotesDeStatus();
		handlers.Cena = this;
		Action<Packet> action;
		handlers.AnteriorComTempo = this._handlers.TryGetValue(2435, out action) ? action : null;
		this._handlers[2435] = new Action<Packet>(handlers.OnBuffStartVisual);
		Action<Packet> action2;
		handlers.AnteriorNaVisao = this._handlers.TryGetValue(2436, out action2) ? action2 : null;
		this._handlers[2436] = new Action<Packet>(handlers.OnBuffEnterVisual);
		Action<Packet> action3;
		handlers.AnteriorSemTempo = this._handlers.TryGetValue(406, out action3) ? action3 : null;
		this._handlers[406] = new Action<Packet>(handlers.OnBuffChangeVisual);
		this._handlers[2619] = new Action<Packet>(handlers.OnHatEffect);
		this._handlers[464] = new Action<Packet>(handlers.OnSpirits);
		this._handlers[481] = new Action<Packet>(handlers.OnSpirits2);
		this._handlers[2920] = new Action<Packet>(handlers.OnSpiritsExtended);
		this._handlers[2931] = new Action<Packet>(handlers.OnSpirits3);
		this._handlers[2255] = new Action<Packet>(handlers.OnSpiritCharms);
		this._handlers[2019] = new Action<Packet>(handlers.OnItemListWindowOpen);
		this._handlers[1088] = new Action<Packet>(handlers.OnMillenniumShields);
	}
    /// <summary>
    /// The old amulet tag is removed before any validation, so a call with an invalid type or zero
    /// quantity clears the display. Type must be 1-4 and the count is capped at 10. For example,
    /// type 2 with 12 gives "amuletos_2_10".
    /// </summary>
    private void AplicarAmuletos(uint id, int tipo, int quantidade)
    {
        if (this._efeitos == null)
        {
            return;
        }
        string marca = "amuletos:" + id.ToString();
        this._efeitos.RemoveTag(marca);
        Entity entity;
        if (tipo < 1 || tipo > 4 || quantidade <= 0 || !this._entidades.TryGetValue(id, out entity))
        {
            return;
        }
        this._efeitos.Spawn(string.Format("amuletos_{0}_{1}", tipo, Math.Min(quantidade, 10)), new EffectContext
        {
            Owner = entity,
            Persistent = true,
            Tag = marca
        });
    }
    private void AplicarEfeitoDeStatus(uint id, int status, bool ligado)
    {
        if (this._efeitos == null)
        {
            return;
        }
        // -2 marks "not looked up yet". The lookup runs once, and a result of 0 or below disables
        // the confusion sound.
        if (this.idDoEfstConfusao == -2)
        {
            this.idDoEfstConfusao = BuffBar.IdDoEfst("EFST_CONFUSION");
        }
        Entity alvo;
        if (ligado && status == this.idDoEfstConfusao && this.idDoEfstConfusao > 0 && this._entidades.TryGetValue(id, out alvo) && this._mapa != null)
        {
            SoundManager.PlayAt("_confusion", alvo.Position, this._mapa.Root);
        }
        // Appearance state is updated for every status before the effect table is consulted, so
        // hats and aura suppression follow statuses that have no mapped effect.
        this.AplicarEstadoDeAparencia(id, status, ligado);
        // Both id tables are built together from the name-keyed static tables, dropping names with
        // no id. efeitoFinalPorStatus is therefore non-null whenever efeitosPorStatus is.
        if (this.efeitosPorStatus == null)
        {
            this.efeitosPorStatus = new Dictionary<int, string[]>();
            foreach (KeyValuePair<string, string[]> par in WorldScene.efeitosPorNomeDeStatus)
            {
                int efst = BuffBar.IdDoEfst(par.Key);
                if (efst > 0)
                {
                    this.efeitosPorStatus[efst] = par.Value;
                }
            }
            this.efeitoFinalPorStatus = new Dictionary<int, string>();
            foreach (KeyValuePair<string, string> par in WorldScene.efeitoFinalPorNomeDeStatus)
            {
                int efst = BuffBar.IdDoEfst(par.Key);
                if (efst > 0)
                {
                    this.efeitoFinalPorStatus[efst] = par.Value;
                }
            }
        }
        string[] efeitos;
        // A status missing from efeitosPorStatus stops here, so a final effect also needs an entry
        // in that table.
        if (!this.efeitosPorStatus.TryGetValue(status, out efeitos))
        {
            return;
        }
        if (EffectManager.Depurar)
        {
            Log.Info($"[fx] status {status} em {id}: {(ligado ? "ligou" : "desligou")}");
        }
        string marca = $"status:{status}:{id}";
        // Checked before RemoveTag, because TemMarca would be false afterwards. The final effect
        // plays only when the persistent effect was actually drawn, so repeated "off" packets do
        // not replay it.
        bool terminou = !ligado && this.efeitoFinalPorStatus.ContainsKey(status) && this._efeitos.TemMarca(marca);
        this._efeitos.RemoveTag(marca);
        string efeitoFinal;
        Entity entidade;
        if (terminou && this.efeitoFinalPorStatus.TryGetValue(status, out efeitoFinal) && this._entidades.TryGetValue(id, out entidade))
        {
            // The final effect is spawned without Persistent or a Tag.
            this._efeitos.Spawn(efeitoFinal, new EffectContext
            {
                Owner = entidade
            });
        }
        Entity dono;
        if (!ligado || !this._entidades.TryGetValue(id, out dono))
        {
            return;
        }
        // Every effect for the status shares one tag, so a single RemoveTag clears all of them.
        for (int indice = 0; indice < efeitos.Length; indice++)
        {
            string efeito = efeitos[indice];
            this._efeitos.Spawn(efeito, new EffectContext
            {
                Owner = dono,
                Persistent = true,
                Tag = marca
            });
        }
    }
	private void TocarSomDeStatus(uint id, int status)
	{
		if (this._mapa?.Root == null)
		{
			return;
		}
		// The sound tables are split by each entry's third flag into own-only and group sounds.
		// Statuses whose EFST name has no id are dropped, and names are stored after Enc.Ko.
		if (this.somDeStatusProprio == null)
		{
			this.somDeStatusProprio = new Dictionary<int, string>();
			this.somDeStatusDoGrupo = new Dictionary<int, string>();
			foreach (ValueTuple<string, string, bool> entrada in WorldScene.sonsDeStatus)
			{
				string nomeEfst = entrada.Item1;
				string som = entrada.Item2;
				bool doGrupo = entrada.Item3;
				int efst = BuffBar.IdDoEfst(nomeEfst);
				if (efst > 0)
				{
					(doGrupo ? this.somDeStatusDoGrupo : this.somDeStatusProprio)[efst] = Enc.Ko(som);
				}
			}
		}
		bool proprio = id == Session.AccountId;
		string arquivo;
		// An own sound wins when the id is the local account. Otherwise the group table is used,
		// but only for the local account or party members. Everyone else gets no sound.
		if (!(this.somDeStatusProprio.TryGetValue(status, out arquivo) && proprio))
		{
			if (!this.somDeStatusDoGrupo.TryGetValue(status, out arquivo) || (!proprio && !Party.Members.ContainsKey(id)))
			{
				return;
			}
		}
		Entity entity;
		if (this._entidades.TryGetValue(id, out entity))
		{
			SoundManager.PlayAt(arquivo, entity.Position, this._mapa.Root);
		}
	}
	private void AplicarEsferaWarlock(uint id, int status, bool ligado, int elemento)
	{
		if (this._efeitos == null)
		{
			return;
		}
		// The lookup repeats on every call while the cached id is negative.
		if (this.idDoEfstPrimeiraEsfera < 0)
		{
			this.idDoEfstPrimeiraEsfera = BuffBar.IdDoEfst("EFST_SUMMON1");
		}
		// Five consecutive status ids starting at EFST_SUMMON1 map to slots 0-4. For example, with
		// the first id at 100, status 102 is slot 2.
		int indice = status - this.idDoEfstPrimeiraEsfera;
		if (this.idDoEfstPrimeiraEsfera <= 0 || indice < 0 || indice > 4)
		{
			return;
		}
		string marca = string.Format("wlesfera:{0}:{1}", id, indice);
		// The slot's tag is cleared before the checks, so turning it off or sending an
		// out-of-range element just removes the sphere. Element 70 in slot 2 spawns
		// "wl_esfera_70_2".
		this._efeitos.RemoveTag(marca);
		Entity entity;
		if (!ligado || elemento < 68 || elemento > 71 || !this._entidades.TryGetValue(id, out entity))
		{
			return;
		}
		this._efeitos.Spawn(string.Format("wl_esfera_{0}_{1}", elemento, indice), new EffectContext
		{
			Owner = entity,
			Persistent = true,
			Tag = marca
		});
	}
	private void AplicarEsferas(uint id, int quantidade)
	{
		if (this._efeitos == null)
		{
			return;
		}
		string marca = "esferas:" + id.ToString();
		this._efeitos.RemoveTag(marca);
		// SemEsferas is checked after removal, so enabling it hides spheres that are already
		// drawn.
		if (WorldScene.SemEsferas)
		{
			return;
		}
		Entity entity;
		if (quantidade <= 0 || !this._entidades.TryGetValue(id, out entity))
		{
			return;
		}
		string prefixoDoJob;
		// The effect prefix depends on the entity's job; unlisted jobs use "esferas_".
		switch (entity.Job)
		{
		case 4252:
		case 4280:
			prefixoDoJob = "espadas_";
			break;
		case 4260:
			prefixoDoJob = "abismo_";
			break;
		case 4215:
		case 4229:
		case 4306:
			prefixoDoJob = "moedas_insurgente_";
			break;
		case 24:
		case 4228:
			prefixoDoJob = "moedas_";
			break;
		case 4038:
			prefixoDoJob = "esferas_bebe_";
			break;
		default:
			prefixoDoJob = "esferas_";
			break;
		}
		string prefixo = prefixoDoJob;
		bool poucas;
		if (!(prefixo == "abismo_") && !(prefixo == "moedas_insurgente_"))
		{
			poucas = false;
		}
		else
		{
			poucas = true;
		}
		// "abismo_" and "moedas_insurgente_" cap at 5 and the rest at 15. The cap is chosen before
		// the fallback below, so a missing job set keeps its own cap. For example, job 4260 with 8
		// gives "abismo_5", or "esferas_5" when "abismo_1" is not in EffectDb.
		int maximo = (poucas ? 5 : 15);
		if (EffectDb.Get(prefixo + 1.ToString()) == null)
		{
			prefixo = "esferas_";
		}
		this._efeitos.Spawn(prefixo + Math.Min(quantidade, maximo).ToString(), new EffectContext
		{
			Owner = entity,
			Persistent = true,
			Tag = marca
		});
	}
	/// <summary>
	/// Returns true for 99-109 inclusive, 144, 146 and 41; all other values return false.
	/// </summary>
	private static bool SuprimeAura(int estado)
	{
		bool suprime;
		if (estado >= 99 && estado <= 109)
		{
			suprime = true;
		}
		else if (estado != 144 && estado != 146)
		{
			suprime = estado == 41;
		}
		else
		{
			suprime = true;
		}
		return suprime;
	}
	/// <summary>
	/// True when any stored appearance state of the id suppresses the aura.
	/// </summary>
	private bool TemEstadoQueSuprimeAura(uint id)
	{
		HashSet<int> hashSet;
		return this.estadosDeAparenciaPorId.TryGetValue(id, out hashSet) && System.Linq.Enumerable.Any<int>(hashSet, WorldScene.SuprimeAura);
	}
	private void AplicarEstadoDeAparencia(uint id, int estado, bool ligado)
	{
		// State 43 is kept only in comPosturaFixa and never enters estadosDeAparenciaPorId. It is
		// recorded even when the entity is absent, so ReaplicarChapeus can apply it once the
		// entity appears.
		if (estado == 43)
		{
			if (ligado)
			{
				this.comPosturaFixa.Add(id);
			}
			else
			{
				this.comPosturaFixa.Remove(id);
			}
			Entity entity;
			if (this._entidades.TryGetValue(id, out entity))
			{
				entity.PosturaFixa = ligado;
			}
			return;
		}
		if (ligado)
		{
			HashSet<int> hashSet;
			if (!this.estadosDeAparenciaPorId.TryGetValue(id, out hashSet))
			{
				this.estadosDeAparenciaPorId[id] = hashSet = new HashSet<int>();
			}
			hashSet.Add(estado);
		}
		else
		{
			HashSet<int> hashSet2;
			// A set that becomes empty is removed, so a present key always has at least one state.
			if (this.estadosDeAparenciaPorId.TryGetValue(id, out hashSet2) && hashSet2.Remove(estado) && hashSet2.Count == 0)
			{
				this.estadosDeAparenciaPorId.Remove(id);
			}
		}
		// The aura is recomputed only for suppressing states. The local player uses the HUD base
		// level when it is positive; others use Entity.Level.
		if (WorldScene.SuprimeAura(estado))
		{
			Entity entity2;
			if (this._entidades.TryGetValue(id, out entity2))
			{
				this.AtualizarAura(entity2, (entity2 == this._jogador && this._hud.BaseLevel > 0) ? this._hud.BaseLevel : entity2.Level);
			}
		}
	}
	private void ReaplicarChapeus()
	{
		// Prunes fixed-posture ids with OutroForaDaVista, then sets PosturaFixa on every
		// still-valid entity from that set.
		this.comPosturaFixa.RemoveWhere(new Predicate<uint>(this.OutroForaDaVista));
		foreach (KeyValuePair<uint, Entity> keyValuePair in this._entidades)
		{
			uint key = keyValuePair.Key;
			Entity value = keyValuePair.Value;
			if (Godot.GodotObject.IsInstanceValid(value))
			{
				value.PosturaFixa = this.comPosturaFixa.Contains(key);
			}
		}
		if (this._efeitos == null)
		{
			return;
		}
		// The set is copied to a list because entries are removed while looping. Tags are parsed
		// by position, so they must keep the "hat:id:state" shape built below.
		foreach (string marca in System.Linq.Enumerable.ToList<string>(this.chapeusDesenhados))
		{
			string[] partes = marca.Split(':', StringSplitOptions.None);
			uint id = uint.Parse(partes[1]);
			int estado = int.Parse(partes[2]);
			Entity entity;
			HashSet<int> hashSet;
			// A hat is removed when its entity is gone or hidden, or when the state is no longer
			// stored for it.
			if (!this._entidades.TryGetValue(id, out entity) || WorldScene.EstaEscondida(entity) || !this.estadosDeAparenciaPorId.TryGetValue(id, out hashSet) || !hashSet.Contains(estado))
			{
				this._efeitos.RemoveTag(marca);
				this.chapeusDesenhados.Remove(marca);
			}
		}
		// Drops appearance states for ids matching OutroForaDaVista2, using a copied key list so
		// the dictionary is not modified during enumeration.
		foreach (uint idSemEntidade in System.Linq.Enumerable.ToList<uint>(System.Linq.Enumerable.Where<uint>(this.estadosDeAparenciaPorId.Keys, new Func<uint, bool>(this.OutroForaDaVista2))))
		{
			this.estadosDeAparenciaPorId.Remove(idSemEntidade);
		}
		foreach (KeyValuePair<uint, HashSet<int>> keyValuePair2 in this.estadosDeAparenciaPorId)
		{
			uint key2 = keyValuePair2.Key;
			HashSet<int> value2 = keyValuePair2.Value;
			Entity entity2;
			if (!this._entidades.TryGetValue(key2, out entity2) || WorldScene.EstaEscondida(entity2))
			{
				if (Log.Diag)
				{
					Log.Info(string.Format("[chapeu] {0}: {1}", key2, (entity2 == null) ? "fora da tela" : ("escondido " + entity2.EffectState.ToString())));
				}
			}
			else
			{
				foreach (int chapeu in value2)
				{
					string marca2 = string.Format("hat:{0}:{1}", key2, chapeu);
					// Spawns only states that have a "hat_<state>" effect and are not drawn yet.
					// The recorded tag keeps each hat from being spawned again every second.
					if (!this.chapeusDesenhados.Contains(marca2) && EffectDb.Get("hat_" + chapeu.ToString()) != null)
					{
						if ((Log.Diag))
						{
							Log.Info(string.Format("[chapeu] desenhando hat_{0} em {1}", chapeu, key2));
						}
						this._efeitos.Spawn("hat_" + chapeu.ToString(), new EffectContext
						{
							Owner = entity2,
							Persistent = true,
							Tag = marca2
						});
						this.chapeusDesenhados.Add(marca2);
					}
				}
			}
		}
	}
	/// <summary>
	/// True when EffectState shares any bit with mask 16454.
	/// </summary>
	private static bool EstaEscondida(Entity entidade)
	{
		return (entidade.EffectState & 16454) != 0;
	}
	/// <summary>
	/// Only players get auras. A hidden player loses a drawn aura here, but efeitoDaAuraPorId is
	/// left alone and is pruned in the periodic sweep.
	/// </summary>
	private void AtualizarAura(Entity entidade, int nivel)
	{
		if (entidade == null || this._efeitos == null || entidade.Kind != EntityKind.Player)
		{
			return;
		}
		string marca = "aura:" + entidade.Id.ToString();
		bool ativa = this.comAuraDesenhada.Contains(entidade.Id);
		if (WorldScene.EstaEscondida(entidade))
		{
			if (ativa)
			{
				this.comAuraDesenhada.Remove(entidade.Id);
				this._efeitos.RemoveTag(marca);
			}
			return;
		}
		bool suprimida = this.TemEstadoQueSuprimeAura(entidade.Id);
		bool deOutro = WorldScene.SoMinhaAura && entidade != this._jogador;
		// The desired effect is null when auras are off, a suppressing state is active, or
		// SoMinhaAura is set and this is not the local player. Otherwise AuraDeNivel picks it from
		// job and level.
		string efeito = ((WorldScene.SemAura || suprimida || deOutro) ? null : AuraDeNivel.Efeito(entidade.Job, nivel));
		string atual;
		atual = ativa && this.efeitoDaAuraPorId.TryGetValue(entidade.Id, out string registrado)
			? registrado
			: null;
		// When the drawn effect differs from the desired one, such as after a level change, the
		// old aura is removed first. An unchanged aura is left alone, so the once-per-second calls
		// do not respawn it.
		if (ativa && atual != efeito)
		{
			this.comAuraDesenhada.Remove(entidade.Id);
			this.efeitoDaAuraPorId.Remove(entidade.Id);
			this._efeitos.RemoveTag(marca);
			ativa = false;
		}
		if (efeito != null && !ativa)
		{
			this.comAuraDesenhada.Add(entidade.Id);
			this.efeitoDaAuraPorId[entidade.Id] = efeito;
			this._efeitos.Spawn(efeito, new EffectContext
			{
				Owner = entidade,
				Persistent = true,
				Tag = marca
			});
		}
	}
	private void AtualizarEfeitosPersistentes(double delta)
	{
		// The countdown keeps running while _efeitos is null, so the sweep runs on the first frame
		// effects exist. Otherwise it runs once per second.
		this.tempoAteRevisarEfeitos -= delta;
		if (this.tempoAteRevisarEfeitos > 0.0 || this._efeitos == null)
		{
			return;
		}
		this.tempoAteRevisarEfeitos = 1.0;
		// Prunes drawn-aura ids with ForaDaVista, then drops stored aura names whose ids match
		// NaoMarcado.
		this.comAuraDesenhada.RemoveWhere(new Predicate<uint>(this.ForaDaVista));
		foreach (uint idSemEntidade in System.Linq.Enumerable.ToList<uint>(System.Linq.Enumerable.Where<uint>(this.efeitoDaAuraPorId.Keys, new Func<uint, bool>(this.NaoMarcado))))
		{
			this.efeitoDaAuraPorId.Remove(idSemEntidade);
		}
		foreach (Entity entity in this._entidades.Values)
		{
			if (entity.Kind == EntityKind.Player)
			{
				this.AtualizarAura(entity, (entity == this._jogador && this._hud.BaseLevel > 0) ? this._hud.BaseLevel : entity.Level);
			}
		}
		// Hats and monster effects are swept after the auras, followed by the visible-state
		// update.
		this.ReaplicarChapeus();
		this.ReaplicarEfeitosDeMonstro();
		this.AtualizarEstadosVisuaisAVista();
		if (Log.Diag && this._jogador != null)
		{
			int pecas = 0;
			int visiveis = 0;
			foreach (Node node in this._efeitos.GetChildren(false))
			{
				EffectNode effectNode = node as EffectNode;
				// Counts EffectNode children carrying the local player's aura tag, and how many of
				// them are visible in the tree.
				if (effectNode != null && effectNode.Tag == "aura:" + this._jogador.Id.ToString())
				{
					pecas++;
					if (effectNode.Visible && effectNode.IsVisibleInTree())
					{
						visiveis++;
					}
				}
			}
			Log.Info(string.Format("[aura] lista={0} pecas={1} visiveis={2} estado=0x{3:X} nivel={4}", new object[]
			{
				this.comAuraDesenhada.Contains(this._jogador.Id),
				pecas,
				visiveis,
				this._jogador.EffectState,
				this._hud.BaseLevel
			}));
		}
	}
	private void ReaplicarEfeitosDeMonstro()
	{
		if (this._efeitos == null)
		{
			return;
		}
		// Monster tags have the form "mob:id:effect". The second field is parsed as the id, and a
		// tag is removed when its monster is gone, dead or hidden.
		foreach (string marca in System.Linq.Enumerable.ToList<string>(this._tagsDoMapa))
		{
			uint id = uint.Parse(marca.Split(':', StringSplitOptions.None)[1]);
			Entity entity;
			if (!this._entidades.TryGetValue(id, out entity) || entity.IsDead || WorldScene.EstaEscondida(entity))
			{
				this._efeitos.RemoveTag(marca);
				this._tagsDoMapa.Remove(marca);
			}
		}
		string mapa = (Session.MapName ?? "").ToLowerInvariant();
		// On maps whose lowercased name starts with "chef_" or "bio5_", every visible living
		// monster also gets effect 679.
		bool mapaEspecial = mapa.StartsWith("chef_") || mapa.StartsWith("bio5_");
		foreach (KeyValuePair<uint, Entity> keyValuePair in this._entidades)
		{
			uint key = keyValuePair.Key;
			Entity value = keyValuePair.Value;
			if (value.Kind == EntityKind.Monster && !value.IsDead && !WorldScene.EstaEscondida(value))
			{
				if (mapaEspecial)
				{
					string marcaDoMapa = string.Format("mob:{0}:{1}", key, 679);
					if (!this._tagsDoMapa.Contains(marcaDoMapa))
					{
						string efeitoDoMapa = WorldScene.EfeitoDeMonstro(679);
						if (efeitoDoMapa != null)
						{
							this._efeitos.Spawn(efeitoDoMapa, new EffectContext
							{
								Owner = value,
								Persistent = true,
								Tag = marcaDoMapa
							});
							this._tagsDoMapa.Add(marcaDoMapa);
						}
					}
				}
				// Only the effect id list of the MonstroTamanhoEfeito result is used here. Each id
				// is spawned once per monster, guarded by its tag.
				Nullable<ValueTuple<float, int[]>> nullable = ClientData.MonstroTamanhoEfeito(value.Job);
				if (nullable != null)
				{
					ValueTuple<float, int[]> valueTuple = nullable.GetValueOrDefault();
					foreach (int efeitoId in valueTuple.Item2)
					{
						string marcaDoEfeito = string.Format("mob:{0}:{1}", key, efeitoId);
						if (!this._tagsDoMapa.Contains(marcaDoEfeito))
						{
							string efeito = WorldScene.EfeitoDeMonstro(efeitoId);
							if (efeito != null)
							{
								this._efeitos.Spawn(efeito, new EffectContext
								{
									Owner = value,
									Persistent = true,
									Tag = marcaDoEfeito
								});
								this._tagsDoMapa.Add(marcaDoEfeito);
							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Returns null for 678, 680, 544 and 1003. Otherwise it prefers "mob_&lt;id&gt;", then the
	/// bare id, and returns null when EffectDb has neither. For example, 679 gives "mob_679" if
	/// that effect is defined.
	/// </summary>
	private static string EfeitoDeMonstro(int efeitoId)
	{
		bool ignorado;
		if (efeitoId == 678 || efeitoId == 680)
		{
			ignorado = true;
		}
		else
		{
			ignorado = false;
		}
		if (ignorado)
		{
			return null;
		}
		bool ignorado2;
		if (efeitoId == 544 || efeitoId == 1003)
		{
			ignorado2 = true;
		}
		else
		{
			ignorado2 = false;
		}
		if (ignorado2)
		{
			return null;
		}
		if (EffectDb.Get("mob_" + efeitoId.ToString()) != null)
		{
			return "mob_" + efeitoId.ToString();
		}
		if (EffectDb.Get(efeitoId.ToString()) == null)
		{
			return null;
		}
		return efeitoId.ToString();
	}
}
