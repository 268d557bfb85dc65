using Godot;

namespace EvneVik.UI;

/// <summary>Overlay full-screen dos status que distorcem a visao do jogador: cegueira escurece
/// os cantos deixando so o centro visivel; veneno tinge a borda da tela de roxo.</summary>
public partial class TelaDeEstado : ColorRect
{
    // 1.0 = efeito cheio; 0.0 = limpo.
    private float _cego;    // ocultar (vinheta preta)
    private float _veneno;  // borda roxa animada

    private float _querCego, _querVeneno; // alvos; _cego/_veneno tentam alcança-los
    private ShaderMaterial _mat = null!;

    // Vinheta = luz aberta no centro, escuro fora. `proporcao` corrige o circulo para nao ser oval.
    private const string Shader = @"
shader_type canvas_item;
uniform float cego = 0.0;
uniform float veneno = 0.0;
uniform vec2 centro = vec2(0.5, 0.5);
uniform float proporcao = 1.777;
void fragment() {
	vec2 d = UV - centro;
	d.x *= proporcao;
	float r = length(d);
	float escuro = cego * smoothstep(0.10, 0.30, r) * 0.93;
	float borda = veneno * smoothstep(0.18, 0.62, r) * (0.30 + 0.08 * sin(TIME * 3.0));
	vec3 cor = mix(vec3(0.0), vec3(0.45, 0.10, 0.55), borda / max(escuro + borda, 0.001));
	COLOR = vec4(cor, clamp(escuro + borda, 0.0, 0.95));
}";

    public override void _Ready()
    {
        Name = "TelaDeEstado";
        MouseFilter = MouseFilterEnum.Ignore;        // nao rouba cliques do HUD
        SetAnchorsPreset(LayoutPreset.FullRect);
        Color = Colors.White;                        // fonte do shader
        _mat = new ShaderMaterial { Shader = new Shader { Code = Shader } };
        Material = _mat;
        Visible = false;
    }

    /// <summary>Define os alvos 0/1 dos efeitos de cegueira e veneno.</summary>
    public void Definir(bool cego, bool veneno)
    {
        _querCego = cego ? 1f : 0f;
        _querVeneno = veneno ? 1f : 0f;
        // Only showing is done here, since hiding at once would cut the fade short.
        if (cego || veneno) Visible = true;          // mostra ja; o _Process esmaece de volta
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // At 2.5 per second, going from 0 to 1 takes 1 / 2.5 = 0.4s, and fading back out takes
        // just as long.
        float passo = (float)delta * 2.5f;           // ~0.4s para a intensidade cheia
        _cego = Mathf.MoveToward(_cego, _querCego, passo);
        _veneno = Mathf.MoveToward(_veneno, _querVeneno, passo);
        // Hiding only once both values reach zero lets a cleared effect fade out first. After
        // that, the check above stops all updates until Definir shows the overlay again.
        if (_cego <= 0f && _veneno <= 0f) { Visible = false; return; }
        Vector2 vp = GetViewportRect().Size;
        _mat.SetShaderParameter("cego", _cego);
        _mat.SetShaderParameter("veneno", _veneno);
        // A zero-height viewport would divide by zero, so the 16:9 default is used instead.
        _mat.SetShaderParameter("proporcao", vp.Y > 0 ? vp.X / vp.Y : 1.777f);
    }
}
