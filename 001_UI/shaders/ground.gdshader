// Chão do mapa (GroundBuilder): a textura da camada CUSTOM0.z do Texture2DArray em UV, vezes a cor da
// célula (tile_color em CUSTOM0.xy) e a sombra do lightmap (alfa, em UV2), mais a cor do lightmap; mais
// as luzes do mapa perto do jogador (Luzes: luzes_tex 16x2, posição e alcance na linha 0, cor na 1, no
// espaço RO do chão), a luz do ciclo e do tempo, o molhado (escurece e reflete o plano de reflexo), a
// neve acumulada nas faces de cima e a neblina. gray_mode tira a cor. walk_map e walk_size (as células
// andáveis do GAT) nada aqui lê.
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform sampler2DArray textures : source_color, filter_linear_mipmap;
uniform sampler2D lightmap : source_color, filter_linear, repeat_disable;
uniform sampler2D tile_color : source_color, filter_linear, repeat_disable;
uniform bool gray_mode = false;
uniform sampler2D walk_map : filter_nearest, repeat_disable;
uniform vec2 walk_size = vec2(1.0);

global uniform sampler2D luzes_tex;
global uniform float luzes_n;
global uniform float luzes_forca;
global uniform sampler2D reflect_tex;
global uniform float reflect_on;
global uniform float reflect_plane;
global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform float weather_wet;
global uniform float weather_snow;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

varying vec3 celula;
varying vec3 pos_ro;
varying vec3 pos_mundo;
varying vec3 normal_mundo;

void vertex() {
	celula = CUSTOM0.xyz;
	pos_ro = VERTEX;
	pos_mundo = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
	normal_mundo = (MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz;
}

void fragment() {
	vec3 tex = texture(textures, vec3(UV, celula.z)).rgb;
	vec4 lm = texture(lightmap, UV2);
	vec3 cor = tex * texture(tile_color, celula.xy).rgb * lm.a + lm.rgb;

	vec3 luz = vec3(0.0);
	for (int i = 0; i < 16; i++) {
		if (float(i) >= luzes_n) break;
		vec4 onde = texelFetch(luzes_tex, ivec2(i, 0), 0);
		vec3 luz_cor = texelFetch(luzes_tex, ivec2(i, 1), 0).rgb;
		luz += luz_cor * max(1.0 - distance(pos_ro, onde.xyz) / onde.w, 0.0);
	}
	cor += tex * luz * luzes_forca;

	cor *= ciclo_luz * weather_tint * (1.0 + weather_flash);
	cor *= 1.0 - 0.3 * weather_wet;
	if (reflect_on > 0.5) {
		float perto = 1.0 - smoothstep(0.0, 1.0, abs(pos_mundo.y - reflect_plane));
		vec3 reflexo = texture(reflect_tex, vec2(1.0 - SCREEN_UV.x, SCREEN_UV.y)).rgb;
		cor = mix(cor, reflexo, 0.35 * weather_wet * perto);
	}
	float em_cima = smoothstep(0.5, 0.9, normalize(normal_mundo).y);
	cor = mix(cor, vec3(0.95, 0.97, 1.0), weather_snow * em_cima);
	if (gray_mode) cor = vec3(dot(cor, vec3(0.299, 0.587, 0.114)));
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, length(VERTEX)));
}
