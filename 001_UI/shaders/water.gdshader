// Água do mapa (WaterBuilder): o quadro da animação (um a cada anim_speed quadros de 60 por segundo) do
// Texture2DArray frames, a onda (wave_height, wave_speed graus por quadro, wave_pitch graus por célula
// do GND) subindo e descendo os vértices, a opacidade; a água estilizada (não a lava) mistura o reflexo
// (reflect_tex, com reflect_on). Luz do ciclo e do tempo e neblina.
shader_type spatial;
render_mode unshaded, cull_disabled, blend_mix;

uniform sampler2DArray frames : source_color, filter_linear_mipmap;
uniform int frame_count = 1;
uniform float wave_height = 0.0;
uniform float wave_speed = 0.0;
uniform float wave_pitch = 0.0;
uniform int anim_speed = 1;
uniform float opacity = 1.0;
uniform bool stylized = true;

global uniform sampler2D reflect_tex;
global uniform float reflect_on;
global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

void vertex() {
	VERTEX.y += wave_height * sin(radians(wave_speed * TIME * 60.0 + (VERTEX.x + VERTEX.z) * 0.5 * wave_pitch));
}

void fragment() {
	int quadro = int(TIME * 60.0 / float(max(anim_speed, 1))) % max(frame_count, 1);
	vec3 cor = texture(frames, vec3(UV, float(quadro))).rgb * ciclo_luz * weather_tint * (1.0 + weather_flash);
	if (stylized && reflect_on > 0.5)
		cor = mix(cor, texture(reflect_tex, vec2(1.0 - SCREEN_UV.x, SCREEN_UV.y)).rgb, 0.4);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, length(VERTEX)));
	ALPHA = opacity;
}
