/*
 * Shows a Godot window that lists the backpack items eligible for one of three Laphine exchanges:
 * an upgrade of one item, a synthesis of several, or a reform. It turns the player's choice into a
 * request through static delegates. Abrir and AbrirReforma close any previous window, look up the
 * exchange table, add a new window under the HudRoot node and call Montar, which builds the
 * controls, subscribes Refazer to inventory changes and opens the window. Refazer rebuilds the
 * list from Serve and checks the selection, Marcar toggles picks, and Confirmar asks for
 * confirmation before calling PedirUpgrade, PedirSintese or PedirReforma. Results come back
 * through Resultado or ResultadoDaReforma on the shared static instance, and Close reports the
 * closing through Fechou or FechouReforma.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace EvneVik.UI
{
    /// <summary>
    /// Laphine: janela de troca de itens (upgrade de 1 item, síntese de vários, reforma).
    /// Mostra o item/itens aceitos do inventario, pede a confirmação, e troca por outro item.
    /// </summary>
    public partial class LaphineWindow : ThemedWindow
    {
        /// <summary>
        /// Larg is the window width, and the horizontal positions and row widths are derived from
        /// it; for example, the confirm button sits at Larg - 150 = 270.
        /// </summary>
        const float Larg = 420, AltoLista = 430;

        /// <summary>Pedido de upgrade: chave, indice do item na mochila.</summary>
        public static Action<int, int> PedirUpgrade;
        /// <summary>
        /// Synthesis request: the key plus a list of (backpack index, required amount) pairs, with
        /// each amount taken from _sintese.Itens for that item's id.
        /// </summary>
        public static Action<int, List<(int, int)>> PedirSintese;
        /// <summary>Avisa quem abriu que a janela fechou sem fazer nada.</summary>
        public static Action<bool> Fechou;

        /// <summary>Pedido de reforma: chave, indice do item na mochila.</summary>
        public static Action<int, int> PedirReforma;
        /// <summary>Avisa que a janela de reforma fechou sem fazer nada.</summary>
        public static Action FechouReforma;

        /// <summary>
        /// When set, Montar starts a timer that picks eligible items on its own and sends the
        /// request without any clicks.
        /// </summary>
        public static bool TestAuto;

        /// <summary>
        /// Reform table keyed by item id. A non-null value makes this a reform window, which
        /// changes the layout, the eligibility rules, the button label and which close notice
        /// fires.
        /// </summary>
        Dictionary<int, Laphine.Reforma> _reforma;
        /// <summary>
        /// Set only by ResultadoDaReforma after a successful reform, so that Close does not fire
        /// FechouReforma.
        /// </summary>
        bool _semAviso = false;

        /// <summary>
        /// Only one window is tracked at a time: opening another closes this one, and results are
        /// routed to whatever is stored here.
        /// </summary>
        static LaphineWindow _instancia;
        /// <summary>
        /// Key passed as the first argument of every request delegate.
        /// </summary>
        int _chave;
        /// <summary>
        /// A synthesis window sets only _sintese and an upgrade window sets only _upgrade; reform
        /// windows leave both null. Mode checks test _reforma first, then _sintese, and treat
        /// everything else as an upgrade.
        /// </summary>
        Laphine.Sintese _sintese;
        Laphine.Upgrade _upgrade;
        VBoxContainer _lista;
        Label _resumo;
        Button _confirmar;
        /// <summary>
        /// Created only in reform mode, and Refazer touches it only when _reforma is non-null.
        /// </summary>
        VBoxContainer _materiais;

        /// <summary>Abre a janela de reforma de um item.</summary>
        public static void AbrirReforma(Node perto, int chave)
        {
            // Closing the old window fires its own close notice before the new one replaces it.
            if (_instancia != null && GodotObject.IsInstanceValid(_instancia))
            {
                _instancia.Close();
            }
            // Searches the whole scene tree by name. If there is no HUD or no reform table, the
            // player gets a chat message and FechouReforma fires, so the caller is not left
            // waiting.
            var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
            var tabela = Laphine.DaReforma(chave);
            if (hud is null || tabela is null)
            {
                Hud.Instance?.AddChat(Core.Lang.F("{0}: este cliente nao tem a tabela desse item.", Data.ItemDb.DisplayName(chave)),
                    new Color(1f, 0.75f, 0.45f), ChatKind.System);
                FechouReforma?.Invoke();
                return;
            }
            // The fields are set in the initializer because Montar reads them right away to choose
            // the mode.
            var janela = new LaphineWindow
            {
                Title = Data.ItemDb.DisplayName(chave),
                _chave = chave,
                _reforma = tabela,
            };
            // Stored before Montar runs so that a result arriving later can find this window.
            _instancia = janela;
            hud.AddChild(janela);
            janela.Montar();
        }

        /// <summary>Resultado da reforma. Em caso de sucesso fecha a janela.</summary>
        public static void ResultadoDaReforma(int codigo)
        {
            // Code 0 means success; any other code is treated as a failure.
            Effects.SoundManager.PlayResultado(codigo == 0);
            Hud.Instance?.AddChat(Core.Lang.T(codigo == 0 ? "Reforma feita! Veja o item novo na mochila." : "A reforma falhou: o item ou os materiais nao servem."),
                codigo == 0 ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.45f, 0.45f), ChatKind.System);
            if (_instancia is null || !GodotObject.IsInstanceValid(_instancia))
            {
                return;
            }
            // On success the window closes without the close notice. On failure it stays open with
            // the selection cleared and the list rebuilt.
            if (codigo == 0)
            {
                _instancia._semAviso = true;
                _instancia.Close();
                return;
            }
            _instancia._escolhidos.Clear();
            _instancia.Refazer();
        }

        /// <summary>
        /// Builds a cost text and sets valeu to false if the backpack holds fewer than the required
        /// amount of any material; needing 3 with 2 owned is enough. With no materials, valeu stays
        /// true and the text reads "sem materiais".
        /// </summary>
        static string Material(Laphine.Reforma r, out bool valeu)
        {
            valeu = true;
            var partes = new List<string>();
            foreach (var (item, quanto) in r.Materiais)
            {
                var tenho = Game.Inventory.CountOf(item);
                if (tenho < quanto)
                {
                    valeu = false;
                }
                partes.Add(Core.Lang.F("{0} {1} (tem {2})", quanto.ToString("N0"), Data.ItemDb.DisplayName(item), tenho.ToString("N0")));
            }
            return partes.Count > 0 ? string.Join("  +  ", partes) : Core.Lang.T("sem materiais");
        }

        // Seleção por índice da mochila (não por itemId), pra diferenciar duas unidades
        // do mesmo item.
        readonly HashSet<int> _escolhidos = new();

        // ---------- abrir/fechar ----------

        /// <summary>Abre a janela de upgrade ou de síntese para o item.</summary>
        public static void Abrir(Node perto, int chave, bool sintese)
        {
            if (_instancia != null && GodotObject.IsInstanceValid(_instancia))
            {
                _instancia.Close();
            }
            var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
            // Only the table for the requested mode is looked up, and the other stays null, which
            // is what later fixes the window's mode.
            var tabela = sintese ? Laphine.DaSintese(chave) : null;
            var trocar = sintese ? null : Laphine.DoUpgrade(chave);
            if (hud is null || (tabela is null && trocar is null))
            {
                Hud.Instance?.AddChat(Core.Lang.F("{0}: este cliente nao tem a tabela desse item.", Data.ItemDb.DisplayName(chave)),
                    new Color(1f, 0.75f, 0.45f), ChatKind.System);
                // The argument tells the listener whether the failed opening was a synthesis.
                Fechou?.Invoke(sintese);
                return;
            }
            var janela = new LaphineWindow
            {
                Title = Data.ItemDb.DisplayName(chave),
                _chave = chave,
                _sintese = tabela,
                _upgrade = trocar,
            };
            _instancia = janela;
            hud.AddChild(janela);
            janela.Montar();
        }

        /// <summary>Resultado do upgrade ou da síntese. A janela continua aberta e a lista é refeita.</summary>
        public static void Resultado(bool sintese, int codigo)
        {
            Effects.SoundManager.PlayResultado(codigo == 0);
            // Code 0 gives the success text. Synthesis with code 5 means a wrong quantity, and
            // every other non-zero code gets the generic failure text for its mode.
            var texto = codigo == 0
                ? sintese ? "Sintese feita! Veja o premio na mochila." : "Upgrade feito! Veja o item na mochila."
                : sintese && codigo == 5
                    ? "A sintese falhou: quantidade errada de algum item."
                    : sintese
                        ? "A sintese falhou: algum item nao serve (equipado, refino fora do permitido...)."
                        : "O upgrade falhou: esse item nao pode ser melhorado (equipado, com carta, refino fora do permitido...).";
            Hud.Instance?.AddChat(Core.Lang.T(texto), codigo == 0 ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.45f, 0.45f), ChatKind.System);

            if (_instancia is null || !GodotObject.IsInstanceValid(_instancia))
            {
                return;
            }
            // The window stays open, and the selection is cleared because the chosen indices may
            // now point at consumed or changed items.
            _instancia._escolhidos.Clear();
            _instancia.Refazer();
        }

        public override void Close()
        {
            // The Visible guard makes a second Close do nothing, so the notices and QueueFree run
            // at most once per visible window.
            if (!Visible)
            {
                return;
            }
            base.Close();
            // Unsubscribed before freeing, so inventory changes stop calling Refazer on this node.
            Game.Inventory.Changed -= Refazer;
            // The static reference is cleared only if it still points here, so another window
            // already stored there is kept.
            if (_instancia == this)
            {
                _instancia = null;
            }
            // Depois de uma reforma feita nao ha pedido pendente para avisar.
            if (_reforma != null)
            {
                if (!_semAviso)
                {
                    FechouReforma?.Invoke();
                }
            }
            else
            {
                // Upgrade and synthesis windows report every close, passing whether the window was
                // a synthesis.
                Fechou?.Invoke(_sintese is not null);
            }
            QueueFree();
        }

        void Montar()
        {
            // Fixed size of Larg by 456; every absolute position below assumes it.
            Size = new Vector2(Larg, 420 + 36);

            string cima;
            if (_reforma != null)
            {
                cima = Core.Lang.T("Escolha o equipamento que vai ser reformado. Ele vira outro item.");
            }
            else if (_sintese is not null)
            {
                cima = Core.Lang.F("Escolha {0} itens da lista para trocar por um premio.", _sintese.Precisa);
            }
            else
            {
                // An upgrade table with a Refino range adds a note: (7, 7) says the refine becomes
                // +7, while (4, 7) says it lands between +4 and +7. Without a range, nothing is
                // added.
                cima = Core.Lang.T("Escolha o equipamento que vai receber o upgrade.")
                    + (_upgrade.Refino is var (de, ate) ? " " + (de == ate ? Core.Lang.F("O refino passa a ser +{0}.", de) : Core.Lang.F("O refino fica entre +{0} e +{1}.", de, ate)) : "");
            }
            var titulo = MakeLabel(cima, 12);
            titulo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            titulo.Position = new Vector2(14, 34);
            titulo.Size = new Vector2(Larg - 28, 36);
            AddChild(titulo);

            // a reforma mostra linhas de custo, então o espaço delas
            // sai do da escolha dos itens
            var det = _reforma != null ? 64 : 0;
            var rolar = new ScrollContainer
            {
                Position = new Vector2(12, 76),
                Size = new Vector2(Larg - 24, 320 - det),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            _lista = new VBoxContainer { CustomMinimumSize = new Vector2(Larg - 40, 0) };
            _lista.AddThemeConstantOverride("separation", 3);
            rolar.AddChild(_lista);
            AddChild(rolar);

            if (_reforma != null)
            {
                _materiais = new VBoxContainer
                {
                    Position = new Vector2(14, 400 - det),
                    Size = new Vector2(Larg - 28, det),
                };
                _materiais.AddThemeConstantOverride("separation", 2);
                AddChild(_materiais);
            }

            // The summary line shares the bottom row with the confirm button.
            _resumo = MakeLabel("", 12, true, UiTheme.OrangeLight);
            _resumo.Position = new Vector2(14, 412 - 4);
            AddChild(_resumo);

            // The label follows the window's mode, and Confirmar runs on click.
            _confirmar = UiTheme.Button(Core.Lang.T(_reforma != null ? "Reformar" : _sintese is not null ? "Sintetizar" : "Fazer upgrade"), Confirmar, true);
            if (_reforma != null)
            {
                // o resumo tem que caber do lado do botão
                _resumo.ClipText = true;
                // In reform mode the summary holds longer text, so it is clipped to 250 pixels to
                // leave room for the button, which starts at x 270.
                _resumo.Size = new Vector2(250, 20);
                // Pass lets the label receive hover, so the tooltip Refazer sets with the full,
                // unclipped text can appear.
                _resumo.MouseFilter = Control.MouseFilterEnum.Pass;
            }
            _confirmar.Position = new Vector2(Larg - 150, 404);
            _confirmar.Size = new Vector2(136, 32);
            AddChild(_confirmar);

            // The list follows later inventory changes until Close removes this handler.
            Game.Inventory.Changed += Refazer;
            Refazer();

            Open();
            // teste automatico: abre e pede sozinho
            if (TestAuto)
            {
                // After one second, the items accepted by Serve are sorted by backpack index. The
                // first Precisa are taken for a synthesis, or the first one otherwise.
                GetTree().CreateTimer(1.0).Timeout += () =>
                {
                    var certos = Game.Inventory.Items.Values.Where(n => Serve(n)).OrderBy(n => n.Index)
                        .Take(_sintese?.Precisa ?? 1).ToList();
                    Core.Log.Info($"[laphine] janela aberta, {certos.Count} item(ns) servem");
                    if (_reforma != null)
                    {
                        foreach (var n in Game.Inventory.Items.Values)
                        {
                            if (_reforma.ContainsKey(n.ItemId))
                            {
                                Core.Log.Info($"[laphine] candidato {n.ItemId}: equipado={n.IsEquipped} danificado={n.Damaged} identificado={n.Identified} refino={n.Refine} cartas={string.Join(",", n.Cards)} opcoes={n.Opcoes.Count(o => o.Item1 > 0)}");
                            }
                        }
                    }
                    if (_reforma != null)
                    {
                        // Reform and upgrade send a request only with exactly one candidate;
                        // synthesis sends whatever was found, even if that is fewer than Precisa.
                        if (certos.Count == 1)
                        {
                            PedirReforma?.Invoke(_chave, certos[0].Index);
                        }
                        return;
                    }
                    if (_sintese is not null)
                    {
                        PedirSintese?.Invoke(_chave, certos.Select(n => (n.Index, _sintese.Itens[n.ItemId])).ToList());
                        return;
                    }
                    if (certos.Count == 1)
                    {
                        PedirUpgrade?.Invoke(_chave, certos[0].Index);
                    }
                };
            }
        }

        /// <summary>
        /// Eligibility test shared by the list and by the automatic test. Equipped, damaged or
        /// unidentified items are always rejected, and then the rules of the current mode apply.
        /// </summary>
        bool Serve(Game.InvItem n)
        {
            if (n.IsEquipped || n.Damaged || !n.Identified)
            {
                return false;
            }
            if (_reforma != null)
            {
                // The item needs an entry in the reform table, and its refine must fall within
                // RefMin..RefMax inclusive; with 0..9, a +10 item is rejected.
                if (!_reforma.TryGetValue(n.ItemId, out var reforma) || n.Refine < reforma.RefMin || n.Refine > reforma.RefMax)
                {
                    return false;
                }
                // When the table does not accept cards, any non-zero entry in the item's slots
                // rejects it.
                if (!reforma.Cartas && InventoryWindow.Encaixados(n).Any(c => c > 0))
                {
                    return false;
                }
                // precisa de pelo menos tantas opcoes quanto a tabela pede
                return n.Opcoes.Count(o => o.Item1 > 0) >= reforma.Opcoes;
            }
            if (_sintese is not null)
            {
                // Synthesis checks only three things: the id is listed, the stack holds at least
                // the required amount, and the refine is within range. Cards and options are not
                // checked.
                return _sintese.Itens.TryGetValue(n.ItemId, out var quanto) && n.Amount >= quanto
                    && n.Refine >= _sintese.RefMin && n.Refine <= _sintese.RefMax;
            }
            // Upgrade accepts only target ids whose refine falls within RefMin..RefMax inclusive.
            if (!_upgrade.Alvos.Contains(n.ItemId) || n.Refine < _upgrade.RefMin || n.Refine > _upgrade.RefMax)
            {
                return false;
            }
            // item com carta ou encanto nao entra quando a tabela nao aceita
            if (!_upgrade.Cartas && InventoryWindow.Encaixados(n).Any(c => c > 0))
            {
                return false;
            }
            // precisa de pelo menos tantas opcoes quanto a tabela pede
            return n.Opcoes.Count(o => o.Item1 > 0) >= _upgrade.Opcoes;
        }

        void Refazer()
        {
            if (!GodotObject.IsInstanceValid(this) || _lista is null)
            {
                return;
            }
            // QueueFree removes the old rows at the end of the frame, while the new rows are added
            // right away.
            foreach (var c in _lista.GetChildren())
            {
                c.QueueFree();
            }

            var disponiveis = Game.Inventory.Items.Values.Where(Serve).OrderBy(n => n.Index).ToList();
            // Drops picks whose index is no longer eligible, such as consumed or equipped items,
            // so the count below matches what the list shows.
            _escolhidos.RemoveWhere(i => disponiveis.All(n => n.Index != i));
            if (disponiveis.Count == 0)
            {
                // explicar por que a lista esta vazia
                var aviso = MakeLabel(Core.Lang.T("Nenhum item da mochila serve. O item precisa estar desequipado e identificado.")
                    + (_upgrade != null && !_upgrade.Cartas ? "\n" + Core.Lang.T("Itens com carta ou encantamento nao sao aceitos.") : ""), 11);
                aviso.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                aviso.CustomMinimumSize = new Vector2(Larg - 48, 0);
                _lista.AddChild(aviso);
            }
            foreach (var n in disponiveis)
            {
                var indice = n.Index;
                // The refine prefix appears only when the refine is positive, for example "+7 ".
                var refino = n.Refine > 0 ? $"+{n.Refine} " : "";
                var nomeCerto = refino + Data.Cartas.NomeComCartas(Data.ItemDb.DisplayName(n.ItemId), n.Cards);
                if (_sintese is not null)
                {
                    // Synthesis rows show the amount the exchange takes next to the amount owned.
                    nomeCerto += Core.Lang.F("   x{0} (voce tem {1})", _sintese.Itens[n.ItemId], n.Amount);
                }
                if (_reforma != null && _reforma.TryGetValue(n.ItemId, out var reforma))
                {
                    // Preview of the new refine: the current refine plus MudaRefino, clamped to
                    // 0..20. A +9 item with -3 shows +6, and a +1 item with -3 shows no prefix.
                    var muda = Math.Clamp(n.Refine + reforma.MudaRefino, 0, 20);
                    nomeCerto += "   >   " + (muda > 0 ? $"+{muda} " : "") + Data.ItemDb.DisplayName(reforma.Vira);
                }
                // The button starts pressed if its index is already picked. The lambda captures
                // the local copy indice, so each row toggles its own index.
                var linha = UiTheme.Button(nomeCerto, () => Marcar(indice), _escolhidos.Contains(indice));
                linha.Icon = Data.ItemDb.Icon(n.ItemId);
                linha.Alignment = HorizontalAlignment.Left;
                // nome com carta/refino pode ser comprido: corta dentro da linha
                linha.ClipText = true;
                linha.CustomMinimumSize = new Vector2(Larg - 48, 30);
                _lista.AddChild(linha);
            }

            // Synthesis needs exactly Precisa picks and the other modes exactly one; any other
            // count disables the button.
            var precisa = _sintese?.Precisa ?? 1;
            _resumo.Text = Core.Lang.F("Escolhidos: {0} de {1}", _escolhidos.Count, precisa);
            _confirmar.Disabled = _escolhidos.Count != precisa;

            if (_reforma != null)
            {
                // o resumo da reforma diz o que falta
                var valeu = true;
                var aviso = Core.Lang.T("Escolha um item da lista.");
                foreach (var c in _materiais.GetChildren())
                {
                    c.QueueFree();
                }
                // Costs appear only when exactly one item is picked and it still exists with a
                // reform entry. Otherwise valeu stays true and the button stays disabled by the
                // count.
                if (_escolhidos.Count == 1
                    && Game.Inventory.Items.TryGetValue(_escolhidos.First(), out var escolha)
                    && _reforma.TryGetValue(escolha.ItemId, out var reformaEscolhida))
                {
                    // The returned text is discarded; only valeu is used to color the summary and
                    // gate the button.
                    Material(reformaEscolhida, out valeu);
                    foreach (var (item, quanto) in reformaEscolhida.Materiais)
                    {
                        _materiais.AddChild(LinhaMaterial(item, quanto));
                    }
                    aviso = valeu ? Core.Lang.T("Custo acima: voce tem tudo.") : Core.Lang.T("Falta material (em vermelho acima).");
                    if (reformaEscolhida.Limpa)
                    {
                        aviso += "  " + Core.Lang.T("(cartas e encantamentos saem)");
                    }
                }
                _resumo.Text = aviso;
                _resumo.TooltipText = aviso;
                _resumo.AddThemeColorOverride("font_color", valeu ? UiTheme.OrangeLight : new Color(0.85f, 0.25f, 0.2f));
                // Reform overrides the earlier rule: the button needs exactly one pick and every
                // material present.
                _confirmar.Disabled = _escolhidos.Count != 1 || !valeu;
            }
        }

        /// <summary>A linha dos materiais da reforma, com o ícone do item e a conta.</summary>
        static Control LinhaMaterial(int id, int quantos)
        {
            // A shortfall turns the row red. For example, needing 5 with 2 owned shows "tem 2,
            // faltam 3"; otherwise the row is green and shows only the owned count.
            var tenho = Game.Inventory.CountOf(id);
            var falta = tenho < quantos;
            var cor = falta ? new Color(1f, 0.35f, 0.3f) : new Color(0.55f, 0.95f, 0.55f);
            var linha = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            linha.AddThemeConstantOverride("separation", 6);
            linha.AddChild(new TextureRect
            {
                Texture = Data.ItemDb.Icon(id),
                CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
            var texto = Core.Lang.F("{0}x {1} (ID {2})", quantos.ToString("N0"), Data.ItemDb.DisplayName(id), id)
                + "   " + (falta ? Core.Lang.F("tem {0}, faltam {1}", tenho.ToString("N0"), (quantos - tenho).ToString("N0")) : Core.Lang.F("tem {0}", tenho.ToString("N0")));
            var nome = MakeLabel(texto, 12, true, cor);
            nome.ClipText = true;
            nome.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nome.VerticalAlignment = VerticalAlignment.Center;
            linha.TooltipText = texto;
            linha.AddChild(nome);
            return linha;
        }

        void Marcar(int indice)
        {
            // Remove returning true means the index was already picked, so the click unpicks it.
            // Otherwise upgrade and reform replace the single pick, while synthesis adds picks
            // until Precisa is reached and ignores further clicks.
            if (!_escolhidos.Remove(indice))
            {
                if (_upgrade != null || _reforma != null)
                {
                    _escolhidos.Clear();
                }
                else if (_escolhidos.Count >= _sintese.Precisa)
                {
                    return;
                }
                _escolhidos.Add(indice);
            }
            Refazer();
        }

        void Confirmar()
        {
            // The picks are copied now, so changes to _escolhidos while the dialog is open do not
            // change what gets sent.
            var escolhidos = _escolhidos.ToList();
            var texto = _reforma != null
                ? Core.Lang.T("A reforma transforma o item escolhido em outro e gasta os materiais. Continuar?")
                : _sintese is not null
                    ? Core.Lang.T("Os itens escolhidos serao consumidos. Continuar?")
                    : Core.Lang.T("O upgrade muda o item escolhido e nao pode ser desfeito. Continuar?");
            ConfirmDialog.Ask(Title, texto, Core.Lang.T("Confirmar"), Core.Lang.T("Cancelar"), aimSim =>
            {
                if (!aimSim)
                {
                    return;
                }
                if (_reforma != null)
                {
                    if (escolhidos.Count == 1)
                    {
                        PedirReforma?.Invoke(_chave, escolhidos[0]);
                    }
                    return;
                }
                if (_sintese is not null)
                {
                    // Each pair takes the amount from the item currently at that index, and an
                    // index no longer in the backpack is left out of the list.
                    var itens = new List<(int, int)>();
                    foreach (var indice in escolhidos)
                    {
                        if (Game.Inventory.Items.TryGetValue(indice, out var n))
                        {
                            itens.Add((indice, _sintese.Itens[n.ItemId]));
                        }
                    }
                    PedirSintese?.Invoke(_chave, itens);
                    return;
                }
                // Upgrade sends only when exactly one item is picked.
                if (escolhidos.Count == 1)
                {
                    PedirUpgrade?.Invoke(_chave, escolhidos[0]);
                }
            });
        }
    }
}
