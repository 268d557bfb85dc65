// Respingo onde a gota bate: crown = false é o anel deitado no chão (PlaneMesh), crown = true a coroa
// em pé virada para a câmera (QuadMesh); os dois do tamanho size, crescendo e sumindo na vida da
// partícula (INSTANCE_CUSTOM.y).
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, skip_vertex_transform;

uniform bool crown = false;
uniform float size = 1.0;

varying float idade;

void vertex() {
	idade = clamp(INSTANCE_CUSTOM.y, 0.0, 1.0);
	float s = size * (0.4 + 0.6 * idade);
	if (crown)
		VERTEX = MODELVIEW_MATRIX[3].xyz + vec3(VERTEX.x, VERTEX.y + 0.5, 0.0) * s * length(MODELVIEW_MATRIX[0].xyz);
	else
		VERTEX = (MODELVIEW_MATRIX * vec4(VERTEX * s, 1.0)).xyz;
}

void fragment() {
	float r = length(UV * 2.0 - vec2(1.0));
	float forma = crown ? 1.0 - smoothstep(0.5, 1.0, r) : 1.0 - smoothstep(0.0, 0.15, abs(r - 0.8));
	ALBEDO = vec3(0.8, 0.85, 0.9);
	ALPHA = 0.5 * forma * (1.0 - idade);
}
