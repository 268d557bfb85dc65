// Simulação de daltonismo sobre a tela inteira (GraphicsManager): tipo 1 protanopia, 2 deuteranopia, 3
// tritanopia; 0 deixa a cor como está.
shader_type canvas_item;

uniform sampler2D screen_tex : hint_screen_texture, filter_linear;
uniform int tipo = 0;

void fragment() {
	vec3 c = texture(screen_tex, SCREEN_UV).rgb;
	if (tipo == 1)
		c = vec3(dot(c, vec3(0.567, 0.433, 0.0)), dot(c, vec3(0.558, 0.442, 0.0)), dot(c, vec3(0.0, 0.242, 0.758)));
	else if (tipo == 2)
		c = vec3(dot(c, vec3(0.625, 0.375, 0.0)), dot(c, vec3(0.7, 0.3, 0.0)), dot(c, vec3(0.0, 0.3, 0.7)));
	else if (tipo == 3)
		c = vec3(dot(c, vec3(0.95, 0.05, 0.0)), dot(c, vec3(0.0, 0.433, 0.567)), dot(c, vec3(0.0, 0.475, 0.525)));
	COLOR = vec4(c, 1.0);
}
