// Camada de sprite (corpo, cabeça, peças do rosto, item no chão): um quadrado virado para a câmera, de
// size_px pixels, deslocado offset_px pixels do pé (Y para baixo), girado angle_deg graus, a 35 pixels
// por célula, e puxado depth_bias para a câmera para não entrar no chão. Opaco: corta abaixo de
// alpha_cut e pontilha a camada meio transparente (pontilhado = alfa).
shader_type spatial;
render_mode unshaded, cull_disabled, skip_vertex_transform;

uniform sampler2D tex : source_color, filter_linear, repeat_disable;
uniform vec4 tint : source_color = vec4(1.0);
uniform vec2 size_px = vec2(1.0);
uniform vec2 offset_px = vec2(0.0);
uniform float angle_deg = 0.0;
uniform float depth_bias = 0.0;
uniform float alpha_cut = 0.5;
uniform float pontilhado = 1.0;
uniform float shade = 1.0;
uniform vec3 luz_chao = vec3(1.0);

global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

void vertex() {
	vec2 p = VERTEX.xy * size_px;
	float a = radians(angle_deg);
	p = vec2(p.x * cos(a) + p.y * sin(a), p.y * cos(a) - p.x * sin(a));
	p += vec2(offset_px.x, -offset_px.y);
	vec3 v = (MODELVIEW_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz + vec3(p / 35.0, 0.0);
	float len = length(v);
	VERTEX = v * (max(len - depth_bias, 0.05) / len);
}

void fragment() {
	vec4 c = texture(tex, UV) * tint;
	if (c.a < alpha_cut) discard;
	if (pontilhado < 1.0 && fract(dot(floor(FRAGCOORD.xy), vec2(0.5, 0.25))) >= pontilhado) discard;
	vec3 cor = c.rgb * shade * luz_chao * ciclo_luz * weather_tint * (1.0 + weather_flash);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, length(VERTEX)));
}
