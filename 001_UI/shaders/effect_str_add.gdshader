// Camada de efeito .str (StrEffectNode), somada ao que está atrás: os cantos c0..c3 em pixels (Y para
// baixo), girados angle_deg graus e deslocados offset_px, num quadrado virado para a câmera a 35 pixels
// por célula, erguido vertical_base no mundo; a UV vai de uv_rect.xy a uv_rect.zw.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, skip_vertex_transform, blend_add;

uniform sampler2D tex : source_color, filter_linear, repeat_disable;
uniform vec4 tint : source_color = vec4(1.0);
uniform vec2 c0 = vec2(0.0);
uniform vec2 c1 = vec2(0.0);
uniform vec2 c2 = vec2(0.0);
uniform vec2 c3 = vec2(0.0);
uniform vec4 uv_rect = vec4(0.0, 0.0, 1.0, 1.0);
uniform vec2 offset_px = vec2(0.0);
uniform float angle_deg = 0.0;
uniform float vertical_base = 0.0;

void vertex() {
	vec2 p = mix(mix(c0, c1, VERTEX.x), mix(c2, c3, VERTEX.x), VERTEX.y);
	float a = radians(angle_deg);
	p = vec2(p.x * cos(a) - p.y * sin(a), p.x * sin(a) + p.y * cos(a)) + offset_px;
	vec3 centro = (MODELVIEW_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz + (VIEW_MATRIX * vec4(0.0, vertical_base, 0.0, 0.0)).xyz;
	VERTEX = centro + vec3(p.x, -p.y, 0.0) / 35.0 * length(MODELVIEW_MATRIX[0].xyz);
	UV = mix(uv_rect.xy, uv_rect.zw, UV);
}

void fragment() {
	vec4 c = texture(tex, UV) * tint;
	ALBEDO = c.rgb;
	ALPHA = c.a;
}
