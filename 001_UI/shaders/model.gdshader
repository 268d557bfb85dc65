// Modelo do mapa (RSM) e modelo 3D com a luz do mapa: a textura albedo, cortada onde é transparente.
// Animado (ModelosAnimados): anim_no leva o vértice do nó à pose do quadro (anim_normal, a normal), e
// uv_anim (deslocamento xy, escala zw) e uv_giro (radianos) animam a UV. ro_inv (a inversa do transform
// do espaço RO, que o ModelosAnimados põe) nada aqui lê. Perto da câmera, a menos de cam_fade, o modelo
// some pontilhado.
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform sampler2D albedo : source_color, filter_linear_mipmap, repeat_enable;
uniform bool animado = false;
uniform mat4 anim_no = mat4(1.0);
uniform mat3 anim_normal = mat3(1.0);
uniform mat4 ro_inv = mat4(1.0);
uniform vec4 uv_anim = vec4(0.0, 0.0, 1.0, 1.0);
uniform float uv_giro = 0.0;

global uniform float cam_fade;
global uniform vec3 ciclo_luz;
global uniform vec3 weather_tint;
global uniform float weather_flash;
global uniform vec4 fog_color;
global uniform vec2 fog_range;

void vertex() {
	if (animado) {
		VERTEX = (anim_no * vec4(VERTEX, 1.0)).xyz;
		NORMAL = anim_normal * NORMAL;
	}
	vec2 uv = UV * uv_anim.zw + uv_anim.xy - vec2(0.5);
	UV = vec2(uv.x * cos(uv_giro) - uv.y * sin(uv_giro), uv.x * sin(uv_giro) + uv.y * cos(uv_giro)) + vec2(0.5);
}

void fragment() {
	vec4 c = texture(albedo, UV);
	if (c.a < 0.5) discard;
	float d = length(VERTEX);
	if (d < cam_fade && fract(dot(floor(FRAGCOORD.xy), vec2(0.5, 0.25))) >= d / cam_fade) discard;
	vec3 cor = c.rgb * ciclo_luz * weather_tint * (1.0 + weather_flash);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, d));
}
