// Alucinação (WorldScene, status de ilusão): a tela ondula, na força forca (0 a 1).
shader_type canvas_item;

uniform sampler2D screen_tex : hint_screen_texture, filter_linear;
uniform float forca = 0.0;

void fragment() {
	vec2 onda = vec2(sin(SCREEN_UV.y * 20.0 + TIME * 2.0), cos(SCREEN_UV.x * 20.0 + TIME * 1.7));
	vec3 c = texture(screen_tex, SCREEN_UV + onda * 0.01 * forca).rgb;
	COLOR = vec4(c, 1.0);
}
