// Criatura em modelo 3D (Visual3D.UsarLuzDoMapa com criatura): a textura albedo, cortada onde é
// transparente, com a luz do mapa (ciclo e tempo) e a neblina.
shader_type spatial;
render_mode unshaded, cull_back;

uniform sampler2D albedo : source_color, filter_linear_mipmap, repeat_enable;

global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

void fragment() {
	vec4 c = texture(albedo, UV);
	if (c.a < 0.5) discard;
	vec3 cor = c.rgb * ciclo_luz * weather_tint * (1.0 + weather_flash);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, length(VERTEX)));
}
