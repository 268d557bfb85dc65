// Modelo do mapa com textura de meia transparência: o mesmo do model.gdshader (ro_inv também sem uso),
// em mistura; perto da câmera, a menos de cam_fade, fica mais transparente.
shader_type spatial;
render_mode unshaded, cull_disabled, blend_mix;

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
	float d = length(VERTEX);
	vec3 cor = c.rgb * ciclo_luz * weather_tint * (1.0 + weather_flash);
	ALBEDO = mix(cor, fog_color.rgb, fog_color.a * smoothstep(fog_range.x, fog_range.y, d));
	ALPHA = c.a * (d < cam_fade ? d / cam_fade : 1.0);
}
