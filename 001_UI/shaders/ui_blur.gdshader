// Fundo desfocado das telas (ThemedBackground): a média da textura em 5x5 pontos, a cada 2 pixels.
shader_type canvas_item;

void fragment() {
	vec4 soma = vec4(0.0);
	for (int x = -2; x <= 2; x++) {
		for (int y = -2; y <= 2; y++) {
			soma += texture(TEXTURE, UV + vec2(float(x), float(y)) * 2.0 * TEXTURE_PIXEL_SIZE);
		}
	}
	COLOR = soma / 25.0;
}
