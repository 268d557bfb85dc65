using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// A primeira tela: usuário e senha, "lembrar" (LoginSalvo) e a entrada no servidor de login do client.cfg.
/// </summary>
public partial class LoginScreen : Control
{
    /// <summary>Pasta das imagens de interface nos GRF (data\texture\유저인터페이스\).</summary>
    public static readonly string UiDir = "data\\texture\\" + Enc.Ko("유저인터페이스") + "\\";

    /// <summary>Aviso mostrado ao abrir: o motivo da volta ao login.</summary>
    public string Message;

    private ThemedField _usuario, _senha;
    private CheckBox _lembrar;
    private Button _entrar;
    private StatusLine _status;

    /// <summary>Rótulo curto em negrito, acima de um campo.</summary>
    public static Label Caption(string texto)
    {
        var rotulo = new Label { Text = texto, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        rotulo.AddThemeFontOverride("font", HudStyle.Bold);
        rotulo.AddThemeFontSizeOverride("font_size", 11);
        rotulo.AddThemeColorOverride("font_color", UiTheme.TextDim);
        return rotulo;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new ThemedBackground(ClientConfig.Fora("assets/login_bg.jpg"), fromDisk: true, blur: true));
        var card = new ThemedCard { Title = Lang.T("Entrar") };
        card.SetAnchorsPreset(LayoutPreset.Center, keepOffsets: false);
        card.OffsetLeft = -180; card.OffsetRight = 180; card.OffsetTop = -160; card.OffsetBottom = 160;
        AddChild(card);
        var col = new VBoxContainer { Position = new Vector2(22, 42), CustomMinimumSize = new Vector2(316, 0) };
        col.AddThemeConstantOverride("separation", 8);
        card.AddChild(col);
        col.AddChild(Caption(Lang.T("USUARIO")));
        col.AddChild(_usuario = new ThemedField(ThemedField.IconKind.User));
        col.AddChild(Caption(Lang.T("SENHA")));
        col.AddChild(_senha = new ThemedField(ThemedField.IconKind.Lock, true));
        _lembrar = new CheckBox { Text = Lang.T("Lembrar login") };
        UiTheme.StyleCheckBox(_lembrar);
        col.AddChild(_lembrar);
        _entrar = UiTheme.Button(Lang.T("Entrar"), Entrar, true);
        _entrar.CustomMinimumSize = new Vector2(0, 38);
        col.AddChild(_entrar);
        col.AddChild(_status = new StatusLine { CustomMinimumSize = new Vector2(316, 24) });

        _usuario.Edit.Text = ClientConfig.LastUser;
        string salva = LoginSalvo.SenhaDe(ClientConfig.LastUser);
        if (salva != null) { _senha.Edit.Text = salva; _lembrar.ButtonPressed = true; }
        _usuario.Edit.TextSubmitted += _ => _senha.Edit.GrabFocus();
        _senha.Edit.TextSubmitted += _ => { if (!_entrar.Disabled) Entrar(); };   // "Conectando...": o Enter não repete o login
        if (!string.IsNullOrEmpty(Message)) _status.SetError(Message);
        (_usuario.Edit.Text.Length == 0 ? _usuario.Edit : _senha.Edit).CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>Mostra a espera e trava o botão até a resposta (uma falha reabre a tela).</summary>
    public void SetBusy(string texto)
    {
        if (_entrar != null) _entrar.Disabled = true;
        _status?.SetBusy(Lang.T(texto));
    }

    private void Entrar()
    {
        string usuario = _usuario.Edit.Text.Trim(), senha = _senha.Edit.Text;
        if (usuario.Length == 0 || senha.Length == 0) { _status.SetError(Lang.T("Digite o usuario e a senha.")); return; }
        LoginSalvo.Pendente(usuario, senha, _lembrar.ButtonPressed);
        _ = GameClient.Instance.DoLogin(usuario, senha);
    }
}
