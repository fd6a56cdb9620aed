// Water plane under the land (TerrainBuilder.BuildWater). The plane is centred on the map and
// reaches 80 tiles past it; map_size (tiles) lets the map's own water read lighter than the
// open sea around it.
shader_type spatial;

uniform vec2 map_size = vec2(96.0, 56.0);

varying vec3 world_pos;

void vertex() {
	world_pos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
	vec2 p = world_pos.xz / map_size;
	float inside = step(0.0, p.x) * step(p.x, 1.0) * step(0.0, p.y) * step(p.y, 1.0);
	// Palette.Water0 outside, Palette.Water1 over the map.
	ALBEDO = mix(vec3(0.027, 0.051, 0.078), vec3(0.051, 0.102, 0.149), inside);
	ROUGHNESS = 0.25;
}
