// Tufos de grama (GramaBuilder): a textura tufo, cortada onde é transparente; o topo do tufo (UV.y 0)
// balança, cada tufo na sua fase, e a base (UV.y 1) fica. Luz do ciclo e do tempo e neblina.
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform sampler2D tufo : source_color, filter_linear_mipmap, repeat_disable;

global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

void vertex() {
	float fase = MODEL_MATRIX[3].x + MODEL_MATRIX[3].z;
	VERTEX.xz += vec2(sin(TIME * 1.7 + fase), cos(TIME * 1.3 + fase)) * 0.06 * (1.0 - UV.y);
}

void fragment() {
	vec4 c = texture(tufo, UV);
	if (c.a < 0.5) discard;
	vec3 cor = c.rgb * ciclo_luz * weather_tint * (1.0 + weather_flash);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, length(VERTEX)));
}
