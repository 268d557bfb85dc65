// Sombra redonda no chão sob o boneco ou o gavião: um disco preto macio no plano, com a força strength
// de cada instância (o material é um só para todos).
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix;

instance uniform float strength = 0.4;

void fragment() {
	float r = length(UV * 2.0 - vec2(1.0));
	ALBEDO = vec3(0.0);
	ALPHA = strength * (1.0 - smoothstep(0.3, 1.0, r));
}
