/*
 * Builds and runs the in-game HUD on a Godot CanvasLayer. _Ready creates one root Control named
 * "HudRoot", adds every panel and window to it, and relays their events to the Hud's own public
 * events, so game code subscribes in one place. Layout is recomputed in several places:
 * PlaceHotbar places the shortcut bar, AplicarModoClassico switches classic mode, and _Process
 * repositions the top menu and the FPS label every frame. Keys are resolved in _UnhandledInput
 * through Teclas bindings, and game code writes the public stat fields and then calls
 * RefreshStatus. Many members reach the root as GetChild(0), so the root must stay the layer's
 * first child.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.World;

namespace EvneVik.UI;

/// HUD do jogo: status, minimapa, chat, barra de atalhos, menu do topo e as janelas.
public partial class Hud : CanvasLayer
{
	/// Linhas do chat da sessão, com a hora (guarda no máximo 3000).
	private readonly List<string> _chatLog = new();

	/// <summary>
	/// Raised with text the player submits in the chat box, and also with "/merc" from the
	/// mercenary key and with saved phrases from the phrase keys.
	/// </summary>
	public event Action<string>? ChatSubmitted;
	/// <summary>
	/// Raised both by the chat box and by the emoji window's Escolheu callback, so listeners get
	/// one event whichever one the player used.
	/// </summary>
	public event Action<int>? EmoteEscolhido;
	public event Action? PediuSentar;
	/// <summary>
	/// Forwards the minimap cell the player clicked; the Hud itself does nothing else with it.
	/// </summary>
	public event Action<Vector2I>? MinimapClicked;
	/// <summary>
	/// Raised by the hotbar's SlotActivated and the touch buttons; the keyboard bar bindings in
	/// _UnhandledInput call _hotbar.Activate directly instead.
	/// </summary>
	public event Action<int>? HotkeyActivated;          // 0-8 = barra 1, 9-17 = barra 2
	/// <summary>
	/// Raised only by the touch controls' attack button, so it stays silent on desktop unless
	/// ForcarToque is set.
	/// </summary>
	public event Action? AtacarMaisProximo;
	/// <summary>
	/// Relays the hotbar's EntryChanged as (slot index, new entry).
	/// </summary>
	public event Action<int, HotkeyEntry>? HotkeyChanged;
	/// Força os controles de toque mesmo fora do celular.
	public static bool ForcarToque;
	/// <summary>
	/// These window properties are null until _Ready runs; most methods below dereference them with
	/// !, so they must not be called before the Hud enters the tree.
	/// </summary>
	public SkillWindow? Skills { get; private set; }
	public InventoryWindow? InventoryWin { get; private set; }
	public StorageWindow? StorageWin { get; private set; }
	public PartyWindow? PartyWin { get; private set; }
	public PartyFrames? PartyBars { get; private set; }
	public TradeWindow? TradeWin { get; private set; }
	public WorldMapWindow? WorldMap { get; private set; }
	public FriendsWindow? FriendsWin { get; private set; }
	public EmojiWindow? EmojiWin { get; private set; }
	/// Teste: abre a janela de emotes ao entrar no jogo.
	public static bool TestAbrirEmotes;
	public MailWindow? MailWin { get; private set; }
	public AtalhosWindow? AtalhosWin { get; private set; }
	public TeclasWindow? TeclasWin { get; private set; }
	public GuildWindow? GuildWin { get; private set; }
	public CompanionWindow? CompanionWin { get; private set; }
	/// <summary>
	/// A second CompanionWindow built with Fixo = 1, while CompanionWin uses Fixo = 0; the
	/// companion keys in _UnhandledInput toggle CompanionWin with 0 or 1 and never touch this
	/// instance.
	/// </summary>
	public CompanionWindow? HomunWin { get; private set; }
	public RefineWindow? RefineWin { get; private set; }
	public QuestWindow? QuestWin { get; private set; }
	public AchievementWindow? AchievementWin { get; private set; }
	public ChatRoomWindow? ChatRoomWin { get; private set; }
	public HelpWindow? HelpWin { get; private set; }
	public AssistenteWindow? AssistenteWin { get; private set; }
	/// <summary>
	/// Created in _Ready; before that Toast returns without showing anything because of the ?.
	/// call.
	/// </summary>
	private Toasts? _toasts;
	/// <summary>
	/// Last unread state seen, kept so the chat line and toast fire only on a change from read to
	/// unread.
	/// </summary>
	private bool _mailUnread;

	/// Notificação não-intrusiva (toda ação do jogo dá feedback).
	/// O texto passa pelo tradutor.
	public void Toast(string text, Color color, string icon = "!")
		=> _toasts?.Show(Lang.T(text), color, icon);

	/// Badge no ícone do correio + toast quando chega correio novo (uma vez por vez).
	public void SetMailIcon(bool unread)
	{
		// Only the false-to-true transition notifies: calling SetMailIcon(true) twice shows one
		// notice, while true, false, true shows two.
		if (unread && !_mailUnread)
		{
			AddChat("Voce tem correio novo!", new Color(1f, 0.85f, 0.5f, 1f), ChatKind.System);
			Toast("Voce tem correio novo!", new Color(1f, 0.8f, 0.35f, 1f), "✉");
		}
		_mailUnread = unread;
		// The badge follows the current value on every call, including the calls that send no
		// notice.
		_menu?.SetBadge(TopMenu.Icon.Mail, unread);
	}

	/// <summary>
	/// Exists only in touch mode (mobile or ForcarToque); on desktop it stays null.
	/// </summary>
	private ControlesToque? _toque;
	/// Link de item: vai pro PM aberto ou, se nenhum aceitar, pro chat geral.
	public void LinkarItem(InvItem it)
	{
		// PmWindow.InserirItem reports whether an open private-message window took the link; only
		// when it returns false does the general chat box get it.
		if (!PmWindow.InserirItem(it)) _chat?.InserirItem(it);
	}

	/// Clicou no nick de alguém no chat: define o destino do PM.
	public void StartWhisper(string name) => _chat?.DefinirDestino(name);
	public ItemInfoWindow? ItemInfo { get; private set; }
	public SkillInfoWindow? SkillInfo { get; private set; }
	public SettingsWindow? Settings { get; private set; }
	public CharacterWindow? Character { get; private set; }
	public ShopWindow? Shop { get; private set; }
	public GameMenu? Menu { get; private set; }
	/// <summary>
	/// Set to the Hud whose _Ready ran last and never cleared here, so static callers reach the
	/// latest instance.
	/// </summary>
	public static Hud? Instance { get; private set; }
	public CartWindow? CartWin { get; private set; }
	public TelaDeEstado? TelaDeEstado { get; private set; }
	public VendingSetupWindow? VendSetup { get; private set; }
	public MyVendingWindow? VendMine { get; private set; }
	public VendorBuyWindow? VendBuy { get; private set; }
	public HotBar? HotBar => _hotbar;

	/// <summary>
	/// Assigned by game code; the menu options call them after closing the menu, so an unassigned
	/// one just closes the menu.
	/// </summary>
	public Action? BackToCharSelect;
	public Action? QuitGame;
	public Action? Respawn;
	public Action? ReviverComToken;

	/// <summary>
	/// Public fields that game code writes before calling RefreshStatus; nothing here pushes them
	/// to the panel automatically.
	/// </summary>
	public int Hp;
	/// <summary>
	/// Starts at 1 rather than 0; RefreshStatus also clamps every maximum to at least 1.
	/// </summary>
	public int MaxHp = 1;
	public int Sp;
	public int MaxSp = 1;
	public int BaseLevel;
	public int JobLevel;
	public int Weight;
	public int MaxWeight;
	public long BaseExp;
	public long JobExp;
	/// <summary>
	/// Same default of 1 as the other maxima, and RefreshStatus clamps it again.
	/// </summary>
	public long NextBaseExp = 1;
	public long NextJobExp = 1;
	public long Zeny;

	private StatusPanel? _status;
	private MiniMap? _minimap;
	private ChatBox? _chat;
	private HotBar? _hotbar;
	private TopMenu? _menu;
	private BuffBar? _buffs;
	private QuestTracker? _missoes;
	/// <summary>
	/// Records that the quest tracker was moved to the classic spot, so the first
	/// AplicarModoClassico after leaving classic moves it back to the right side.
	/// </summary>
	private bool _missoesNoClassico;
	private AtalhosClassicos? _atalhosClassicos;
	private JanelaBasica? _basica;
	/// <summary>
	/// Static because the default theme is global: the font is captured once, before the first
	/// swap, and restored when classic mode is turned off.
	/// </summary>
	private static Font? _fonteOriginal;
	private static bool _fonteCapturada;
	/// <summary>
	/// Assigned from outside; the classic basic window uses its Abrir... callbacks for actions that
	/// have no top-menu icon.
	/// </summary>
	public AtalhosDoMinimapa? Atalhos;
	private LoadingScreen? _loading;

	/// <summary>
	/// Handles the mobile Back request by closing the topmost visible ThemedWindow. The root's
	/// children are walked from last to first because later children draw on top. Only ThemedWindow
	/// counts here, unlike Escape, which uses JanelaDaFrente.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what != NotificationWMGoBackRequest) return;
		// Botão Voltar do celular: fecha a janela aberta do jogo ou, sem nenhuma,
		// abre o menu.
		var roGui = GetChildCount() > 0 ? GetChild(0) : null;
		if (roGui != null)
			for (int i = roGui.GetChildCount() - 1; i >= 0; i--)
				if (roGui.GetChild(i) is ThemedWindow tw && tw.Visible) { tw.Close(); return; }
		// Reached when no ThemedWindow is visible; OpenGameMenu itself returns without opening
		// anything while the death menu is up.
		OpenGameMenu();
	}

	/// <summary>
	/// Hides or shows the whole HUD root at once; windows keep their own visibility, so they come
	/// back as they were.
	/// </summary>
	public void ModoEditor(bool ligado)
	{
		if (GetChildCount() > 0 && GetChild(0) is Control ro) ro.Visible = !ligado;
	}

	/// Repinta a barra de atalhos: trocar uma tecla pela tela de Teclas tem que aparecer.
	private void RedesenharAtalhos()
	{
		// Guards against a hotbar that has already been freed when the static Teclas.Mudou event
		// fires.
		if (GodotObject.IsInstanceValid(_hotbar)) _hotbar!.QueueRedraw();
	}

	/// <summary>
	/// Child order sets the draw order (later children draw on top), so the sequence below decides
	/// what covers what. Windows that other members depend on (chat before hotbar, status before
	/// buffs) are created first.
	/// </summary>
	public override void _Ready()
	{
		// Set before anything else so code that runs during construction can already reach
		// Hud.Instance.
		Instance = this;
		var ro = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Name = "HudRoot" };
		ro.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		AddChild(ro);
		// Soltar item no chão: área no fundo da cena, atrás dos painéis.
		ro.AddChild(new ChaoParaSoltar());
		TelaDeEstado = new TelaDeEstado();
		ro.AddChild(TelaDeEstado);
		UiTheme.BindScale(this, ro);
		// Janelas flutuantes: arrastar e redimensionar.
		AddChild(new ArrastarJanelas { Name = "ArrastarJanelas" });
		AddChild(new TamanhoDasJanelas { Name = "TamanhoDasJanelas" });
		_status = new StatusPanel { Position = StatusPanel.PosSalva };
		ro.AddChild(_status);
		// Barra de buffs logo abaixo do status (ou na posição salva, se foi solta).
		var buffs = _buffs = new BuffBar
		{
			Position = BuffBar.Solta ? BuffBar.PosSalva : StatusPanel.PosSalva + new Vector2(6, 106)
		};
		ro.AddChild(buffs);
		// When the status panel moves, the buff bar follows 6 px to the right and 10 px below its
		// bottom unless it was detached; for example, a status panel at (10,10) that is 96 tall
		// puts the buffs at (16,116).
		_status.Moveu = p => { if (!BuffBar.Solta) buffs.Position = p + new Vector2(6, _status!.Size.Y + 10); };
		// Voltar ao lugar: de novo abaixo do status.
		buffs.VoltarAoLugar = () => buffs.Position = _status!.Position + new Vector2(6, _status.Size.Y + 10);
		// Fixed position, not saved or recomputed by any layout method here.
		PartyBars = new PartyFrames { Position = new Vector2(10, 168) };
		ro.AddChild(PartyBars);
		_minimap = new MiniMap();
		_minimap.CellClicked += c => MinimapClicked?.Invoke(c);
		_minimap.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		ro.AddChild(_minimap);
		// Anchored top-right, so negative offsets measure from the right edge and keep an 8 px
		// margin; a 128-wide minimap gets OffsetLeft -136 and OffsetRight -8.
		_minimap.OffsetLeft = -_minimap.Size.X - 8;
		_minimap.OffsetRight = -8;
		_minimap.OffsetTop = 8;
		_minimap.OffsetBottom = 8 + _minimap.Size.Y;

		// Anchored bottom-left; the offsets give a 440 by 238 box, 6 px from the left and 8 px
		// above the bottom.
		_chat = new ChatBox();
		_chat.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
		_chat.OffsetLeft = 6;
		_chat.OffsetRight = 446;
		_chat.OffsetTop = -246;
		_chat.OffsetBottom = -8;
		ro.AddChild(_chat);
		// Touch mode overrides those offsets with a compact centred chat and redoes it on every
		// viewport resize.
		if (ClientConfig.NoCelular || ForcarToque)
		{
			PosicionarChatNoCelular();
			var vp = GetViewport();
			vp.SizeChanged += PosicionarChatNoCelular;
			// The viewport outlives the Hud, so the resize handler is detached when the Hud leaves
			// the tree to keep it from running on a freed Hud.
			TreeExiting += () => { if (GodotObject.IsInstanceValid(vp)) vp.SizeChanged -= PosicionarChatNoCelular; };
		}
		_chat.Submitted += t => ChatSubmitted?.Invoke(t);
		_chat.EmoteEscolhido += i => EmoteEscolhido?.Invoke(i);
		_chat.PediuSentar += () => PediuSentar?.Invoke();
		// A chat resize can change its right edge, which PlaceHotbar uses to push the hotbar
		// aside.
		_chat.TamanhoMudou += PlaceHotbar;

		_hotbar = new HotBar();
		_hotbar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
		ro.AddChild(_hotbar);
		_hotbar.OffsetTop = -_hotbar.Size.Y - 8;
		_hotbar.OffsetBottom = -8;
		// Must come after _chat is created: PlaceHotbar returns early while either the chat or the
		// hotbar is null.
		PlaceHotbar(); // afasta a barra do chat
		ro.Resized += PlaceHotbar;
		// Gives the hotbar a way to ask for its own re-layout, for example after it is dragged.
		_hotbar.Recolocar = PlaceHotbar;
		_hotbar.SlotActivated += i => HotkeyActivated?.Invoke(i);
		_hotbar.EntryChanged += (s, h) => HotkeyChanged?.Invoke(s, h);
		if (ClientConfig.NoCelular || ForcarToque)
		{
			// Celular/toque: botões na tela (atacar / atalhos / menu / mapa / chat).
			// A barra de atalhos fica oculta: os botões de toque já a usam.
			_toque = new ControlesToque { Atalhos = _hotbar };
			_toque.UsarAtalho += i => HotkeyActivated?.Invoke(i);
			_toque.Atacar += () => AtacarMaisProximo?.Invoke();
			_toque.AbrirMenu += OpenGameMenu;
			_toque.AlternarMapa += () => _minimap!.Visible = !_minimap.Visible;
			_toque.AlternarChat += () => _chat!.Visible = !_chat.Visible;
			ro.AddChild(_toque);
			// The bar is only hidden: its slots still exist and the touch buttons use them through
			// Atalhos.
			_hotbar.Visible = false;
		}

		_menu = new TopMenu();
		_menu.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
		ro.AddChild(_menu);
		var ms = _menu.BarSize;
		_menu.GrowHorizontal = Control.GrowDirection.Both;
		// Half the bar width on each side of the centre anchor centres it; AjustarMenu recomputes
		// these offsets every frame anyway.
		_menu.OffsetLeft = -ms.X / 2;
		_menu.OffsetRight = ms.X / 2;
		// Já inicia centralizado no topo.
		_menu.OffsetTop = 8;
		_menu.OffsetBottom = 8 + ms.Y;
		_menu.Pressed += OnMenu;
		// Run once now and once more, deferred, on the next frame, when control sizes are settled;
		// the method is written to be repeatable.
		AplicarModoClassico();
		// De novo no quadro seguinte, com o layout já calculado.
		Callable.From(AplicarModoClassico).CallDeferred();
		// Toast area: 460 wide, centred, from 118 to 350 px below the top.
		_toasts = new Toasts();
		_toasts.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
		ro.AddChild(_toasts);
		_toasts.OffsetLeft = -230;
		_toasts.OffsetRight = 230;
		_toasts.OffsetTop = 118;
		_toasts.OffsetBottom = 350;
		// Aviso de apoiadores da Twitch no canto inferior direito.
		var twitchAviso = new TwitchAviso();
		twitchAviso.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
		ro.AddChild(twitchAviso);
		twitchAviso.OffsetLeft = -332;
		twitchAviso.OffsetRight = -12;
		twitchAviso.OffsetTop = -132;
		twitchAviso.OffsetBottom = -22;
		// Player de vídeo da Twitch; TwitchPlayer.Teste abre um canal de teste.
		var twitch = new TwitchPlayer();
		ro.AddChild(twitch);
		// Test hook: a value such as "canal" opens that channel in the player, and "canal:x" also
		// enlarges it; the first part is passed as both arguments.
		var testePlayer = TwitchPlayer.Teste;
		if (testePlayer != null)
			Godot.Callable.From(() => { var p = testePlayer.Split(':'); twitch.Abrir(p[0], p[0]); if (p.Length > 1) twitch.Aumentar(); }).CallDeferred();
		// Test hook for the supporter notice, in the form "nome1,nome2|texto": each name is queued
		// with its first letter upper-cased, so "ana,bo|oi" queues "Ana" and "Bo" with the text
		// "oi".
		var testTwitch = TwitchAviso.Teste;
		if (testTwitch != null)
		{
			// teste: "nome1,nome2|texto"
			var partes = testTwitch.Split('|');
			foreach (var n in partes[0].Split(','))
				twitchAviso.Enfileirar(n, n.Length > 0 ? char.ToUpperInvariant(n[0]) + n[1..] : n, partes.Length > 1 ? partes[1] : "");
		}

		// Botão ativo quando a janela correspondente está aberta.
		_menu.IsActive = t => t switch
		{
			TopMenu.Icon.Bag => InventoryWin!.Visible,
			TopMenu.Icon.Skills => Skills!.Visible,
			TopMenu.Icon.Map => _minimap!.Visible,
			TopMenu.Icon.Party => PartyWin!.Visible,
			TopMenu.Icon.Cart => CartWin!.Visible,
			TopMenu.Icon.World => WorldMap!.Visible,
			TopMenu.Icon.Friends => FriendsWin!.Visible,
			TopMenu.Icon.Mail => MailWin!.Visible,
			TopMenu.Icon.Agency => AgenciaWindow.Aberta,
			TopMenu.Icon.Instances => InstanciasWindow.Aberta,
			TopMenu.Icon.Bank => BancoWindow.Aberta,
			TopMenu.Icon.Guild => GuildWin!.Visible,
			TopMenu.Icon.Quest => QuestWin!.Visible,
			TopMenu.Icon.Achievement => AchievementWin!.Visible,
			TopMenu.Icon.Settings => Settings!.Visible,
			TopMenu.Icon.Assistant => AssistenteWin!.Visible,
			TopMenu.Icon.Character => Character!.Visible,
			_ => false
		};
		// The IsActive lambda above dereferences these windows with !, so they must exist whenever
		// TopMenu evaluates it.
		Skills = new SkillWindow();
		ro.AddChild(Skills);
		// Weight capacity reaches the inventory as at least 1, so a MaxWeight of 0 is shown as 1.
		InventoryWin = new InventoryWindow { Stats = () => (Zeny, Weight, Math.Max(1, MaxWeight)) };
		ro.AddChild(InventoryWin);
		StorageWin = new StorageWindow();
		ro.AddChild(StorageWin);
		PartyWin = new PartyWindow();
		ro.AddChild(PartyWin);
		TradeWin = new TradeWindow();
		ro.AddChild(TradeWin);
		FriendsWin = new FriendsWindow();
		ro.AddChild(FriendsWin);
		EmojiWin = new EmojiWindow { Escolheu = i => EmoteEscolhido?.Invoke(i) };
		ro.AddChild(EmojiWin);
		// Test hook: deferred so the toggle runs after _Ready finishes building the tree.
		if (TestAbrirEmotes) Godot.Callable.From(() => EmojiWin.Toggle()).CallDeferred();
		MailWin = new MailWindow();
		ro.AddChild(MailWin);
		AtalhosWin = new AtalhosWindow();
		ro.AddChild(AtalhosWin);
		TeclasWin = new TeclasWindow();
		ro.AddChild(TeclasWin);
		// Tecla nova pela tela de Teclas (ou reset): a barra mostra já na hora, sem precisar reentrar.
		Teclas.Mudou += RedesenharAtalhos;
		// Teclas.Mudou is static, so the handler is removed on exit; otherwise it would keep the
		// freed Hud reachable.
		TreeExiting += () => Teclas.Mudou -= RedesenharAtalhos;
		GuildWin = new GuildWindow();
		ro.AddChild(GuildWin);
		// The same window class is built twice, and the Fixo value (0 or 1) is what sets the two
		// instances apart.
		CompanionWin = new CompanionWindow { Fixo = 0 };
		ro.AddChild(CompanionWin);
		HomunWin = new CompanionWindow { Fixo = 1 };
		ro.AddChild(HomunWin);
		RefineWin = new RefineWindow();
		ro.AddChild(RefineWin);
		QuestWin = new QuestWindow();
		ro.AddChild(QuestWin);
		// Abrir only opens: a visible quest window is left open instead of being toggled shut.
		_missoes = new QuestTracker { Abrir = () => { if (!QuestWin!.Visible) QuestWin.Toggle(); } };
		_missoes.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		_missoes.OffsetLeft = -260;   // descola da borda direita
		_missoes.OffsetRight = -24;
		_missoes.OffsetTop = 328;
		ro.AddChild(_missoes);
		// Index 1 puts the tracker just after the drop area, behind every other panel and window.
		ro.MoveChild(_missoes, 1);
		// Painéis fixos do HUD passam a ser desenhados em cache.
		PainelEmCache.Ligar(_status!, 12, _status!.MascaraDoRosto);
		PainelEmCache.Ligar(_minimap!, 12);
		PainelEmCache.Ligar(_hotbar!, 12);
		PainelEmCache.Ligar(_missoes!, 12);
		PainelEmCache.Ligar(_menu!, 12);
		PainelEmCache.Ligar(_chat!, 12);
		PainelEmCache.Ligar(_buffs!, 12);
		AchievementWin = new AchievementWindow();
		ro.AddChild(AchievementWin);
		ChatRoomWin = new ChatRoomWindow();
		ro.AddChild(ChatRoomWin);
		HelpWin = new HelpWindow();
		ro.AddChild(HelpWin);
		AssistenteWin = new AssistenteWindow();
		ro.AddChild(AssistenteWin);
		// Gives the world map the current map name in lower case without ".gat"; for example
		// "Foo.gat" becomes "foo", and a null map name becomes "".
		WorldMap = new WorldMapWindow { CurrentMap = () => (Session.MapName ?? "").Replace(".gat", "").ToLowerInvariant() };
		ro.AddChild(WorldMap);
		_minimap!.WorldMapRequested += WorldMap.Toggle;
		PainelEmCache.Ligar(WorldMap, 24, 20);
		ItemInfo = new ItemInfoWindow();
		ro.AddChild(ItemInfo);
		// Static hooks on InventoryWindow; the last argument is false for the player's own items
		// and true for other players' items.
		InventoryWindow.ShowInfo = (vid, it) => ItemInfo.ShowItem(vid, it, false);
		InventoryWindow.ShowInfoAlheio = (vid, it) => ItemInfo.ShowItem(vid, it, true);
		SkillInfo = new SkillInfoWindow();
		ro.AddChild(SkillInfo);
		SkillWindow.ShowInfo = id => SkillInfo.Mostrar(id);
		// The providers read the live fields when called, so the window always shows current
		// values without being told of changes.
		Character = new CharacterWindow
		{
			NameProvider = () => _charName,
			JobProvider = () => JobNames.Get(_job),
			LevelProvider = () => (BaseLevel, JobLevel),
		};
		ro.AddChild(Character);
		Shop = new ShopWindow { ZenyProvider = () => Zeny };
		ro.AddChild(Shop);
		CartWin = new CartWindow();
		ro.AddChild(CartWin);
		VendSetup = new VendingSetupWindow();
		ro.AddChild(VendSetup);
		VendMine = new MyVendingWindow();
		ro.AddChild(VendMine);
		VendBuy = new VendorBuyWindow { ZenyProvider = () => Zeny };
		ro.AddChild(VendBuy);
		// Like the quest tracker, AbrirAjuda only opens the help window and never closes it.
		Settings = new SettingsWindow { AbrirAjuda = () => { if (!HelpWin!.Visible) HelpWin.Toggle(); } };
		ro.AddChild(Settings);
		Menu = new GameMenu();
		ro.AddChild(Menu);
		// Added after all the windows above, so the loading screen draws over them.
		_loading = new LoadingScreen();
		ro.AddChild(_loading);
		UiTheme.AjustarDicas();
		// Troca de idioma ou tradução nova: re-traduz o que está na tela.
		Translator.Updated += RefreshTranslatedTexts;
		// Both events run the same refresh; both are removed together on exit.
		Lang.Changed += RefreshTranslatedTexts;
		TreeExiting += () => { Translator.Updated -= RefreshTranslatedTexts; Lang.Changed -= RefreshTranslatedTexts; };
		// Goes through AddChat, so the welcome line is also written to the session log.
		AddChat("Bem-vindo! Clique no chao para andar, em monstros para atacar e em NPCs para conversar.", new Color(0.6f, 0.9f, 1f), ChatKind.System);
	}

	/// Celular/toque: chat compacto, centralizado entre as margens reservadas
	/// aos botões de toque (232 à esquerda, 300 à direita).
	private void PosicionarChatNoCelular()
	{
		// Lays the chat between fixed margins kept for the touch buttons: 232 units on the left,
		// 300 on the right.
		if (_chat == null) return;

		// Width in UI units, dividing out the HUD scale. At 1280 px and scale 1, direita is 980,
		// width 748 clamps to 430, the centre is 606, and the chat spans 391 to 821.
		var tela = GetViewport().GetVisibleRect().Size.X / UiTheme.EffectiveScale;
		const float esquerda = 232;
		float direita = tela - 300;
		// The clamp wins over the margins on narrow screens: at 700 units the gap is 168, the
		// width is raised to 220 and the chat spans 206 to 426, past the right margin.
		float chatW = Mathf.Clamp(direita - esquerda, 220, 430);
		float centro = (esquerda + direita) / 2f;
		_chat.OffsetLeft = centro - chatW / 2;
		_chat.OffsetRight = centro + chatW / 2;
		_chat.OffsetTop = -152;
		_chat.OffsetBottom = -10;
	}

	/// Barra de atalhos: centralizada embaixo, mas nunca por cima do chat
	/// (é empurrada para a direita dele). Arrastada, fica na posição salva.
	private void PlaceHotbar()
	{
		// Three cases, checked in order: classic mode with the bar never dragged (next to the
		// basic window), a dragged bar (saved position), and the default (bottom centre, kept
		// clear of the chat).
		if (_hotbar == null || _chat == null) return;
		if (Classico.Ligado && !HotBar.Movida)
		{
			// No clássico a barra fica ao lado da janela básica.
			_hotbar.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
			_hotbar.Size = _hotbar.CustomMinimumSize;
			// To the right of the basic window plus 6 px; 220 is the width assumed when the basic
			// window does not exist yet.
			_hotbar.Position = StatusPanel.PosSalva + new Vector2((_basica?.Size.X ?? 220) + 6, 0);
			return;
		}
		if (HotBar.Movida)
		{
			// Segue a posição arrastada (salva) e fica dentro da tela em qualquer resolução.
			_hotbar.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
			_hotbar.Size = _hotbar.CustomMinimumSize;
			// Max with zero keeps the clamp range valid when the bar is larger than the view, in
			// which case it is pinned at the origin.
			var max = (UiTheme.ViewSize(_hotbar) - _hotbar.Size).Max(Vector2.Zero);
			_hotbar.Position = HotBar.PosSalva.Clamp(Vector2.Zero, max);
			return;
		}
		_hotbar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
		_hotbar.OffsetTop = -_hotbar.CustomMinimumSize.Y - 8;
		_hotbar.OffsetBottom = -8;
		var tela = GetViewport().GetVisibleRect().Size.X / UiTheme.EffectiveScale;
		float w = _hotbar.CustomMinimumSize.X;
		// Centre the bar unless that would overlap the chat; then start 10 px right of the chat.
		// At width 1280 with a 400-wide bar and chat right edge 446, the centred start 440 loses
		// to 456, so the offsets become -184 and 216.
		float cx = Mathf.Max(tela / 2 - w / 2, _chat.OffsetRight + 10);
		_hotbar.OffsetLeft = cx - tela / 2;
		_hotbar.OffsetRight = cx - tela / 2 + w;
	}

	/// Aplica (ou desfaz) o modo clássico: janelas e ícones do topo se realinham.
	public void AplicarModoClassico()
	{
		// Safe to call repeatedly: it runs twice at startup and on every toggle. The classic-only
		// controls are created lazily the first time classic is on, and later calls only show,
		// hide and reposition them.
		bool cla = Classico.Ligado;
		UiTheme.ReaplicarEscala();
		if (cla && _basica == null)
			if (_status?.GetParent() is Control rro)
			{
				_basica = new JanelaBasica { Fonte = _status, Position = StatusPanel.PosSalva, Abrir = AbrirDoClassico };
				rro.AddChild(_basica);
				// Inserted right after the status panel so the basic window takes its place in the
				// draw order.
				rro.MoveChild(_basica, _status.GetIndex() + 1);
				// In classic mode the buff bar follows the basic window, to its right and 2 px
				// down, unless it was detached.
				_basica.Moveu = p =>
				{
					if (!BuffBar.Solta && _buffs != null) _buffs.Position = p + new Vector2(_basica.Size.X + 6, 2);
				};
				// A resize moves the buffs and the hotbar, since both are placed from the basic
				// window's width.
				_basica.Redimensionou = () =>
				{
					_basica.Moveu?.Invoke(_basica.Position);
					PlaceHotbar();
				};
			}
		// The basic window is snapped back to the status panel's saved position on every call,
		// whether or not it is visible.
		if (_basica != null) { _basica.Visible = cla;
			_basica.Position = StatusPanel.PosSalva; }
		if (_status != null) _status.Visible = !cla;
		if (_menu != null) _menu.Visible = !cla;
		// An attached buff bar goes to the right of the basic window in classic mode and under the
		// status panel otherwise. A detached bar returns to its saved spot only outside classic;
		// inside classic it is left where it is.
		if (_buffs != null && !BuffBar.Solta)
			_buffs.Position = cla && _basica != null
				? StatusPanel.PosSalva + new Vector2(_basica.Size.X + 6, 2)
				: StatusPanel.PosSalva + new Vector2(6, _status!.Size.Y + 10);
		else if (_buffs != null && !cla) _buffs.Position = BuffBar.PosSalva;
		_hotbar?.AjustarClassico();
		PlaceHotbar();
		_chat?.AplicarClassico();
		// The offsets are rebuilt from the minimap's size after AjustarClassico, keeping it pinned
		// 8 px from the top-right corner.
		if (_minimap != null)
		{
			_minimap.AjustarClassico();
			_minimap.OffsetLeft = -_minimap.Size.X - 8;
			_minimap.OffsetRight = -8;
			_minimap.OffsetBottom = 8 + _minimap.Size.Y; // cresce para baixo
		}
		// Created only on the first classic activation, then shown or hidden by later calls.
		if (cla && _atalhosClassicos == null)
			if (_minimap?.GetParent() is Control rro)
			{
				_atalhosClassicos = new AtalhosClassicos { Hud = this };
				_atalhosClassicos.SetAnchorsPreset(Control.LayoutPreset.TopRight);
				rro.AddChild(_atalhosClassicos);
				rro.MoveChild(_atalhosClassicos, 1);
			}
		if (_atalhosClassicos != null)
		{
			_atalhosClassicos.Visible = cla;
			// Sits left of the minimap with a 6 px gap, 147 wide and 98 tall; with a 128-wide
			// minimap its right edge is -142 and its left edge -289.
			float ced = -(_minimap?.Size.X ?? 128) - 8 - 6;   // destaca da borda e dá respiro até o minimapa
			_atalhosClassicos.OffsetRight = ced; _atalhosClassicos.OffsetLeft = ced - 147;
			_atalhosClassicos.OffsetTop = 8; _atalhosClassicos.OffsetBottom = 8 + 98;
		}
		// The tracker is moved only while QuestTracker.PosSalva.X is negative, and only when
		// entering classic or leaving it after having been moved for it.
		if (_missoes != null && QuestTracker.PosSalva.X < 0)
		{
			if (cla || _missoesNoClassico)
			{
				float rmd = cla ? -(_minimap?.Size.X ?? 128) - 8 - 6 : -24;
				_missoes.OffsetRight = rmd; _missoes.OffsetLeft = rmd - 236;
				// Classic puts it 100 px from the top; back in the default mode it drops by 20% of
				// the parent height, so at a height of 720 the top is 472.
				_missoes.OffsetTop = cla ? 100 : 328 + _missoes.GetParentAreaSize().Y * 0.2f;
				_missoesNoClassico = cla;   // lembrado: ao desligar, volta pra direita
			}
		}
		// No clássico: pixel art nítido (nearest) nas janelas e filtro linear no minimapa.
		var flt = cla ? CanvasItem.TextureFilterEnum.Nearest : CanvasItem.TextureFilterEnum.ParentNode;
		// Classic sets the root to nearest filtering. The chat, hotbar and basic window get flt
		// explicitly, and flt is ParentNode outside classic, so they inherit from the root again.
		// The basic window is skipped outside classic.
		if (_status?.GetParent() is Control roi) roi.TextureFilter =
			cla ? CanvasItem.TextureFilterEnum.Nearest : CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		if (_minimap != null) _minimap.TextureFilter =
			cla ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.ParentNode;
		// The classic shortcut icons always use linear filtering with mipmaps, even though the
		// root switches to nearest.
		if (_atalhosClassicos != null) _atalhosClassicos.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		foreach (var w in new CanvasItem?[] { _basica, _hotbar, _chat })
			if (w != null && (cla || w != _basica)) w.TextureFilter = flt;
		// Altura dos buffs no clássico: abaixo do minimapa.
		BuffBar.TopoClassico = cla && _minimap != null ? 8 + _minimap.Size.Y + 6 : -1;
		// Fonte: a do tema no padrão, a do clássico no clássico (toda a interface).
		var theme = Godot.ThemeDB.GetDefaultTheme();
		// The original default font is captured before the first replacement; without the flag a
		// second call would capture the classic font and could never restore the theme's own.
		if (theme != null)
		{
			if (!_fonteCapturada) { _fonteOriginal = theme.DefaultFont; _fonteCapturada = true; }
			theme.DefaultFont = cla ? Classico.Fonte : _fonteOriginal;
		}
		// Pushes a theme-changed notification through the whole tree so controls pick up the
		// swapped font; skipped when called before the Hud is in the tree.
		if (IsInsideTree()) GetTree().Root.PropagateNotification((int)Control.NotificationThemeChanged);
	}

	/// Botões da janela básica do modo clássico.
	private void AbrirDoClassico(string acao)
	{
		// Routes the basic window's action names to the same handlers as the top menu. "teclas"
		// and the store actions have no top-menu icon and are handled directly; an unknown name
		// does nothing.
		switch (acao)
		{
			case "personagem": OnMenu(TopMenu.Icon.Character); break;
			case "inventario": OnMenu(TopMenu.Icon.Bag); break;
			case "habilidades": OnMenu(TopMenu.Icon.Skills); break;
			case "grupo": OnMenu(TopMenu.Icon.Party); break;
			case "guilda": OnMenu(TopMenu.Icon.Guild); break;
			case "missoes": OnMenu(TopMenu.Icon.Quest); break;
			case "conquistas": OnMenu(TopMenu.Icon.Achievement); break;
			case "correio": OnMenu(TopMenu.Icon.Mail); break;
			case "mundi": OnMenu(TopMenu.Icon.World); break;
			case "config": OnMenu(TopMenu.Icon.Settings); break;
			case "banco": OnMenu(TopMenu.Icon.Bank); break;
			case "agencia": OnMenu(TopMenu.Icon.Agency); break;
			case "instancias": OnMenu(TopMenu.Icon.Instances); break;
			case "amigos": OnMenu(TopMenu.Icon.Friends); break;
			case "assistente": OnMenu(TopMenu.Icon.Assistant); break;
			case "teclas": TeclasWin!.Toggle(); break;
			case "cash": Atalhos?.AbrirCash?.Invoke(); break;
			case "presenca": Atalhos?.AbrirPresenca?.Invoke(); break;
			case "mercado": Atalhos?.AbrirMercado?.Invoke(); break;
			case "roleta": Atalhos?.AbrirRoleta?.Invoke(); break;
		}
	}

	/// <summary>
	/// Shared by the top menu and the classic buttons. Most icons toggle their window; Map flips
	/// the minimap's visibility, and the three windows opened through Alternar are static; an icon
	/// not listed does nothing.
	/// </summary>
	private void OnMenu(TopMenu.Icon icon)
	{
		switch (icon)
		{
			case TopMenu.Icon.Bag: InventoryWin!.Toggle(); break;
			case TopMenu.Icon.Skills: Skills!.Toggle(); break;
			case TopMenu.Icon.Map: _minimap!.Visible = !_minimap.Visible; break;
			case TopMenu.Icon.Party: PartyWin!.Toggle(); break;
			case TopMenu.Icon.Cart: CartWin!.Toggle(); break;
			case TopMenu.Icon.World: WorldMap!.Toggle(); break;
			case TopMenu.Icon.Friends: FriendsWin!.Toggle(); break;
			case TopMenu.Icon.Mail: MailWin!.Toggle(); break;
			case TopMenu.Icon.Agency: AgenciaWindow.Alternar(this); break;
			case TopMenu.Icon.Instances: InstanciasWindow.Alternar(this); break;
			case TopMenu.Icon.Bank: BancoWindow.Alternar(this); break;
			case TopMenu.Icon.Guild: GuildWin!.Toggle(); break;
			case TopMenu.Icon.Quest: QuestWin!.Toggle(); break;
			case TopMenu.Icon.Achievement: AchievementWin!.Toggle(); break;
			case TopMenu.Icon.Character: Character!.Toggle(); break;
			case TopMenu.Icon.Settings: Settings!.Toggle(); break;
			case TopMenu.Icon.Assistant: AssistenteWin!.Toggle(); break;
		}
	}

	/// <summary>
	/// Runs only for input that no Control consumed. Within the pressed-key branch the checks form
	/// one if/else chain, so a key bound to several actions triggers only the first one listed.
	/// </summary>
	public override void _UnhandledInput(InputEvent e)
	{
		// Print Screen solta: se ela é a tecla da foto, tira a foto aqui
		// (a menos que o aperto já tenha tirado).
		if (e is InputEventKey solta && solta.Keycode == Key.Print && !solta.Pressed
			&& Teclas.De("foto")?.Tecla == Key.Print)
		{
			// Skips the photo on release when the press already took one, then clears the flag for
			// the next Print Screen.
			if (!_fotoNoAperto) TakeScreenshot();
			_fotoNoAperto = false;
			GetViewport().SetInputAsHandled();
			return;
		}
		// Echo events are ignored so holding a key does not toggle a window over and over.
		if (e is InputEventKey key && key.Pressed && !key.Echo)
		{
			// A focused LineEdit that is not yet editing would lose the first printable key
			// without Alt or Ctrl. That key turns on editing, is marked handled, and is injected
			// again with Input.ParseInputEvent, so the character is typed.
			if (GetViewport().GuiGetFocusOwner() is LineEdit editando
				&& editando.Editable && !editando.IsEditing()
				&& key.Unicode != 0 && !key.AltPressed && !key.CtrlPressed)
			{
				// A 1ª tecla habilita a edição e é re-despachada pra digitar de uma vez.
				editando.Edit();
				GetViewport().SetInputAsHandled();
				Input.ParseInputEvent(key);
				return;
			}
			// Chat: Enter foca; Ctrl+Enter já começa com o prefixo '%'.
			if ((key.Keycode == Key.Enter || key.Keycode == Key.KpEnter) && !key.AltPressed
				&& _chat != null && !_chat.IsTyping)
			{
				// Enter only focuses the chat when the player is not already typing; with Ctrl the
				// input starts with "% " instead.
				if (key.CtrlPressed) _chat.Prefill("% ");
				else _chat.Focus();
				GetViewport().SetInputAsHandled();
				return;
			}
			// F11 (close all windows) and Ctrl+F10 (help) are fixed keys here, not Teclas
			// bindings.
			if (Teclas.Bate("skills", key)) { Skills!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("mapa", key)) { WorldMap!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if ((key.Keycode == Key.F10 && key.CtrlPressed) || Teclas.Bate("ajuda", key))
			{ HelpWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (key.Keycode == Key.F11) { FecharTodasAsJanelas(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("missoes", key))
			{ QuestWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("telacheia", key))
			{ GraphicsSettings.WindowMode = GraphicsSettings.WindowMode == 1 ? 0 : 1; GraphicsSettings.ApplyWindowMode(); ClientConfig.Save(); GetViewport().SetInputAsHandled(); }
			else if (key.Keycode == Key.Print || key.Keycode == Key.Scrolllock || Teclas.Bate("foto", key))
			{
				// Print Screen: a foto sai no aperto; a soltura não tira outra.
				if (key.Keycode == Key.Print) _fotoNoAperto = true;
				// Scroll Lock and the "foto" binding take a photo on press too, but only Print
				// Screen sets the flag that suppresses the release photo.
				TakeScreenshot(); GetViewport().SetInputAsHandled();
			}
			else if (Teclas.Bate("sala", key))
			{ if (ChatRooms.InRoom) ChatRoomWin!.Open(); else ChatRoomCreateWindow.Show(false); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("mascote", key))
			{ CompanionWin!.Toggle(0); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("homunculo", key))
			{ CompanionWin!.Toggle(1); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("mercenario", key))
			{ ChatSubmitted?.Invoke("/merc"); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("memorial", key))
			{ foreach (var c in GetChild(0).GetChildren()) if (c is MemorialWindow m) m.AlternarPeloAtalho(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("guilda", key))
			{ GuildWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("navegacao", key))
			{ NavegacaoWindow.Abrir(this); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("atributos", key))
			{ Character!.AlternarAba(1); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("assistente", key))
			{ AssistenteWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("amigos", key))
			{ FriendsWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("emotes", key))
			{ EmojiWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("frases", key))
			{ AtalhosWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Indice("frase", 10, key) is int fr && fr >= 0)
			{
				// The ten phrase bindings map to indices 0 to 9; a blank or whitespace phrase is
				// not sent.
				var f = AtalhosWindow.Frase(fr); if (!string.IsNullOrWhiteSpace(f)) ChatSubmitted?.Invoke(f);
				GetViewport().SetInputAsHandled();
			}
			else if (Teclas.Bate("grupo", key) || Teclas.Bate("grupo2", key)
				|| (key.Keycode == Key.Z && key.CtrlPressed && !key.AltPressed))
			{ PartyWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("bonus_equip", key))
			{ BonusEquipWindow.Alternar(this); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("carrinho", key))
			{ CartWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("personagem", key))
			{ Character!.AlternarAba(0); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("config", key))
			{ Settings!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("mudo", key))
			{ Settings!.ToggleMute(); AddChat(AudioSettings.Muted ? "Som desligado (Ctrl+M para ligar)." : "Som ligado.", new Color(0.65f, 0.85f, 1f), ChatKind.System); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("inventario", key) || Teclas.Bate("inventario2", key))
			{ InventoryWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("sentar", key))
			{ PediuSentar?.Invoke(); GetViewport().SetInputAsHandled(); }
			else if (Teclas.Bate("conquistas", key))
			{ AchievementWin!.Toggle(); GetViewport().SetInputAsHandled(); }
			else if (key.Keycode == Key.Escape && Menu!.Visible && !Menu.IsDeath)
			{ Menu.Close(); GetViewport().SetInputAsHandled(); }
			else if (key.Keycode == Key.Escape && JanelaDaFrente() is { } w) // fecha só a janela mais à frente
			{ FecharJanela(w); GetViewport().SetInputAsHandled(); }
			else { int i;
				// Four bars of nine slots map onto one slot index: barN_ with index i activates
				// (N-1)*9 + i, so barra3_ with index 4 activates slot 22.
				if ((i = Teclas.Indice("barra1_", 9, key)) >= 0) { _hotbar!.Activate(i); GetViewport().SetInputAsHandled(); }
				else if ((i = Teclas.Indice("barra2_", 9, key)) >= 0) { _hotbar!.Activate(9 + i); GetViewport().SetInputAsHandled(); }
				else if ((i = Teclas.Indice("barra3_", 9, key)) >= 0) { _hotbar!.Activate(18 + i); GetViewport().SetInputAsHandled(); }
				else if ((i = Teclas.Indice("barra4_", 9, key)) >= 0) { _hotbar!.Activate(27 + i); GetViewport().SetInputAsHandled(); }
				else if (Teclas.Bate("minimapa", key)) { _minimap!.Visible = !_minimap.Visible; GetViewport().SetInputAsHandled(); }
				else if (Teclas.Bate("barra_atalhos", key)) { _hotbar!.Visible = !_hotbar.Visible; GetViewport().SetInputAsHandled(); }
				else if (Teclas.Bate("chat_mostrar", key)) { _chat!.Visible = !_chat.Visible; GetViewport().SetInputAsHandled(); }
				else if (Teclas.Bate("chat_tamanho", key)) { _chat!.ProximoTamanho(); GetViewport().SetInputAsHandled(); }
				else if (Teclas.Bate("status_mini", key))
				{ if (_basica != null && Classico.Ligado) _basica.Visible = !_basica.Visible;
				  else _status!.Visible = !_status.Visible; GetViewport().SetInputAsHandled(); }
			}
		}
	}

	/// <summary>
	/// Mirrors the chat box's typing state; it dereferences _chat, so it needs the Hud to be ready.
	/// </summary>
	public bool IsTyping => _chat!.IsTyping;

	/// <summary>
	/// Runs after a language change or new translations: inventory listeners are notified, the
	/// windows with text refresh, and the root's direct children are redrawn; nested nodes are not
	/// visited.
	/// </summary>
	private void RefreshTranslatedTexts()
	{
		Inventory.Notify();
		Skills?.RefreshTexts();
		ItemInfo?.RefreshTexts();
		RefreshStatus();
		foreach (var c in GetChild(0).GetChildren())
			if (c is CanvasItem ci) ci.QueueRedraw();
	}
	private string _charName = "";
	private int _job;
	/// <summary>
	/// True from the first death report until the revive report; it makes repeated death reports
	/// schedule the menu only once.
	/// </summary>
	private bool _deathHandled;
	public static bool TestReviver;
	/// <summary>
	/// Makes WarmUpWindows run at most once for the Hud's lifetime.
	/// </summary>
	private bool _warmed;
	private ColorRect? _flash;
	private TextureRect? _congelado;
	/// <summary>
	/// Frame count (Engine.GetFramesDrawn) at which SoltarTela hides the frozen image.
	/// </summary>
	private long _congeladoAte;
	private Label? _fps;
	private double _fpsTempo;
	private float _menuEsquerda = float.NaN;   // cache do reposicionamento do menu do topo
	/// <summary>
	/// Pair of the cached left edge above; AjustarMenu skips its writes when both match.
	/// </summary>
	private float _menuEscala = 1f;
	private ColorRect? _mundoEspelho;
	/// <summary>
	/// When set, AddChat also writes each shown line to the log with a "[chat]" prefix.
	/// </summary>
	public static bool EcoDoChat;
	/// Itens que permitem ressuscitar no lugar.
	private static readonly int[] TokensDeSiegfried = { 7621, 6293, 6316, 25310 };

	public async void TakeScreenshot()
	{
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);   // o quadro já desenhado
		try
		{
			var img = GetViewport().GetTexture().GetImage();
			var dir = ClientConfig.NoCelular ? ProjectSettings.GlobalizePath("user://fotos")
				: OS.HasFeature("template") ? System.IO.Path.Combine(ClientConfig.PastaDoJogo, "fotos")
				: ProjectSettings.GlobalizePath("res://fotos");
			System.IO.Directory.CreateDirectory(dir);
			// The name carries the local time to the second, as yyyyMMdd_HHmmss.
			var path = System.IO.Path.Combine(dir, $"ragnarok_{DateTime.Now:yyyyMMdd_HHmmss}.png");
			img.SavePng(path);
			Toast(Lang.T("Foto salva na pasta fotos do jogo"), new Color(0.55f, 0.8f, 1f, 1f), "◉");
			Log.Info("Screenshot: " + path);
		}
		catch (Exception ex) { Log.Warn("Screenshot falhou: " + ex.Message); }
	}

	/// A janela visível mais à frente (a última filha da raiz do HUD), fora o menu.
	private Control? JanelaDaFrente()
	{
		// Looks up the root by name and walks its children from last to first, because the last
		// visible child draws on top. Menu is skipped and ArrastarJanelas.EhJanela decides what
		// counts as a window.
		var raiz = GetNodeOrNull<Control>("HudRoot");
		if (raiz == null) return null;
		for (int i = raiz.GetChildCount() - 1; i >= 0; i--)
			if (raiz.GetChild(i) is Control c && c.Visible && c != Menu && ArrastarJanelas.EhJanela(c))
				return c;
		return null;
	}

	/// Fecha todas as janelas abertas, da frente para trás.
	private void FecharTodasAsJanelas()
	{
		// Capped at 64 passes; each pass also hides the window if its close left it visible, so
		// the next JanelaDaFrente call moves on to another one.
		for (int n = 0; n < 64; n++)
		{
			var janela = JanelaDaFrente();
			if (janela == null) break;
			FecharJanela(janela);
			if (janela.Visible) janela.Visible = false;
		}
	}

	/// Fecha pela própria janela (Close) quando ela tem; senão só esconde.
	private static void FecharJanela(Control c)
	{
		// ThemedWindow uses its own Close. Other controls are searched by reflection for a public
		// parameterless Close, and only when none is found is the control just hidden.
		if (c is ThemedWindow tw) { tw.Close(); return; }
		var close = c.GetType().GetMethod("Close", Type.EmptyTypes);
		if (close != null) { close.Invoke(c, null); return; }
		c.Visible = false;
	}

	public void OpenGameMenu()
	{
		// Does nothing while the death menu is shown, so Back or the touch menu button cannot
		// replace it.
		if (Menu!.IsDeath) return;
		var opcoes = new List<(string, Action, bool)>
		{
			("Configuracoes", () => { Menu.Close(); if (!Settings!.Visible) Settings.Toggle(); }, false),
			("Configurar teclas", () => { Menu.Close(); if (!TeclasWin!.Visible) TeclasWin.Toggle(); }, false),
		};
		// The controller option is listed only when a joypad is connected at the moment the menu
		// opens.
		if (Input.GetConnectedJoypads().Count > 0)
			opcoes.Add(("Configurar controle", () => { Menu.Close(); ControleWindow.Alternar(this); }, false));
		opcoes.Add(("Voltar a selecao de personagem", () => { Menu.Close(); BackToCharSelect?.Invoke(); }, false));
		opcoes.Add(("Sair do jogo", () => { Menu.Close(); QuitGame?.Invoke(); }, true));
		opcoes.Add(("Continuar jogando", Menu.Close, false));
		Menu.Open("Menu", null, true, false, opcoes.ToArray());
	}

	/// Morreu: o menu de morte abre depois de um instante; reviveu: fecha.
	public void ShowDeath(bool dead)
	{
		// The first death report sets the flag and opens the death menu 1.2 s later, but only if
		// the player is still dead and no other menu is up by then. A revive clears the flag and
		// closes the menu only when it is the death menu.
		if (dead && !_deathHandled)
		{
			_deathHandled = true;
			GetTree().CreateTimer(1.2).Timeout += () => { if (_deathHandled && !Menu!.Visible) OpenDeathMenu(); };
			return;
		}
		if (!dead && _deathHandled)
		{
			_deathHandled = false;
			if (Menu!.IsDeath) Menu.Close();
		}
	}

	public void OpenDeathMenu()
	{
		// Returns when any menu is visible, so it never replaces an open one.
		if (Menu!.Visible) return;
		// Test hook: with TestReviver set and a token in the inventory, the token revive runs on
		// its own 1.5 s after the menu opens.
		if (TemTokenDeSiegfried() && TestReviver)
			GetTree().CreateTimer(1.5).Timeout += () =>
			{
				Log.Info("[teste] ressuscitar com o Token");
				Menu.Close();
				ReviverComToken?.Invoke();
			};
		// With a token the menu gets an extra first option to revive in place; without one,
		// returning to the save point comes first.
		if (TemTokenDeSiegfried())
		{
			Menu.Open("Voce foi derrotado", "Seu personagem caiu em combate.", false, true, new (string, Action, bool)[]
			{
				("Ressuscitar aqui (Token de Siegfried)", () => { Menu.Close(); ReviverComToken?.Invoke(); }, true),
				("Voltar ao ponto de retorno", () => { Menu.Close(); Respawn?.Invoke(); }, false),
				("Esperar ressurreicao", () => { Menu.Close(); }, false),
				("Voltar a selecao de personagem", () => { Menu.Close(); BackToCharSelect?.Invoke(); }, false),
			});
			return;
		}
		Menu.Open("Voce foi derrotado", "Seu personagem caiu em combate.", false, true, new (string, Action, bool)[]
		{
			("Voltar ao ponto de retorno", () => { Menu.Close(); Respawn?.Invoke(); }, true),
			("Esperar ressurreicao", () => { Menu.Close(); }, false),
			("Voltar a selecao de personagem", () => { Menu.Close(); BackToCharSelect?.Invoke(); }, false),
		});
	}

	/// <summary>
	/// True as soon as any listed item id is found in the inventory.
	/// </summary>
	private static bool TemTokenDeSiegfried()
	{
		foreach (var id in TokensDeSiegfried)
			if (Inventory.FindByItemId(id) != null) return true;
		return false;
	}

	/// <summary>
	/// The two entry points differ only in what Begin receives: translated text with no map, or a
	/// map with no text.
	/// </summary>
	public void ShowLoading(string text) => _loading!.Begin(null, Lang.T(text));
	public void ShowMapLoading(string map) => _loading!.Begin(map, null);
	public void HideMapLoading() => _loading!.End();
	public bool Carregando => _loading != null && _loading.Visible;

	/// Abre e fecha cada janela por baixo da tela de carregamento, uma vez,
	/// para que a primeira abertura de verdade já saia pronta.
	public async void WarmUpWindows()
	{
		// Opens and closes each window once behind the loading screen so the first real opening is
		// already prepared. Each step toggles, waits two frames, then toggles back. It stops as
		// soon as the loading screen is hidden, and an error in one window is logged before moving
		// on to the next.
		if (_warmed) return;
		_warmed = true;
		Action[] janelas =
		{
			() => InventoryWin!.Toggle(), () => Skills!.Toggle(), () => Character!.Toggle(),
			() => QuestWin!.Toggle(), () => AchievementWin!.Toggle(), () => WorldMap!.Toggle(),
			() => HelpWin!.Toggle(), () => Settings!.Toggle(), () => FriendsWin!.Toggle(),
			() => PartyWin!.Toggle(),
		};
		foreach (var alternar in janelas)
		{
			if (!_loading!.Visible) break;
			try
			{
				alternar();
				// Two frames are awaited between the toggles, keeping each window open for at
				// least one whole frame.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				alternar();
			}
			catch (Exception ex) { Log.Warn("aquecimento de janela: " + ex.Message); }
		}
	}

	/// Congela a imagem da tela por alguns quadros (cobre trocas bruscas).
	public void CongelarTela(int quadros = 3)
	{
		// Copies the current viewport image into a full-screen TextureRect on top of the HUD;
		// SoltarTela hides it later. With 1000 frames drawn and quadros 3 it lasts until frame
		// 1003; 0 or a negative value is raised to 1.
		var img = GetViewport()?.GetTexture()?.GetImage();
		if (img == null || img.IsEmpty()) return;
		if (_congelado == null || !GodotObject.IsInstanceValid(_congelado))
		{
			_congelado = new TextureRect { MouseFilter = Control.MouseFilterEnum.Ignore,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale };
			_congelado.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			GetChild(0).AddChild(_congelado);
		}
		_congelado.Texture = ImageTexture.CreateFromImage(img);
		_congelado.Visible = true;
		// Moved to the last index each time so the frozen image covers every window added since.
		GetChild(0).MoveChild(_congelado, -1);
		_congeladoAte = (long)Engine.GetFramesDrawn() + Mathf.Max(1, quadros);
	}

	/// <summary>
	/// Each frame: release the frozen image if its time is up, place the top menu, then update the
	/// FPS label.
	/// </summary>
	public override void _Process(double delta)
	{
		SoltarTela();
		AjustarMenu();
		AtualizarFps(delta);
	}

	/// Menu do topo: arrastado, fica na posição salva (dentro da tela); senão, centralizado
	/// no topo e, expandido, empurrado para a direita do status (encolhendo até 60%).
	private void AjustarMenu()
	{
		// A dragged menu is anchored top-left at its saved position, clamped to the parent. When
		// collapsed it may hang off the left edge until only 64 px remain visible: a 600-wide
		// collapsed bar can reach X = -536.
		if (_menu == null || _status == null || _menu.GetParent() is not Control pai) return;
		float largura = _menu.BarSize.X;
		float area = pai.Size.X / 2f;
		if (TopMenu.Movido)
		{
			if (_menu.AnchorLeft != 0f || _menu.AnchorRight != 0f) _menu.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
			float sobra = TopMenu.Expanded ? 0f : largura - 64f;
			var pos = new Vector2(
				Mathf.Clamp(TopMenu.PosSalva.X, -sobra, Mathf.Max(-sobra, pai.Size.X - largura)),
				Mathf.Clamp(TopMenu.PosSalva.Y, 0f, Mathf.Max(0f, pai.Size.Y - _menu.BarSize.Y)));
			_menu.Scale = Vector2.One;
			_menu.Size = _menu.BarSize;
			if (_menu.Position != pos) _menu.Position = pos;
			_menuEsquerda = float.NaN;
			return;
		}
		// Returns to the centre-top anchor only when the anchor actually differs, then clears the
		// cache so the offsets below are written again.
		if (_menu.AnchorLeft != 0.5f)
		{
			_menu.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
			_menu.OffsetTop = 8;
			_menu.OffsetBottom = 8 + _menu.BarSize.Y;
			_menuEsquerda = float.NaN;
		}
		// esq is the bar's left edge in parent coordinates, and area is half the parent width,
		// where the centre anchor sits.
		float esq = area - largura / 2;
		float escala = 1f;
		// When the expanded bar would overlap a status panel near the top, it starts 8 px after
		// the panel and shrinks, down to 60%, to end before the minimap. At width 1280 with a
		// 900-wide bar and status from x 10 to 310 with the minimap at 1144: esq 318, end 1136,
		// scale 818/900, about 0.91.
		if (TopMenu.Expanded && _status.Visible && _status.Position.Y < _menu.OffsetBottom)
		{
			float cauda = _status.Position.X + _status.Size.X + 8f;
			if (cauda > esq && _status.Position.X < area + largura / 2f)
			{
				esq = cauda;
				float fimMapa = _minimap != null && _minimap.Visible ? _minimap.Position.X - 8f : pai.Size.X - 8f;
				if (esq + largura > fimMapa) escala = Mathf.Clamp((fimMapa - esq) / largura, 0.6f, 1f);
			}
		}
		// Values unchanged since the last frame leave the control untouched, so nothing is
		// rewritten every frame.
		if (Mathf.IsEqualApprox(esq, _menuEsquerda) && Mathf.IsEqualApprox(escala, _menuEscala)) return;
		_menuEsquerda = esq;
		_menuEscala = escala;
		_menu.OffsetLeft = esq - area;
		_menu.OffsetRight = esq - area + largura;
		// A zero pivot makes the scale shrink the bar toward its left edge, which stays at esq.
		_menu.PivotOffset = Vector2.Zero;
		_menu.Scale = new Vector2(escala, escala);
	}

	/// FPS no HUD (opção nas Configurações): verde, amarelo abaixo de 50, vermelho abaixo de 30.
	private void AtualizarFps(double delta)
	{
		// The label is built lazily the first time the option is on and only hidden when it is
		// off. It sits left of the minimap, 153 px further left in classic mode to clear the
		// shortcut icons.
		if (!GraphicsSettings.MostrarFps) { if (_fps != null) _fps.Visible = false; return; }
		if (_fps == null)
		{
			_fps = new Label { MouseFilter = Control.MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Right };
			_fps.AddThemeFontOverride("font", HudStyle.Bold);
			_fps.AddThemeFontSizeOverride("font_size", 17);
			_fps.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
			_fps.AddThemeConstantOverride("outline_size", 4);
			_fps.SetAnchorsPreset(Control.LayoutPreset.TopRight);
			_fps.OffsetTop = 10; _fps.OffsetBottom = 34;
			GetChild(0).AddChild(_fps);
		}
		// à esquerda do minimapa (no clássico, também dos ícones ao lado dele).
		float direito = -_minimap!.Size.X - 18 - (Classico.Ligado ? 153 : 0);
		if (_fps.OffsetRight != direito) { _fps.OffsetRight = direito; _fps.OffsetLeft = direito - 110; }
		_fps.Visible = true;
		// Counts down between text updates: the number, colour and vertical position change only
		// every 0.25 s.
		if ((_fpsTempo -= delta) > 0) return;
		_fpsTempo = 0.25;
		int f = (int)Engine.GetFramesPerSecond();
		_fps.Text = $"{f} FPS";
		_fps.AddThemeColorOverride("font_color", f >= 50 ? new Color(0.55f, 1f, 0.55f)
			: f >= 30 ? new Color(1f, 0.9f, 0.4f) : new Color(1f, 0.45f, 0.4f));
		// Measures the drawn text, not the 110 px box, because the label is right-aligned and only
		// the text's own span has to avoid the menu.
		float larg = HudStyle.Bold.GetStringSize(_fps.Text, HorizontalAlignment.Left, -1, 17).X;
		var r = _fps.GetGlobalRect(); float fim = r.End.X, ini = fim - larg;
		var am = _menu != null && _menu.Visible ? _menu.GetGlobalRect() : default;
		// When the visible top menu overlaps that span horizontally (with 6 px of slack), the
		// label drops just below the menu's bottom; otherwise it stays 10 px from the top.
		float aba;
		if (am.Size.X > 0 && am.Position.X < fim + 6 && am.End.X + 6 > ini)
			aba = am.End.Y - _fps.GetParentControl().GetGlobalRect().Position.Y + 2;   // cola logo abaixo do menu do topo
		else aba = 10;
		if (!Mathf.IsEqualApprox(_fps.OffsetTop, aba)) { _fps.OffsetTop = aba; _fps.OffsetBottom = aba + 24; }
	}

	/// Some com a tela congelada quando passam os quadros pedidos.
	private void SoltarTela()
	{
		// Does nothing unless a frozen image is showing; the texture is cleared once hidden so the
		// captured image is not kept.
		if (_congelado == null || !GodotObject.IsInstanceValid(_congelado) || !_congelado.Visible) return;
		if (Engine.GetFramesDrawn() < _congeladoAte) return;
		_congelado.Visible = false; _congelado.Texture = null;
	}

	/// <summary>
	/// Tint overlay placed at the root's index 0, behind every panel. Turning it on fades modulate
	/// alpha to 1 over 0.8 s and turning it off fades it to 0 over 0.5 s; the colour's own alpha of
	/// 0.16 limits how strong the tint gets.
	/// </summary>
	public void MundoEspelho(bool ligado)
	{
		if (_mundoEspelho == null)
		{
			_mundoEspelho = new ColorRect { Color = new Color(0.55f, 0.75f, 1f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore };
			_mundoEspelho.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			GetChild(0).AddChild(_mundoEspelho);
		}
		GetChild(0).MoveChild(_mundoEspelho, 0);
		CreateTween().TweenProperty(_mundoEspelho, "modulate:a", ligado ? 1f : 0f, ligado ? 0.8 : 0.5);
		_mundoEspelho.Color = new Color(0.55f, 0.75f, 1f, 0.16f);
	}

	/// <summary>
	/// Black overlay moved to the top, starting at 85% opacity and fading out over 0.35 s; it stays
	/// in the tree, fully transparent, for the next call.
	/// </summary>
	public void FadeFlash()
	{
		if (_flash == null)
		{
			_flash = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
			_flash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			GetChild(0).AddChild(_flash);
		}
		GetChild(0).MoveChild(_flash, -1);
		_flash.Modulate = new Color(1, 1, 1, 0.85f);
		CreateTween().TweenProperty(_flash, "modulate:a", 0f, 0.35).SetEase(Tween.EaseType.Out);
	}

	public void SetWalkTarget(Vector2? cell) => _minimap!.WalkTarget = cell;
	private bool _fotoNoAperto;   // a foto já saiu no aperto do Print Screen
	private PanelContainer? _itemObtido;
	private TextureRect? _itemObtidoIcone;
	private Label? _itemObtidoTexto;
	private Tween? _itemObtidoTween;

	/// <summary>
	/// One panel is built lazily and reused. Each call kills the previous tween, so a newer item
	/// replaces the text and restarts the timer: 2.6 s visible, a 0.5 s fade, then hidden.
	/// </summary>
	public void ItemObtido(Texture2D icone, string nome, int quantidade)
	{
		if (_itemObtido == null)
		{
			_itemObtido = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			var fundo = UiTheme.Flat(new Color(0.05f, 0.06f, 0.1f, 0.72f), new Color(1, 1, 1, 0.18f), 1, 4);
			fundo.ContentMarginLeft = 8; fundo.ContentMarginRight = 12;
			fundo.ContentMarginTop = 3; fundo.ContentMarginBottom = 3;
			_itemObtido.AddThemeStyleboxOverride("panel", fundo);
			var hbox = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			hbox.AddThemeConstantOverride("separation", 8);
			_itemObtidoIcone = new TextureRect { CustomMinimumSize = new Vector2(24, 24),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = Control.MouseFilterEnum.Ignore };
			_itemObtidoTexto = new Label { AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled, VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
			_itemObtidoTexto.AddThemeFontOverride("font", HudStyle.Bold);
			_itemObtidoTexto.AddThemeFontSizeOverride("font_size", 13);
			_itemObtidoTexto.AddThemeColorOverride("font_color", new Color(1, 1, 1));
			hbox.AddChild(_itemObtidoIcone); hbox.AddChild(_itemObtidoTexto);
			_itemObtido.AddChild(hbox);
			GetChild(0).AddChild(_itemObtido);
		}
		_itemObtidoIcone!.Texture = icone;
		_itemObtidoTexto!.Text = Lang.F("{0} - {1} obtido", nome, quantidade);
		_itemObtido.ResetSize();
		var viewSize = UiTheme.ViewSize(_itemObtido);
		var min = _itemObtido.GetCombinedMinimumSize();
		_itemObtido.Size = min;
		// Centred horizontally, 112 px from the top: in a 1280-wide view a 200-wide panel starts
		// at x 540.
		_itemObtido.Position = new Vector2(Mathf.Round((viewSize.X - min.X) / 2f), 112);
		_itemObtido.Modulate = Colors.White;
		_itemObtido.Visible = true;
		_itemObtidoTween?.Kill();
		_itemObtidoTween = _itemObtido.CreateTween();
		_itemObtidoTween.TweenInterval(2.6);
		_itemObtidoTween.TweenProperty(_itemObtido, "modulate:a", 0f, 0.5);
		_itemObtidoTween.TweenCallback(Callable.From(() => _itemObtido.Visible = false));
	}

	// Anúncios: faixas de texto no topo da tela; no máximo 3 de uma vez,
	// cada uma some sozinha.
	private VBoxContainer? _anuncios;
	/// <summary>
	/// Blank text is ignored. The container is built lazily under the top icon bar, and each line
	/// removes itself after its fade.
	/// </summary>
	public void Anuncio(string texto, Color cor)
	{
		if (string.IsNullOrWhiteSpace(texto)) return;
		if (_anuncios == null)
		{
			_anuncios = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Begin }
				;
			_anuncios.AddThemeConstantOverride("separation", 2);
			_anuncios.SetAnchorsPreset(Control.LayoutPreset.TopWide);
			// Abaixo da barra de topo (ícones), não por cima dela.
			_anuncios.OffsetLeft = 340; _anuncios.OffsetRight = -340; _anuncios.OffsetTop = 76; _anuncios.OffsetBottom = 168;
			GetChild(0).AddChild(_anuncios);
		}
		// The oldest line is removed from the tree before QueueFree, because QueueFree only frees
		// at the end of the frame and the child count would not drop, so this loop would never
		// end.
		while (_anuncios.GetChildCount() >= 3)
		{ var o = _anuncios.GetChild(0); _anuncios.RemoveChild(o); o.QueueFree(); }
		var s = new Label { Text = texto, AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled, HorizontalAlignment = HorizontalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore };
		s.AddThemeFontOverride("font", HudStyle.Bold);
		s.AddThemeFontSizeOverride("font_size", 15);
		s.AddThemeConstantOverride("outline_size", 6);
		s.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
		s.AddThemeColorOverride("font_color", cor);
		_anuncios.AddChild(s);
		var tw = s.CreateTween(); // fica 4s + 0.06s por letra (entre 6s e 14s) e some em 1s
		// A 20-letter text gives 5.2 s, raised to 6; 100 letters give 10 s; 200 letters give 16,
		// capped at 14. The fade adds 1 s.
		tw.TweenInterval(Mathf.Clamp(4.0 + texto.Length * 0.06, 6.0, 14.0)); tw.TweenProperty(s, "modulate:a", 0f, 1.0); tw.TweenCallback(Callable.From(s.QueueFree));
	}

	private Label? _mapBanner;
	/// <summary>
	/// The banner label is built once and reused; each call starts a new tween: fade in over 0.6 s,
	/// hold 2.8 s, fade out over 1 s.
	/// </summary>
	public void SetMapName(string map)
	{
		if (_mapBanner == null)
		{
			_mapBanner = new Label { HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
			_mapBanner.AddThemeFontOverride("font", HudStyle.Bold);
			_mapBanner.AddThemeFontSizeOverride("font_size", 26);
			_mapBanner.AddThemeConstantOverride("outline_size", 8);
			_mapBanner.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
			_mapBanner.AddThemeColorOverride("font_color", new Color(1, 0.96f, 0.72f));
			_mapBanner.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
			_mapBanner.OffsetLeft = -300; _mapBanner.OffsetRight = 300;
			_mapBanner.OffsetTop = 76; _mapBanner.OffsetBottom = 120; // abaixo dos ícones da barra de topo, não por cima
			GetChild(0).AddChild(_mapBanner);
			GetChild(0).MoveChild(_mapBanner, 0);   // atrás das janelas
		}
		_mapBanner.Text = MapNames.Display(map);
		_mapBanner.Modulate = new Color(1, 1, 1, 0);
		var tw = CreateTween();
		tw.TweenProperty(_mapBanner, "modulate:a", 1f, 0.6);
		tw.TweenInterval(2.8);
		tw.TweenProperty(_mapBanner, "modulate:a", 0f, 1.0);
	}

	/// <summary>Mostra o inventário a qualquer momento (ex.: ao receber o primeiro drop do jogo).</summary>
	public void ShowInventory()
	{
		// Opens the inventory only if hidden, then places it 10 px right of the screen centre,
		// pulled left to stay 8 px inside the right edge: in a 1280-wide view a 400-wide window
		// goes to min(872, 650) = 650.
		if (!InventoryWin!.Visible) InventoryWin.Toggle();
		// logo à direita do centro, sem passar da borda direita
		var tela = UiTheme.ViewSize(InventoryWin);
		InventoryWin.Position = new Vector2(Mathf.Min(tela.X - InventoryWin.Size.X - 8, tela.X / 2f + 10), 90);
	}

	public void SetMinimap(string map, int gatW, int gatH) => _minimap!.SetMap(map, gatW, gatH);
	public void SetWeather(WeatherKind kind) => _minimap!.SetWeather(kind);

	public void SetMinimapMark(int id, int x, int y, int type, Color color = default)
	{
		// Type 2 removes the mark; type 0 is stored with an expiry 15 s after the current tick;
		// any other type is stored with 0 in that field.
		if (type == 2) _minimap!.Marks.Remove(id);
		else _minimap!.Marks[id] = (new Vector2(x, y), color, type == 0 ? Time.GetTicksMsec() + 15000 : 0UL);
	}
	public void ClearMinimapMarks() => _minimap!.Marks.Clear();

	/// <summary>
	/// Each of these setters replaces the whole minimap list with the given items instead of
	/// merging.
	/// </summary>
	public void SetMinimapGuilda(System.Collections.Generic.IEnumerable<Vector2> membros)
	{ _minimap!.Guilda.Clear(); _minimap.Guilda.AddRange(membros); }

	public void SetMinimapServicos(System.Collections.Generic.IEnumerable<(Vector2 pos, string nome, string tipo)> servicos)
	{
		_minimap!.Servicos.Clear(); _minimap.Servicos.AddRange(servicos);
	}

	/// Missões nos NPCs do mapa: ícones no minimapa.
	public void SetMinimapQuests(System.Collections.Generic.IEnumerable<(int cx, int cy, int state, int wearOut)> missoes)
	{ _minimap!.Missoes.Clear(); _minimap.Missoes.AddRange(missoes); }

	/// <summary>
	/// The party and NPC lists are rebuilt on every call; passing no party clears the party dots.
	/// </summary>
	public void UpdateMinimap(Vector2 player, int dir, System.Collections.Generic.IEnumerable<Vector2> npcs,
		System.Collections.Generic.IEnumerable<(Vector2 pos, string name, Godot.Texture2D? icon)>? party = null)
	{
		_minimap!.PartyDots.Clear();
		if (party != null) _minimap.PartyDots.AddRange(party);
		_minimap.Player = player;
		_minimap.PlayerDir = dir;
		_minimap.Npcs.Clear(); _minimap.Npcs.AddRange(npcs);
	}

	/// <summary>
	/// Loads a full character snapshot: name and job, portrait, HP/SP with maxima raised to at
	/// least 1, levels and zeny. It then refreshes the panel, and SnapValues comes after
	/// RefreshStatus so the snap uses the new values.
	/// </summary>
	public void SetCharacter(CharInfo c)
	{
		_charName = Enc.ToDisplay(c.Name);
		_job = c.Job;
		CharStats.Job = c.Job;
		_minimap!.PlayerHead = HeadIcon.Get(c.Sex, c.Hair, c.HairColor);
		Hp = c.Hp; MaxHp = Math.Max(1, c.MaxHp);
		Sp = c.Sp; MaxSp = Math.Max(1, c.MaxSp);
		BaseLevel = c.BaseLevel; JobLevel = c.JobLevel; Zeny = c.Zeny;
		_status!.SetLook(c);   // painel de retrato
		Skills!.SetJob(c.Job);
		RefreshStatus();
		_status!.SnapValues(); // 1º quadro já na real: sem slide inicial das barras do zero
	}

	/// Repinta o retrato.
	public void AtualizarRetrato(CharInfo c) => _status!.SetLook(c);

	/// <summary>
	/// Changes the class without touching the other stats; the skill list and the class name on the
	/// panel follow.
	/// </summary>
	public void TrocarClasse(int job)
	{
		_job = job;
		CharStats.Job = job;
		Skills!.SetJob(job);
		RefreshStatus();
	}

	/// <summary>
	/// Only parses into CharStats; the status panel is not refreshed here.
	/// </summary>
	public void SetStats(byte[] data)
	{
		CharStats.ParseStatus(data);
	}

	/// <summary>
	/// Copies the public fields to the status panel, raising each maximum to at least 1: a
	/// MaxWeight of 0 reaches the panel as 1.
	/// </summary>
	public void RefreshStatus()
	{
		_status!.CharName = _charName;
		_status.ClassName = JobNames.Get(_job);
		_status.Hp = Hp;
		_status.MaxHp = Math.Max(1, MaxHp);
		_status.Sp = Sp;
		_status.MaxSp = Math.Max(1, MaxSp);
		_status.BaseLevel = BaseLevel;
		_status.JobLevel = JobLevel;
		_status.BaseExp = BaseExp;
		_status.NextBaseExp = Math.Max(1, NextBaseExp);
		_status.JobExp = JobExp;
		_status.NextJobExp = Math.Max(1, NextJobExp);
		_status.Zeny = Zeny;
		_status.Weight = Weight;
		_status.MaxWeight = Math.Max(1, MaxWeight);
	}

	private void Registrar(string texto)
	{
		_chatLog.Add($"[{DateTime.Now:HH:mm:ss}] {texto}");
		if (_chatLog.Count > 3000) _chatLog.RemoveRange(0, 500);
	}

	/// Cópia do chat da sessão (antigas → recentes).
	public List<string> LinhasDoChat() => new(_chatLog);

	public void AlternarMinimapa() { if (_minimap != null) _minimap.Visible = !_minimap.Visible; }
	public void FocarChat() => _chat?.Focus();

	public void AddChat(string text, Color color, ChatKind kind = ChatKind.General)
	{
		// The log gets the translated text before the marker checks, so lines taken by the buff
		// bar or the wall handler are still logged.
		Registrar(Lang.T(text));   // cópia do chat da sessão, no idioma que o jogador vê
		if (BuffBar.LerMarca(text)) return; // marca para a barra de buffs, não vai pro chat
		if (MuralhaCeleste.Ler(text)) return; // tratada pela muralha, não vai pro chat
		if (EcoDoChat) Log.Info("[chat] " + text);
		// The markers are read from the raw text, while the chat box gets the translated one.
		_chat!.Add(Lang.T(text), color, kind);
	}

	/// Linha do chat vinda do jogo, já traduzida: o idioma-fonte é guardado
	/// para ela poder ser re-traduzida quando o jogador trocar de idioma.
	public void AddGameChat(string text, Color color, ChatKind kind, Translator.Source source)
	{
		// Used as given: the text is already translated, so it is not passed through Lang.T again.
		// The source language goes to the chat box so it can re-translate the line later.
		Registrar(text);
		if (BuffBar.LerMarca(text)) return;
		if (MuralhaCeleste.Ler(text)) return;
		_chat!.Add(text, color, kind, source);
	}
}
