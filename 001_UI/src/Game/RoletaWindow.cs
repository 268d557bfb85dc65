using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>
/// A roleta da sorte: sete fileiras de casas, cada uma com o premio que chega de
/// fora da janela. O giro faz a luz correr pela fileira ate a casa sorteada; o
/// premio fica na janela ate o jogador pega-lo, e cada rodada custa uma moeda da
/// sorte.
/// </summary>
public partial class RoletaWindow : ThemedWindow
{
    private const float W = 900f;
    private const float H = 520f;
    private const float ColunaEsq = 210f;
    private const float ColunaDir = 210f;
    private const float Casa = 44f;
    private const float Espaco = 6f;
    private const int Fileiras = 7;
    private const int MoedaDaSorte = 39211;

    /// <summary>O giro foi pedido.</summary>
    public System.Action? Girar;


    /// <summary>O jogador pediu para pegar o premio.</summary>
    public System.Action? Pegar;

    /// <summary>
    /// A fileira atual (0 = primeira).
    /// </summary>
    public int Estagio;

    /// <summary>
    /// Moedas da sorte do personagem, mostradas no quadro de rodadas.
    /// </summary>
    private int _moedas;

    /// <summary>
    /// O premio de cada casa, recebido de fora da janela: chave (fileira, casa) -> (item, quantidade).
    /// </summary>
    public readonly Dictionary<(int Fileira, int Casa), (int Item, int Quantidade)> Premios = new();

    /// <summary>
    /// Texto do balao da Kafra.
    /// </summary>
    private string _fala = "Bem-vindo! Gire a roleta e suba de fileira. Quanto mais alto, melhor o premio.";
    private static Texture2D? _kafra;
    private static Texture2D? _poring;
    private bool _animando;
    private int _animFileira;
    private int _animAlvo;
    /// <summary>
    /// Quantos passos o giro dara no total e quantos ja deu.
    /// </summary>
    private int _animPassos;
    private int _animPasso;
    /// <summary>
    /// A casa acesa (-1 = nenhuma).
    /// </summary>
    private int _luz = -1;
    /// <summary>
    /// Para onde o giro vai quando termina, e o que a Kafra diz la.
    /// </summary>
    private int _depoisEstagio;
    private string _depoisFala = "";

    /// <summary>
    /// Espera ate o proximo passo do giro.
    /// </summary>
    private double _animEspera;
    /// <summary>
    /// Tempo corrido, para a janela parada seguir redesenhando.
    /// </summary>
    private double _tempo;
    /// <summary>
    /// O premio da casa sorteada, entregue quando o giro termina.
    /// </summary>
    private (int Item, int Quantidade)? _depoisPremio;

    /// <summary>
    /// O premio sorteado ainda nao recebido.
    /// </summary>
    private (int Item, int Quantidade)? _premio;
    private Button? _girar;
    private Button? _pegar;

    /// <summary>
    /// As casas desenhadas, para a dica de cada uma sob o mouse.
    /// </summary>
    private readonly List<(Rect2 Rect, int Fileira, int Casa)> _casas = new();
    public override string _GetTooltip(Godot.Vector2 p)
    {
        foreach ((var rect, int fileira, int casa) in _casas)
        {
            if (rect.HasPoint(p) && Premios.TryGetValue((fileira, casa), out (int Item, int Quantidade) recompensa))
            {
                return $"{ItemDb.DisplayName(recompensa.Item)} x{recompensa.Quantidade}"
                       + (casa == 0 ? "\n" + Lang.T("Casa que volta para a primeira fileira") : "");
            }
        }
        return "";
    }
    private static Color C(string hex) => EstiloV3.C(hex);

    private static Color Papel => EstiloV3.Papel;
    private static Color Tinta => C("3b4660");
    private static Color TextoSuave => C("0e6bb8");
    private static Color Destaque => C("3b5bdb");
    private static Color Titulo => C("b4690e");
    /// <summary>
    /// borda discreta de casas em espera
    /// </summary>
    private static Color Borda => C("d3deef");
    private static Color Fundo => C("e0473f");
    /// <summary>
    /// vermelho so em uma casa (a que volta a fileira)
    /// </summary>
    private static Color Vermelho => C("e0473f");
    private static Color FileiraAtual => C("eef4fd");
    private static Color BordaAtual => C("ffffff");

    public override void _Ready()
    {
        base._Ready();
        V3 = true;
        Title = "Roleta da Sorte";
        Size = new Vector2(W, H);
        TextureFilter = TextureFilterEnum.Linear;
        // o tooltip fica postado a partir da entrada do mouse, entao o texto ja
        // tem de existir desde o primeiro frame; quem so sobe a bolinha e o
        // _GetTooltip, localizando a casa a partir da posicao do ponteiro
        TooltipText = " ";
        _kafra ??= Carregar("roleta_kafra");
        _poring ??= Carregar("roleta_poring");

        float acoesX = 700f; float acoesW = 184f;
        _girar = Botao("Girar", true, () => { if (!_animando) { Girar?.Invoke(); } }); _girar.Position = new Vector2(acoesX, 424); _girar.Size = new Vector2(acoesW, 40); AddChild(_girar);
        _pegar = Botao("Pegar premio", false, () => { if (!_animando) { Pegar?.Invoke(); } }); _pegar.Position = new Vector2(acoesX, 470); _pegar.Size = new Vector2(acoesW, 34); _pegar.Disabled = true; AddChild(_pegar);
    }

    private static Texture2D? Carregar(string nome)
    {
        Image imagem = new(); if (imagem.Load(ClientConfig.Fora($"assets/interface/{nome}.png")) != Error.Ok) return null;
        imagem.GenerateMipmaps(); return ImageTexture.CreateFromImage(imagem);
    }

    private static Button Botao(string texto, bool primario, System.Action acao)
    {
        Button botao = EstiloV3.BotaoV3(Lang.T(texto), acao);
        if (primario)
        {
            StyleBoxFlat normal = EstiloBotao(new Color("4a78c9"), new Color("3d67b3")); normal.ShadowColor = new Color(new Color("4a78c9"), 0.35f); normal.ShadowSize = 3; botao.AddThemeStyleboxOverride("normal", normal);
            botao.AddThemeStyleboxOverride("hover", EstiloBotao(new Color("5a87d6"), new Color("3d67b3")));
            botao.AddThemeStyleboxOverride("pressed", EstiloBotao(new Color("3f6cbd"), new Color("2f559a")));
            foreach (string cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" }) botao.AddThemeColorOverride(cor, Colors.White);
            botao.AddThemeFontSizeOverride("font_size", 14);
        }
        return botao;
    }

    private static Control.CursorShape CursorShapeEnum() => Control.CursorShape.PointingHand;

    public void Moedas(int ouro, int prata, int bronze) { _moedas = bronze; QueueRedraw(); }

    public void Sorteado(string mensagem, bool temPremio)
    {
        _fala = mensagem;
        _pegar!.Disabled = !temPremio || !_premio.HasValue;
        QueueRedraw();
    }

    /// <summary>
    /// Comeca o giro ate a casa sorteada da fileira; ao terminar, a janela passa
    /// para a proxima fileira, mostra a mensagem e libera o premio da casa.
    /// </summary>
    public void Resultado(int fileira, int casa, int proximaFileira, string mensagem)
    {
        int n = System.Math.Max(1, CasasDa(fileira));
        _animando = true;
        _animFileira = fileira;
        _animAlvo = System.Math.Clamp(casa, 0, n - 1);
        // passos = duas voltas pela fileira + os passos ate a casa de destino
        _animPassos = (n * 2) + _animAlvo;
        _animPasso = -1; _animEspera = 0; _depoisEstagio = proximaFileira;
        _depoisFala = mensagem;
        _depoisPremio = Premios.TryGetValue((fileira, casa), out (int Item, int Quantidade) p) ? p : null;
        _fala = Lang.T("Girando... boa sorte!"); Estagio = fileira; _girar!.Disabled = true; _pegar!.Disabled = true;
        SoundManager.PlayButton(true, false);
        QueueRedraw();
    }

    public void Recebido()
    {
        string nome = _premio is (int item, int _) ? ItemDb.DisplayName(item) : Lang.T("o premio");
        _fala = Lang.F("Prontinho! {0} foi para o seu inventario.", nome); _premio = null; Estagio = 0;
        _luz = -1;
        _pegar!.Disabled = true;
        QueueRedraw();
    }

    /// <summary>
    /// As casas da fileira. Enquanto os premios nao chegarem, a fileira tem
    /// 9 - fileira casas, para a janela aparecer inteira ja na primeira tela.
    /// </summary>
    private int CasasDa(int fileira) { int n = 0; while (Premios.ContainsKey((fileira, n))) { n++; } return n > 0 ? n : (9 - fileira); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!Visible) { return; }

        // Parada, a janela redesenha quatro vezes por segundo; girando, a luz anda
        // uma casa por passo e desacelera nos ultimos passos.
        _tempo += delta;
        if (!_animando)
        {
            if ((int)(_tempo * 4) != (int)((_tempo - delta) * 4)) { QueueRedraw(); }
            return;
        }

        _animEspera -= delta;
        if (_animEspera > 0) { return; }
        _animPasso++;
        int n = System.Math.Max(1, CasasDa(_animFileira));
        _luz = _animPasso % n;
        _animEspera = 0.045 + (System.Math.Max(0, _animPasso - _animPassos + 8) * 0.038);
        if (_animPasso >= _animPassos) { _animando = false; _premio = _depoisPremio; _fala = _depoisFala; Estagio = _depoisEstagio; _girar!.Disabled = false; _pegar!.Disabled = !_premio.HasValue; }
        QueueRedraw();
    }

    public override void _Draw()
    {
        base._Draw();
        float top = 33;
        float bottom = 514;
        Font serif = EstiloV3.F(400); Font bold = EstiloV3.F(800);

        // Coluna da Kafra: o retrato e o balao de fala.
        DrawRect(new Rect2(6, top, 204, bottom - top), Fundo);
        DrawLine(new Vector2(ColunaEsq, top), new Vector2(ColunaEsq, bottom), Borda, 1);
        if (_kafra != null)
        {
            float face = 186f; float imgH = face * _kafra.GetHeight() / _kafra.GetWidth();
            DrawTextureRect(_kafra, new Rect2(12, bottom - imgH, face, imgH), false);
        }
        Rect2 fala = new(12, top + 12, 186, 0);
        Vector2 dims = serif.GetMultilineStringSize(Lang.T(_fala), HorizontalAlignment.Left, fala.Size.X - 20, 12);
        fala.Size = new Vector2(fala.Size.X, Mathf.Max(56, dims.Y + 34));
        DrawStyleBox(Caixa(Papel, C("c6d6ee"), 12, 1), fala);
        // rabinho da fala apontando para a Kafra
        Vector2[] verts = new Vector2[] { new Vector2(fala.Position.X + 34, fala.End.Y - 1), new Vector2(fala.Position.X + 50, fala.End.Y - 1), new Vector2(fala.Position.X + 40, fala.End.Y + 9) };
        DrawColoredPolygon(verts, Papel);
        DrawPolyline(new Vector2[] { verts[0], verts[2], verts[1] }, C("c6d6ee"), 1, true);
        DrawString(bold, fala.Position + new Vector2(10, 18), Lang.T("Kafra da Sorte"), HorizontalAlignment.Left, -1, 12, Destaque);
        DrawMultilineString(serif, fala.Position + new Vector2(10, 34), Lang.T(_fala),
            HorizontalAlignment.Left, fala.Size.X - 20, 12, -1, Tinta);

        // Area central da roleta, entre a coluna da Kafra e a do premio.
        float padX = ColunaEsq; float pista = W - ColunaDir;
        float midX = (padX + pista) / 2f;
        DrawRect(new Rect2(padX + 1, top, pista - padX - 1, bottom - top), Papel);
        _casas.Clear();
        DrawString(bold, new Vector2(padX, top + 30), Lang.T("Roleta da Sorte"), HorizontalAlignment.Center, pista - padX, 20, Titulo);
        string rotulo = Lang.F("Fileira {0} de 7", Estagio + 1);
        float larg = bold.GetStringSize(rotulo, HorizontalAlignment.Left, -1, 11).X + 20;
        Rect2 badge = new(midX - larg / 2, top + 38, larg, 18);
        DrawStyleBox(Caixa(Destaque, Destaque, 9, 1), badge);
        DrawString(bold, new Vector2(badge.Position.X, badge.Position.Y + 13), rotulo, HorizontalAlignment.Center, larg, 11, Papel);

        // Sete fileiras centradas, a ultima no alto e a primeira embaixo. A fileira
        // atual ganha um fundo proprio e a casa acesa, um brilho em volta.
        float row = top + 66;
        for (int f = Fileiras - 1; f >= 0; f--)
        {
            int n = CasasDa(f);
            bool atual = f == Estagio;
            float w = (n * Casa) + ((n - 1) * Espaco);
            float xIni = midX - (w / 2f);
            if (atual) { DrawStyleBox(Caixa(FileiraAtual, Destaque, 10, 1), new Rect2(xIni - 8, row - 4, w + 16, Casa + 8)); }
            for (int s = 0; s < n; s++)
            {
                Rect2 r = new(xIni + (s * (Casa + Espaco)), row, Casa, Casa);
                _casas.Add((r, f, s));
                bool aceso = atual && s == _luz;
                Color prev = aceso ? C("e8f0fc") : atual ? Papel : C("f5f8fc");
                Color bordaPrev = aceso ? Destaque : atual ? BordaAtual : Borda;
                if (aceso) { DrawStyleBox(Caixa(new Color(Destaque, 0.25f), new Color(0, 0, 0, 0), 11, 1), r.Grow(3)); }
                DrawStyleBox(Caixa(prev, bordaPrev, 8, aceso ? 2 : 1), r);
                if (Premios.TryGetValue((f, s), out (int item, int quantidade) recompensa))
                {
                    Texture2D? icone = ItemDb.Icon(recompensa.item);
                    Color luz = atual ? Colors.White : new Color(1, 1, 1, 0.55f);
                    if (icone != null) { DrawTextureRect(icone, new Rect2(r.Position + new Vector2(5, 5), new Vector2(34, 34)), false, luz); }
                    DrawString(bold, new Vector2(r.Position.X, r.End.Y - 3), recompensa.quantidade.ToString(), HorizontalAlignment.Right, Casa - 4, 10, new Color(Tinta, atual ? 1.0f : 0.6f));
                }
                // A casa de indice 0 de cada fileira leva um ponto vermelho: e a que
                // volta para a primeira fileira.
                if (s == 0) { DrawCircle(r.Position + new Vector2(7, 7), 3.5f, new Color(Vermelho, atual ? 1.0f : 0.6f)); }
            }
            row += Casa + 8;
        }
        DrawCircle(new Vector2(midX - 196, row + 12), 3.5f, Vermelho);
        DrawString(serif, new Vector2(midX - 188, row + 16), Lang.T("casa que volta para a primeira fileira (voce leva o premio dela)"), HorizontalAlignment.Left, -1, 11, TextoSuave);
        if (Premios.Count == 0) { DrawString(serif, new Vector2(padX, top + 200), Lang.T("Carregando os premios..."), HorizontalAlignment.Center, pista - padX, 13, TextoSuave); }
        DrawRect(new Rect2(pista, top, 204, bottom - top), Fundo);
        DrawLine(new Vector2(pista, top), new Vector2(pista, bottom), Borda, 1);
        // Coluna do premio: a caixa com o premio sorteado (ou o Poring esmaecido
        // enquanto nao ha premio), as estrelas das fileiras e as rodadas.
        float rx = pista + 10; float rw = 184; Rect2 recebido = new(rx, top + 12, rw, 186);
        DrawStyleBox(Caixa(Papel, Borda, 10, 1), recebido);
        DrawString(bold, new Vector2(rx, recebido.Position.Y + 20), Lang.T("PREMIO"), HorizontalAlignment.Center, rw, 11, TextoSuave);
        Rect2 caixa = new(rx + (rw / 2f) - 42, recebido.Position.Y + 30, 84, 84);
        if (_premio is (int item, int qtd))
        {
            DrawStyleBox(Caixa(C("fff6d8"), Destaque, 14, 2), caixa);
            Texture2D? icone = ItemDb.Icon(item);
            if (icone != null) { DrawTextureRect(icone, caixa.Grow(-14), false); }
            DrawMultilineString(bold, new Vector2(rx + 6, caixa.End.Y + 18), ItemDb.DisplayName(item) + " x" + qtd, HorizontalAlignment.Center, rw - 12, 12, 2, Tinta);
        }
        else
        {
            DrawStyleBox(Caixa(Fundo, C("d3deef"), 14, 1), caixa);
            if (_poring != null) { DrawTextureRect(_poring, caixa.Grow(-14), false, new Color(1, 1, 1, 0.35f)); }
            DrawString(bold, new Vector2(rx, caixa.End.Y + 20), Lang.T("Gire para ganhar"), HorizontalAlignment.Center, rw, 12, TextoSuave);
        }
        // Uma estrela por fileira; as ja passadas ficam douradas.
        float dotsX = rx + (rw / 2f) - 70 + 10;
        for (int i = 0; i < Fileiras; i++) { Estrela(new Vector2(dotsX + (i * 20), recebido.End.Y - 16), 8, i < Estagio ? new Color("ffd45a") : C("eef3fa")); }
        Rect2 rodadas = new(rx, recebido.End.Y + 10, rw, 64);
        DrawStyleBox(Caixa(Papel, Borda, 10, 1), rodadas);
        DrawString(bold, new Vector2(rx + 10, rodadas.Position.Y + 18), Lang.T("SUAS RODADAS"), HorizontalAlignment.Left, -1, 10, TextoSuave);
        Texture2D? rondaIcone = ItemDb.Icon(MoedaDaSorte);
        if (rondaIcone != null) { DrawTextureRect(rondaIcone, new Rect2(rx + 8, rodadas.Position.Y + 24, 32, 32), false); }
        DrawString(serif, new Vector2(rx + 44, rodadas.Position.Y + 46), Lang.T("Rodadas"), HorizontalAlignment.Left, -1, 12, Tinta);
        DrawString(bold, new Vector2(rx, rodadas.Position.Y + 47), _moedas.ToString(), HorizontalAlignment.Right, rw - 10, 18, Titulo);
        DrawString(serif, new Vector2(rx, 416), Lang.T("1 Moeda da Sorte por rodada"), HorizontalAlignment.Center, rw, 11, TextoSuave);
    }

    private void Estrela(Vector2 c, float r, Color cor)
    {
        Vector2[] pontos = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float angulo = -Mathf.Pi / 2 + (i * Mathf.Pi / 5);
            float raio = (i % 2 == 0) ? r : r * 0.45f;
            pontos[i] = c + (new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * raio);
        }
        DrawColoredPolygon(pontos, cor);
        Vector2[] contorno = new Vector2[11];
        pontos.CopyTo(contorno, 0);
        contorno[10] = pontos[0];
        DrawPolyline(contorno, new Color("d0a93c"), 1, true);
    }
    private static StyleBoxFlat Caixa(Color fundo, Color borda, int raio, int largura = 1) { StyleBoxFlat caixa = new() { BgColor = fundo, BorderColor = borda, AntiAliasing = true }; caixa.SetBorderWidthAll(largura); caixa.SetCornerRadiusAll(raio); return caixa; }

    /// <summary>
    /// Fundo dos botoes, com margem dos lados.
    /// </summary>
    internal static StyleBoxFlat EstiloBotao(Color fundo, Color borda)
    {
        StyleBoxFlat estilo = EstiloV3.Caixa(fundo, borda);
        estilo.ContentMarginLeft = 10; estilo.ContentMarginRight = 10;
        return estilo;
    }
}
