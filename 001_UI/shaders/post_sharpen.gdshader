// Pós-processamento da tela 3D (GraphicsManager): nitidez (amount, a diferença do pixel para os quatro
// vizinhos) e vinheta (vignette, escurece os cantos).
shader_type canvas_item;

uniform sampler2D screen_tex : hint_screen_texture, filter_linear;
uniform float amount = 0.0;
uniform float vignette = 0.0;

void fragment() {
	vec2 px = SCREEN_PIXEL_SIZE;
	vec3 c = texture(screen_tex, SCREEN_UV).rgb;
	vec3 vizinhos = texture(screen_tex, SCREEN_UV + vec2(px.x, 0.0)).rgb + texture(screen_tex, SCREEN_UV - vec2(px.x, 0.0)).rgb
		+ texture(screen_tex, SCREEN_UV + vec2(0.0, px.y)).rgb + texture(screen_tex, SCREEN_UV - vec2(0.0, px.y)).rgb;
	c += (c * 4.0 - vizinhos) * amount;
	c *= 1.0 - vignette * smoothstep(0.3, 0.75, length(SCREEN_UV - vec2(0.5)));
	COLOR = vec4(c, 1.0);
}
