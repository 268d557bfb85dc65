// Sombra desenhada do sprite (corpo ou cabeça): a silhueta de tex deitada no chão a partir do pé. O
// pixel do sprite (size_px, offset_px, Y para baixo, 35 pixels por célula) vai para a direita da câmera
// no X e, quanto mais alto, mais longe na direção dir_chao (X e Z do mundo) vezes comprimento. Preta,
// com a opacidade forca.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, skip_vertex_transform;

uniform sampler2D tex : filter_linear, repeat_disable;
uniform vec2 size_px = vec2(1.0);
uniform vec2 offset_px = vec2(0.0);
uniform vec2 dir_chao = vec2(0.0, 1.0);
uniform float comprimento = 1.0;
uniform float forca = 0.8;

void vertex() {
	vec2 px = (UV - vec2(0.5)) * size_px + offset_px;
	vec3 pe = (MODEL_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
	vec3 direita = normalize(vec3(INV_VIEW_MATRIX[0].x, 0.0, INV_VIEW_MATRIX[0].z));
	vec3 p = pe + direita * (px.x / 35.0) + vec3(dir_chao.x, 0.0, dir_chao.y) * (-px.y / 35.0 * comprimento);
	VERTEX = (VIEW_MATRIX * vec4(p + vec3(0.0, 0.03, 0.0), 1.0)).xyz;
}

void fragment() {
	ALBEDO = vec3(0.0);
	ALPHA = texture(tex, UV).a * forca;
}
