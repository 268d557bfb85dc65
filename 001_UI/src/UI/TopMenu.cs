/*
 * Draws a pill-shaped bar of window icons with a gear at its right end, and turns mouse input into
 * icon presses, dragging of the bar and expand/collapse. _Process eases _anim toward the static
 * Expanded flag and polls IsActive into a bitmask, queuing a redraw only when either changes.
 * _Draw and hit-testing both take the pill's left edge from _anim, so items left outside the pill
 * are neither drawn nor clickable. Each icon's picture is tried at draw time as a PNG file, then
 * as an embedded PNG for the current theme, then as vector shapes from DrawIcon. ClientConfig.Save
 * is called after each change to Expanded or PosSalva.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Barra de menu do topo: pílula com os ícones das janelas do jogo e a engrenagem
/// no fim, que expande/recolhe a lista. Recolhida, a pílula encolhe para a direita e
/// só a engrenagem fica à mostra; os itens que saem da pílula deixam de ser desenhados
/// e de receber clique.
///
/// EVENTOS: Pressed com o Icon clicado; IsActive diz quais janelas estão abertas.
/// </summary>
public partial class TopMenu : Control
{
  public enum Icon
  {
    Character, Bag, Skills, Party, Friends, Guild, Cart, Quest, Achievement,
    Mail, Map, World, Assistant, Settings,
    Gear, Agency, Instances, Bank
  }

  /// <summary>
  /// Each entry is (icon, label, shortcut). The array order sets the left-to-right layout and each
  /// item's bit in the active mask, and the gear must stay last for GearIndex. An empty shortcut
  /// leaves the tooltip as the label alone.
  /// </summary>
  private readonly (Icon, string, string)[] _itens =
  {
    (Icon.Character, "Personagem", "Alt+Q"),
    (Icon.Bag, "Inventario", "Alt+E"),
    (Icon.Skills, "Habilidades", "Alt+S"),
    (Icon.Party, "Grupo", "Alt+Z"),
    (Icon.Friends, "Amigos", "Alt+H"),
    (Icon.Guild, "Guilda", "Alt+G"),
    (Icon.Mail, "Correio", ""),
    (Icon.Agency, "Agencia de Aventureiros", ""),
    (Icon.Instances, "Gerenciador de Instancias", ""),
    (Icon.Bank, "Banco", ""),
    (Icon.Quest, "Missoes", "Alt+U"),
    (Icon.World, "Mapa-mundi", "Ctrl+W"),
    (Icon.Assistant, "Assistente", "Alt+T"),
    (Icon.Gear, "Abrir/fechar menu", "")
  };

  // Ícones em arquivo (assets/interface/menu); sem o arquivo, cai no próximo recurso.
  private static readonly Dictionary<Icon, Texture2D> _imgMenu = new();
  // Ícones embutidos (MenuIcons), por tema.
  private static readonly Dictionary<Icon, Texture2D> _imgEmbutida = new();
  /// <summary>
  /// Looks the icon up in _imgMenu first. On a miss it tries to load the mapped PNG once and caches
  /// the result, so a missing file is stored as null and is not tried again.
  /// </summary>
  private static Texture2D Desenho(Icon icon)
  {
    if (_imgMenu.TryGetValue(icon, out var r)) return r;
    var nomesArquivo = icon switch
    {
      Icon.Character => "personagem",
      Icon.Bag => "inventario",
      Icon.Skills => "habilidades",
      Icon.Party => "grupo",
      Icon.Friends => "amigos",
      Icon.Guild => "guilda",
      Icon.Mail => "correio",
      Icon.Agency => "agencia",
      Icon.Instances => "instancias",
      Icon.Bank => "banco",
      Icon.Quest => "missoes",
      Icon.World => "mapa_mundi",
      Icon.Assistant => "assistente",
      Icon.Settings => "config",
      Icon.Gear => "expandir",
      _ => null
    };
    Texture2D tex = null;
    var i = new Image();
    // Mipmaps are generated to suit the LinearWithMipmaps filter set in _Ready, since the 34 px
    // draw size differs from the file's own size.
    if (nomesArquivo != null && i.Load(ClientConfig.Fora("assets/interface/menu/" + nomesArquivo + ".png")) == Error.Ok)
    {
      i.GenerateMipmaps(false);
      tex = ImageTexture.CreateFromImage(i);
    }
    return _imgMenu[icon] = tex;
  }
  /// <summary>
  /// With these constants, item i is centred at x = PAD + BW/2 + i*(BW+ESP) = 32 + 45i, and y is
  /// always ALT/2 = 26.
  /// </summary>
  private const float BW = 40f, ESP = 5f, PAD = 12f, ALT = 52f;

  // Hover: -1 fora do item. _apertou = item em que o botão desceu —
  // o clique só vale se soltar nele mesmo (encostou e afastou = cancela).
  private int _hover = -1;
  private bool _segurando, _arrastou;
  private int _apertou = -1;
  private Vector2 _inicioMouse;          // ponto de espaço GLOBAL do aperto — só para medir o arrasto
  public static bool Expanded = true;       // a engrenagem expande/recolhe a lista
  /// <summary>
  /// (-9999, -9999) marks "never moved". Movido tests only X against -9000, and the double-click
  /// reset writes this same value back.
  /// </summary>
  public static Vector2 PosSalva = new(-9999, -9999);
  public static bool Movido => PosSalva.X > -9000;
  // 0 recolhido..1 expandido, levado ao alvo por Mathf.MoveToward no _Process.
  // -1 = ainda não foi puxado: o 1º frame usa o alvo.
  private float _anim = -1f;
  public event Action<Icon> Pressed;
  public Func<Icon, bool> IsActive;

  private int GearIndex => _itens.Length - 1;            // a engrenagem é o último item
  private float CollapsedW => PAD * 2 + BW;
  /// <summary>
  /// Slides the pill's left edge from Size.X - CollapsedW at _anim 0 to 0 at _anim 1. With 14 items
  /// the width is 649, so when collapsed the left edge is 649 - 64 = 585. Before the first
  /// _Process, _anim is -1 and the edge comes straight from Expanded.
  /// </summary>
  private float PillLeft => Mathf.Lerp(Size.X - CollapsedW, 0f, Mathf.Clamp(_anim < 0 ? (Expanded ? 1f : 0f) : _anim, 0f, 1f));
  /// <summary>HasPoint da pílula, não do retângulo inteiro: só a pílula responde —
  /// o resto cai no que estiver por baixo.</summary>
  public override bool _HasPoint(Vector2 point) => new Rect2(PillLeft, 0, Size.X - PillLeft, Size.Y).HasPoint(point);

  // Só aparece o item que cabe INTEIRO na pílula; a engrenagem sempre aparece.
  private bool IconVisible(int i) => i == GearIndex || CenterOf(i).X - BW / 2 >= PillLeft + 2f;

  private readonly HashSet<Icon> _disponiveis = new();       // ícones com o ponto de alerta
  private int _activeMask = -1;
  /// <summary>
  /// Turning a badge on or off resets _activeMask to -1. No computed mask is ever negative, so the
  /// next _Process also sees a change and queues a redraw.
  /// </summary>
  public void SetBadge(Icon icon, bool on)
  {
    if (on) _disponiveis.Add(icon); else _disponiveis.Remove(icon);
    _activeMask = -1;
    QueueRedraw();
  }

  /// <summary>
  /// 24 equals 2*PAD. For 14 items this gives 24 + 560 + 65 = 649 by 52.
  /// </summary>
  public Vector2 BarSize => new(24 + _itens.Length * BW + (_itens.Length - 1) * ESP, 52);
  public override void _Ready()
  {
    CustomMinimumSize = BarSize;
    Size = CustomMinimumSize;
    MouseFilter = MouseFilterEnum.Stop;   // cliques num item não chegam no mundo/seleção
    // A non-empty placeholder lets tooltips show at all; the real text is set per hovered item in
    // _GuiInput.
    TooltipText = " ";
    TextureFilter = TextureFilterEnum.LinearWithMipmaps;
  }

  private Vector2 CenterOf(int i) => new Vector2(PAD + BW / 2 + i * (BW + ESP), ALT / 2);
  /// <summary>
  /// Hit-tests a 22 px radius around each visible centre. With centres 45 px apart the circles
  /// never overlap, so the first match is the only one. A point between items returns -1.
  /// </summary>
  private int At(Vector2 p)
  {
    for (int i = 0; i < _itens.Length; i++)
      if (IconVisible(i) && p.DistanceTo(CenterOf(i)) <= 22f) return i;
    return -1;
  }

  // Arrasto: guarda a posição em PosSalva. Duplo clique na engrenagem: volta ao ponto padrão.
  public override void _GuiInput(InputEvent e)
  {
    if (e is InputEventMouseMotion mm)
    {
      // The drag starts only after the pointer moves more than 4 px from the press point in global
      // space. From then on every move updates PosSalva and skips the hover update.
      if (_segurando && (mm.ButtonMask & MouseButtonMask.Left) != 0)
      {
        if (!_arrastou && (GetGlobalMousePosition() - _inicioMouse).Length() > 4f) _arrastou = true;
        if (_arrastou) { PosSalva = Position + mm.Relative; AcceptEvent(); return; }
      }
      // Hover and tooltip change only when the item under the pointer changes. The label goes
      // through Lang.T, and a non-empty shortcut is added through Lang.F, so "Personagem" becomes
      // "Personagem (Alt+Q)".
      int cb = At(mm.Position);
      if (cb != _hover)
      {
        _hover = cb;
        TooltipText = cb < 0 ? "" : (_itens[cb].Item3.Length > 0 ? Lang.F("{0} ({1})", Lang.T(_itens[cb].Item2), _itens[cb].Item3) : Lang.T(_itens[cb].Item2)); QueueRedraw();
      }
      return;
    }
    if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
    {
      if (mb.Pressed)
      {
        // The first press and release of a double-click already toggled Expanded. This second
        // press resets the position and clears _segurando, so its release fires nothing.
        if (mb.DoubleClick && At(mb.Position) == GearIndex)
        {
          PosSalva = new Vector2(-9999, -9999);
          ClientConfig.Save(); _segurando = false; AcceptEvent();
          return;
        }
        else
        {
          // Records which item the button went down on (-1 for empty pill area). A press on empty
          // area can still start a drag.
          _segurando = true; _arrastou = false; _apertou = At(mb.Position);
          _inicioMouse = GetGlobalMousePosition();
        }
      }
      else if (_segurando)
      {
        _segurando = false;
        // A release after a drag only saves. It never counts as a click, even when released over
        // an icon.
        if (_arrastou) ClientConfig.Save();       // largou a barra no lugar: marca a posição
        else
        {
          int c = At(mb.Position);
          // Releasing on empty pill area after pressing on empty area gives c == _apertou == -1,
          // which the c >= 0 check then ignores.
          if (c == _apertou)                      // o clique só vale se soltou no mesmo ícone
          {
            if (c == GearIndex) { Expanded = !Expanded; ClientConfig.Save(); }
            else if (c >= 0) Pressed?.Invoke(_itens[c].Item1);
          }
        }
      }
      AcceptEvent();
    }
  }

  public override void _Notification(int what)          // o mouse saiu da barra
  {
    // Clears the hover highlight when the pointer leaves, because no further motion event will
    // reach this control to do it.
    if (what == NotificationMouseExit) { _hover = -1; QueueRedraw(); }
  }

  public override void _Process(double delta)
  {
    float alvo = Expanded ? 1f : 0f;
    // On the first frame _anim jumps to the target, so a bar that starts collapsed doesn't visibly
    // animate in.
    if (_anim < 0f) { _anim = alvo; QueueRedraw(); }
    if (!Mathf.IsEqualApprox(_anim, alvo))
    {
      _anim = Mathf.MoveToward(_anim, alvo, (float)delta * 4.5f);   // ~0,22 s até o alvo
      QueueRedraw();
    }
    // Redesenha só quando muda a máscara de janelas ativas.
    int mascara = 0;
    // Bit i is set when item i's window reports active. For 14 items this uses bits 0 to 13, and a
    // redraw is queued only when the set of active windows changes.
    for (int i = 0; i < _itens.Length; i++)
      if (IsActive?.Invoke(_itens[i].Item1) == true) mascara |= 1 << i;
    if (mascara == _activeMask) return;
    _activeMask = mascara; QueueRedraw();
  }
  public override void _Draw()
  {
    long _p = Prof.Begin();
    try
    {
    // A corner radius of 26 is half of ALT (52), so the pill's ends are full semicircles at any
    // width.
    var skin = new StyleBoxFlat { BgColor = new Color(UiTheme.PanelBg, 0.85f), BorderColor = UiTheme.PanelBorder };
    skin.SetBorderWidthAll(1);
    skin.SetCornerRadiusAll(26);
    float left = PillLeft;
    DrawStyleBox(skin, new Rect2(left, 0, Size.X - left, Size.Y));
    for (int i = 0; i < _itens.Length; i++)
    {
      // Hidden items are skipped entirely, including their badge dot, matching At, which ignores
      // them for clicks.
      if (!IconVisible(i)) continue;
      var centro = CenterOf(i);
      bool over = i == _hover;
      bool ativo = IsActive?.Invoke(_itens[i].Item1) == true;
      // File icons get the chamfered frame from Quadradinho behind them. Embedded icons get only
      // an orange ring, and the vector fallback draws its own disc.
      if (Desenho(_itens[i].Item1) is { } tq)
      {
        Quadradinho(centro, over, ativo);
        DrawTextureRect(tq, new Rect2(centro - new Vector2(34f, 34f) / 2f, new Vector2(34f, 34f)),
          false, over ? new Color(1.12f, 1.12f, 1.12f, 1f) : Colors.White);
      }
      else if (Imagem(_itens[i].Item1) is { } ret)
      {
        // Ao sobrevoar o item ACENDE, e "ativo" ganha um aro laranja.
        DrawTextureRect(ret, new Rect2(centro - new Vector2(42f, 42f) / 2f, new Vector2(42f, 42f)),
          false, over ? new Color(1.14f, 1.14f, 1.14f, 1f) : Colors.White);
        // The ring is thicker (2.5) when the window is open than when it is only hovered (1.5).
        if (ativo || over) DrawArc(centro, 20f, 0f, Mathf.Tau, 48, UiTheme.Orange, ativo ? 2.5f : 1.5f, true);
      }
      else
      {
        // Vector fallback: an outer disc of radius 20, an inner disc of 16 and an outline at 19
        // that turns orange on hover or when active. The glyph is tinted to match.
        DrawCircle(centro, 20f, over ? UiTheme.MenuAroSobre : UiTheme.MenuAro);
        DrawCircle(centro, 16f, over ? UiTheme.MenuMioloSobre : UiTheme.MenuMiolo);
        DrawArc(centro, 19f, 0f, Mathf.Tau, 48, ativo || over ? UiTheme.Orange : UiTheme.PanelBorder, ativo ? 2.5f : 1.5f, true);
        var tint = ativo || over ? UiTheme.OrangeLight : UiTheme.Text;
        DrawIcon(_itens[i].Item1, centro, tint);
      }
      // Ponto vermelho no canto sup-dir enquanto o alerta do ícone estiver ligado.
      if (_disponiveis.Contains(_itens[i].Item1))
      {
        // The dot sits 16 px right of and above the centre, on the icon's upper-right edge, with a
        // white outline so it stands out on any frame.
        var dot = centro + new Vector2(16f, -16f);
        DrawCircle(dot, 6f, new Color(0.9f, 0.15f, 0.1f, 1f));
        DrawArc(dot, 6f, 0f, Mathf.Tau, 16, Colors.White, 1.2f, true);
      }
    }
    }
    finally { Prof.End("topmenu.draw", _p); }
  }

  /// <summary>Moldura chanfrada atrás do ícone em arquivo: brilho ao sobrevoar/ativo,
  /// fundo, contorno e um contorno interno mais fraco.</summary>
  private void Quadradinho(Vector2 c, bool sobre, bool ativo)
  {
    // Every octagon here shares this centre and a 6 px corner cut. At r = 20 each side runs
    // straight from -14 to 14 before the corners are cut.
    var cav = new Cavidade { Centro = c, Corte = 6f };
    float r = 20f;
    bool escuro = UiTheme.Escuro;
    var fundo = escuro ? new Color(0.05f, 0.08f, 0.17f, 1f) : new Color(0.3f, 0.42f, 0.68f, 1f);
    var borda = ativo ? new Color(0.55f, 0.8f, 1f, 1f)
      : sobre ? new Color(0.78f, 0.86f, 1f, 1f)
      : escuro ? new Color(0.42f, 0.55f, 0.8f, 1f) : new Color(0.85f, 0.9f, 1f, 1f);
    // Three glow rings at r + 4.5, r + 3 and r + 1.5 are drawn from the outside in. Their
    // overlapping alpha (0.13 when active, 0.07 on hover) builds up toward the frame.
    if (ativo || sobre)
      for (int m = 3; m >= 1; m--)
        DrawColoredPolygon(Chanfro(r + m * 1.5f, ref cav), new Color(0.45f, 0.7f, 1f, ativo ? 0.13f : 0.07f));
    DrawColoredPolygon(Chanfro(r, ref cav), fundo);
    var k = Chanfro(r, ref cav);
    // The point list repeats k[0] at the end so the polyline closes the octagon.
    DrawPolyline(new[] { k[0], k[1], k[2], k[3], k[4], k[5], k[6], k[7], k[0] }, borda, ativo ? 2.2f : 1.4f, true);
    // The inner outline sits 3 px inside in the border colour at 25% alpha.
    var l = Chanfro(r - 3f, ref cav);
    DrawPolyline(new[] { l[0], l[1], l[2], l[3], l[4], l[5], l[6], l[7], l[0] }, new Color(borda, 0.25f), 1f, true);
  }

  private struct Cavidade
  {
    public Vector2 Centro;
    public float Corte;
  }

  /// <summary>Octógono: quadrado de meia-largura r com os cantos cortados.</summary>
  private static Vector2[] Chanfro(float r, ref Cavidade p) => new[]
  {
    p.Centro + new Vector2(-r + p.Corte, -r), p.Centro + new Vector2(r - p.Corte, -r),
    p.Centro + new Vector2(r, -r + p.Corte), p.Centro + new Vector2(r, r - p.Corte),
    p.Centro + new Vector2(r - p.Corte, r), p.Centro + new Vector2(-r + p.Corte, r),
    p.Centro + new Vector2(-r, r - p.Corte), p.Centro + new Vector2(-r, -r + p.Corte)
  };

  /// <summary>Ícones embutidos em MenuIcons (PNG em base64), um conjunto por tema;
  /// o magenta puro vira transparente.</summary>
  private static Texture2D Imagem(Icon icon)
  {
    // Cached per icon once a lookup has been made, failures included. The theme's icon set is
    // chosen on the first request for each icon.
    if (_imgEmbutida.TryGetValue(icon, out var r)) return r;
    var nomesArquivo = icon switch
    {
      Icon.Character => "equipamentos_status",
      Icon.Bag => "inventario",
      Icon.Skills => "habilidades",
      Icon.Party => "grupo",
      Icon.Friends => "amigos",
      Icon.Guild => "guilda",
      Icon.Mail => "correio",
      Icon.Quest => "missoes",
      Icon.World => "mapa_mundial",
      Icon.Assistant => "tools",
      Icon.Settings => "configuracoes",
      Icon.Gear => "expandir",
      Icon.Agency => "agencia",
      _ => null
    };
    Texture2D tex = null;
    if (nomesArquivo is not null &&
        (UiTheme.Escuro ? MenuIcons.Escuro : MenuIcons.Claro).TryGetValue(nomesArquivo, out var tg)
        && new Image() is { } im
        && im.LoadPngFromBuffer(Convert.FromBase64String(tg)) == Error.Ok)
    {
      // Converting to RGBA8 first gives the image an alpha channel, so the pure-magenta key (255,
      // 0, 255) can be replaced with a fully transparent pixel.
      im.Convert(Image.Format.Rgba8);
      for (int y = 0; y < im.GetHeight(); y++)
        for (int x = 0; x < im.GetWidth(); x++)
        {
          var p = im.GetPixel(x, y);
          if (p.R8 == 255 && p.G8 == 0 && p.B8 == 255) im.SetPixel(x, y, new Color(0, 0, 0, 0));
        }
      tex = ImageTexture.CreateFromImage(im);
    }
    return _imgEmbutida[icon] = tex;
  }

  private void DrawIcon(Icon icon, Vector2 c, Color col)
  {
    switch (icon)
    {
      case Icon.Character:                                     // silhueta de perfil
        DrawCircle(c + new Vector2(0, -5f), 4.5f, col);
        DrawColoredPolygon(new[] { c + new Vector2(-9f, 10f), c + new Vector2(-7f, 2f), c + new Vector2(-3f, 0f),
                              c + new Vector2(3f, 0f), c + new Vector2(7f, 2f), c + new Vector2(9f, 10f) }, col);
        break;
      case Icon.Bag:                                           // mochila
        // Bag: a half-circle arc from π to 2π forms the handle above a rounded 16 by 15 body, and
        // a dark line across it marks the flap.
        DrawArc(c + new Vector2(0, -5f), 4.5f, Mathf.Pi, Mathf.Tau, 12, col, 2f, true);
        var bol = new StyleBoxFlat { BgColor = col };
        bol.SetCornerRadiusAll(3);
        DrawStyleBox(bol, new Rect2(c + new Vector2(-8f, -5f), new Vector2(16f, 15f)));
        DrawLine(c + new Vector2(-8f, 0f), c + new Vector2(8f, 0f), new Color(0.15f, 0.1f, 0.08f, 1f), 1.5f);
        break;
      case Icon.Skills:                                        // estrela de quatro pontas
        var raios = new Vector2[8];
        for (int k = 0; k < 8; k++)
        {
          // The eight points alternate between radius 11 and 4 and are offset by π/8. The long
          // points at even k give a four-pointed star.
          float a = k * Mathf.Pi / 4f + Mathf.Pi / 8f;
          raios[k] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (k % 2 == 0 ? 11f : 4f);
        }
        DrawColoredPolygon(raios, col);
        DrawCircle(c, 2.2f, new Color(0.15f, 0.12f, 0.12f, 1f));
        break;
      case Icon.Map:                                           // mapa dobrado
        var mapa = new[] { c + new Vector2(-10, -7), c + new Vector2(-3, -9), c + new Vector2(3, -7), c + new Vector2(10, -9),
                           c + new Vector2(10, 7), c + new Vector2(3, 9), c + new Vector2(-3, 7), c + new Vector2(-10, 9) };
        DrawColoredPolygon(mapa, col);
        var tinta = new Color(0.15f, 0.12f, 0.12f, 1f);
        DrawLine(c + new Vector2(-3, -9), c + new Vector2(-3, 7), tinta, 1.2f);
        DrawLine(c + new Vector2(3, -7), c + new Vector2(3, 9), tinta, 1.2f);
        break;
      case Icon.Party:                                         // três pessoas na fileira
        var dark = new Color(0.17f, 0.16f, 0.17f, 1f);
        var ombre = new Color(col, 0.7f);
        // The two rear figures at x = -7 and +7 are drawn first at 70% alpha. A darker, slightly
        // larger silhouette then outlines the front figure that covers them.
        foreach (float ox in new[] { -7f, 7f })
        {
          DrawCircle(c + new Vector2(ox, -3f), 3f, ombre);
          DrawColoredPolygon(new[] { c + new Vector2(ox - 5f, 8f), c + new Vector2(ox - 4f, 2f),
                                c + new Vector2(ox + 4f, 2f), c + new Vector2(ox + 5f, 8f) }, ombre);
        }
        DrawCircle(c + new Vector2(0, -5f), 5.6f, dark);     // contorno escuro da figura da frente
        DrawColoredPolygon(new[] { c + new Vector2(-8.5f, 11f), c + new Vector2(-7f, 0.5f),
                              c + new Vector2(7f, 0.5f), c + new Vector2(8.5f, 11f) }, dark);
        DrawCircle(c + new Vector2(0, -5f), 4f, col);        // a figura da frente
        DrawColoredPolygon(new[] { c + new Vector2(-6.5f, 10f), c + new Vector2(-5f, 2f),
                              c + new Vector2(5f, 2f), c + new Vector2(6.5f, 10f) }, col);
        break;
      case Icon.Cart:                                          // carrinho
        var aco = new Color(0.15f, 0.12f, 0.12f, 1f);
        DrawLine(c + new Vector2(-11, -8), c + new Vector2(-7, -8), col, 2f, true);
        DrawColoredPolygon(new[] { c + new Vector2(-8, -6), c + new Vector2(10, -6), c + new Vector2(8, 3), c + new Vector2(-6, 3) }, col);
        DrawLine(c + new Vector2(-2, -6), c + new Vector2(-1, 3), aco, 1.2f);
        DrawLine(c + new Vector2(4, -6), c + new Vector2(3, 3), aco, 1.2f);
        DrawCircle(c + new Vector2(-4, 7.5f), 2.6f, col);
        DrawCircle(c + new Vector2(6, 7.5f), 2.6f, col);
        break;
      case Icon.World:                                         // globo do mundo
        DrawArc(c, 10f, 0f, Mathf.Tau, 36, col, 2f, true);
        DrawLine(c + new Vector2(-10, 0), c + new Vector2(10, 0), col, 1.4f, true);
        DrawLine(c + new Vector2(-8.3f, -5.5f), c + new Vector2(8.3f, -5.5f), col, 1.2f, true);
        DrawLine(c + new Vector2(-8.3f, 5.5f), c + new Vector2(8.3f, 5.5f), col, 1.2f, true);
        var arco = new Vector2[25];
        // Samples the right half of a 4.5 by 10 ellipse from -π/2 to π/2 in steps of π/24 (25
        // points). The second pass mirrors each point about c.X to draw the left meridian.
        for (int k = 0; k < 25; k++)
        {
          float a = -Mathf.Pi / 2 + k * Mathf.Pi / 24;
          arco[k] = c + new Vector2(Mathf.Cos(a) * 4.5f, Mathf.Sin(a) * 10f);
        }
        DrawPolyline(arco, col, 1.4f, true);
        for (int k = 0; k < 25; k++) arco[k] = new Vector2(2 * c.X - arco[k].X, arco[k].Y);
        DrawPolyline(arco, col, 1.4f, true);
        break;
      case Icon.Friends:                                       // duas cabeças sobre um peito unido
        // Green and blue are cut by 10%, which shifts the tint slightly toward red.
        var fraco = new Color(col.R, col.G * 0.9f, col.B * 0.9f, 1f);
        DrawCircle(c + new Vector2(-4.5f, -3f), 5f, fraco);
        DrawCircle(c + new Vector2(4.5f, -3f), 5f, fraco);
        DrawColoredPolygon(new[] { c + new Vector2(-9.3f, -1.5f), c + new Vector2(9.3f, -1.5f), c + new Vector2(0, 10f) }, fraco);
        break;
      case Icon.Mail:                                          // envelope
        var env = new Rect2(c + new Vector2(-10, -7), new Vector2(20, 14));
        DrawRect(env, col, true);
        var papel = new Color(0.15f, 0.12f, 0.12f, 1f);
        // The flap runs from the top-left corner down to 1.5 px below centre and back up to the
        // top-right corner.
        DrawPolyline(new[] { env.Position, c + new Vector2(0, 1.5f), new Vector2(env.End.X, env.Position.Y) }, papel, 1.6f, true);
        break;
      case Icon.Guild:                                         // bandeira
        DrawLine(c + new Vector2(-8, -11), c + new Vector2(-8, 11), col, 2f);
        DrawColoredPolygon(new[] { c + new Vector2(-7, -10), c + new Vector2(9, -10), c + new Vector2(9, 3), c + new Vector2(1, 0), c + new Vector2(-7, 3) }, col);
        break;
      case Icon.Quest:                                         // ponto de exclamação
        DrawRect(new Rect2(c + new Vector2(-8, -10), new Vector2(16, 20)), col);
        var tinta2 = new Color(0.15f, 0.12f, 0.12f, 1f);
        DrawLine(c + new Vector2(0, -6), c + new Vector2(0, 3), tinta2, 2.5f);
        DrawCircle(c + new Vector2(0, 7), 1.5f, tinta2);
        break;
      case Icon.Achievement:                                   // taça
        DrawRect(new Rect2(c + new Vector2(-7, -10), new Vector2(14, 10)), col);
        DrawCircle(c + new Vector2(0, -1), 7f, col);
        DrawArc(c + new Vector2(-8, -6), 4f, Mathf.Pi / 2, 3 * Mathf.Pi / 2, 8, col, 2f);
        DrawArc(c + new Vector2(8, -6), 4f, -Mathf.Pi / 2, Mathf.Pi / 2, 8, col, 2f);
        DrawRect(new Rect2(c + new Vector2(-1.5f, 5f), new Vector2(3, 4)), col);
        DrawRect(new Rect2(c + new Vector2(-6, 9f), new Vector2(12, 3)), col);
        break;
      case Icon.Assistant:                                     // raio
        DrawColoredPolygon(new[] { new Vector2(c.X + 2, c.Y - 11), new Vector2(c.X - 7, c.Y + 2), new Vector2(c.X - 1, c.Y + 2),
                              new Vector2(c.X - 3, c.Y + 11), new Vector2(c.X + 7, c.Y - 3), new Vector2(c.X + 1, c.Y - 3) }, col);
        break;
      case Icon.Settings:                                      // três guias com pino
        for (int k = -1; k <= 1; k++)
        {
          float y = c.Y + k * 6;
          DrawLine(new Vector2(c.X - 9, y), new Vector2(c.X + 9, y), col, 2f);
          // The middle slider's knob sits at +4 and the outer two at -4, which staggers the knobs.
          DrawCircle(new Vector2(c.X + (k == 0 ? 4 : -4), y), 3f, col);
        }
        break;
      case Icon.Instances:                                    // relógio (gerenciador de instâncias)
        DrawArc(c, 10f, 0f, Mathf.Tau, 36, col, 2f, true);
        // An arc from 0.1 to 0.9 of a turn leaves a gap near angle 0, giving an open inner ring
        // around the centre dot.
        DrawArc(c, 6f, 0.1f * Mathf.Tau, 0.9f * Mathf.Tau, 24, col, 1.6f, true);
        DrawCircle(c, 2.5f, col);
        break;
      case Icon.Gear:                                          // engrenagem — gira com a animação de expandir/recolher
        for (int k = 0; k < 8; k++)
        {
          // The spokes are π/4 apart and the rotation is _anim·π/4, so a full expand or collapse
          // turns the gear exactly one spoke. The gear therefore looks the same at both ends.
          float a = k * Mathf.Tau / 8f + _anim * Mathf.Pi / 4f;
          var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
          DrawLine(c + dir * 6f, c + dir * 11f, col, 4f);
        }
        DrawCircle(c, 8f, col);
        DrawCircle(c, 3.5f, new Color(0.15f, 0.12f, 0.12f, 1f));
        break;
      case Icon.Agency:                                        // sem desenho próprio
        break;
    }
  }
}
