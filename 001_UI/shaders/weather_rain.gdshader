// Gota de chuva (partícula alinhada à queda, ParticleFlagAlignY): um risco fino ao longo do Y da
// partícula, virado para a câmera.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, skip_vertex_transform;

void vertex() {
	vec3 centro = MODELVIEW_MATRIX[3].xyz;
	vec3 eixo = (MODELVIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz;
	vec3 lado = normalize(cross(eixo, centro) + vec3(0.0001, 0.0, 0.0)) * length(eixo) * 0.03;
	VERTEX = centro + eixo * VERTEX.y + lado * VERTEX.x;
}

void fragment() {
	ALBEDO = vec3(0.75, 0.8, 0.85);
	ALPHA = 0.35 * (1.0 - abs(UV.x * 2.0 - 1.0));
}
