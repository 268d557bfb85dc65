// Setas da navegação no chão (WorldScene.DesenharSetas): cada seta é um quadrado com UV de trás (u 0)
// para a frente (u 1); COLOR.r é a fase da seta no caminho (pisca em onda para a frente) e COLOR.a a
// opacidade. O aro do destino vem com UV -1 e pinta a cor do vértice.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix;

void fragment() {
	if (UV.x < 0.0) {
		ALBEDO = COLOR.rgb;
		ALPHA = COLOR.a;
	} else {
		float lado = abs(UV.y - 0.5) * 2.0;
		float k = UV.x + 0.6 * lado;
		if (lado > 0.8 || k < 0.5 || k > 0.9) discard;
		ALBEDO = vec3(0.78, 0.9, 0.1);
		ALPHA = COLOR.a * (0.6 + 0.4 * sin(TIME * 4.0 - COLOR.r * 6.2831853));
	}
}
