// O Susanoo: o modelo na cor chakra, translúcido e mais forte nas bordas (strength pulsa a força);
// aparece de baixo para cima, até appear (0 a 1) da altura height do modelo.
shader_type spatial;
render_mode unshaded, cull_back, blend_mix;

uniform vec4 chakra : source_color = vec4(0.55, 0.25, 1.0, 1.0);
uniform float height = 1.0;
uniform float appear = 0.0;
uniform float strength = 1.0;

varying float altura;

void vertex() {
	altura = (MODEL_MATRIX * vec4(VERTEX, 1.0)).y - MODEL_MATRIX[3].y;
}

void fragment() {
	if (altura > appear * height) discard;
	float borda = 1.0 - abs(dot(normalize(NORMAL), VIEW));
	ALBEDO = chakra.rgb * (0.6 + borda);
	ALPHA = chakra.a * strength * appear * (0.25 + 0.75 * borda);
}
