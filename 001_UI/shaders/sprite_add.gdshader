// Efeito de imagem aditivo (BillboardEffectNode, blendMode 2 ou overlay): o quadrado do
// sprite.gdshader, somado ao que está atrás.
shader_type spatial;
render_mode unshaded, cull_disabled, skip_vertex_transform, depth_draw_never, blend_add;

uniform sampler2D tex : source_color, filter_linear, repeat_disable;
uniform vec4 tint : source_color = vec4(1.0);
uniform vec2 size_px = vec2(1.0);
uniform vec2 offset_px = vec2(0.0);
uniform float angle_deg = 0.0;
uniform float depth_bias = 0.0;
uniform float folga_do_chao = -1.0;

void vertex() {
	vec2 p = VERTEX.xy * size_px;
	float a = radians(angle_deg);
	p = vec2(p.x * cos(a) + p.y * sin(a), p.y * cos(a) - p.x * sin(a));
	p += vec2(offset_px.x, -offset_px.y);
	vec3 v = (MODELVIEW_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz + vec3(p / 35.0, 0.0);
	float puxa = folga_do_chao >= 0.0 ? max(depth_bias, folga_do_chao) : depth_bias;
	float len = length(v);
	VERTEX = v * (max(len - puxa, 0.05) / len);
}

void fragment() {
	vec4 c = texture(tex, UV) * tint;
	ALBEDO = c.rgb;
	ALPHA = c.a;
}
