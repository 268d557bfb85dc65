// Cilindro de efeito (CylinderEffectNode), somado ao que está atrás (blendMode 2): a malha é um
// cilindro de raio 1 e altura 1 (UV2.x = lado do anel); o anel de baixo tem raio bottom_size, o de cima
// top_size, a height de altura (no espaço RO a altura sobe em -Y), e a onda (wave, com wave_step graus
// por lado) sobe e desce o topo. A textura tex vezes color.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_add;

uniform sampler2D tex : source_color, filter_linear_mipmap, repeat_enable;
uniform vec4 color : source_color = vec4(1.0);
uniform float bottom_size = 1.0;
uniform float top_size = 1.0;
uniform float height = 1.0;
uniform float wave = 0.0;
uniform float wave_step = 0.0;

void vertex() {
	float raio = mix(bottom_size, top_size, VERTEX.y);
	float alto = height + wave * sin(radians(UV2.x * wave_step));
	VERTEX = vec3(VERTEX.x * raio, -VERTEX.y * alto, VERTEX.z * raio);
}

void fragment() {
	vec4 c = texture(tex, UV) * color;
	ALBEDO = c.rgb;
	ALPHA = c.a;
}
