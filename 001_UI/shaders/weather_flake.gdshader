// Floco do tempo virado para a câmera, do tamanho size e girado com a partícula (INSTANCE_CUSTOM.x):
// mode 0 neve, 1 pétala, 2 folha (as duas em elipse), 3 névoa (mais macia), 4 brasa; a cor color vezes
// a cor da partícula (COLOR).
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, skip_vertex_transform;

uniform int mode = 0;
uniform float size = 1.0;
uniform vec4 color : source_color = vec4(1.0);

void vertex() {
	float a = INSTANCE_CUSTOM.x;
	vec2 p = mat2(vec2(cos(a), sin(a)), vec2(-sin(a), cos(a))) * VERTEX.xy;
	VERTEX = MODELVIEW_MATRIX[3].xyz + vec3(p * size * length(MODELVIEW_MATRIX[0].xyz), 0.0);
}

void fragment() {
	vec2 p = UV * 2.0 - vec2(1.0);
	if (mode == 1 || mode == 2) p.x *= 2.0;
	float r = length(p);
	float forma = mode == 3 ? 1.0 - smoothstep(0.0, 1.0, r) : 1.0 - smoothstep(0.6, 1.0, r);
	ALBEDO = color.rgb * COLOR.rgb;
	ALPHA = color.a * COLOR.a * forma;
}
