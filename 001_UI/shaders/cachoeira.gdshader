// Folha da queda d'água (WaterfallEffectNode): deslocamento anda de 0 a 3 no período da folha; a parte
// inteira escolhe a imagem (tex0, tex1, tex2) e a UV desce junto, ao longo da queda (V de 0 a 4).
// Mistura com a opacidade alfa.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix;

uniform sampler2D tex0 : source_color, filter_linear_mipmap, repeat_enable;
uniform sampler2D tex1 : source_color, filter_linear_mipmap, repeat_enable;
uniform sampler2D tex2 : source_color, filter_linear_mipmap, repeat_enable;
uniform float alfa = 1.0;
uniform float deslocamento = 0.0;

void fragment() {
	vec2 uv = UV - vec2(0.0, deslocamento);
	vec4 c = deslocamento < 1.0 ? texture(tex0, uv) : (deslocamento < 2.0 ? texture(tex1, uv) : texture(tex2, uv));
	ALBEDO = c.rgb;
	ALPHA = c.a * alfa;
}
