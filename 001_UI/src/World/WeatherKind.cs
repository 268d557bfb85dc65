namespace EvneVik.World;

/// <summary>Tempo do mapa; o número é o que o servidor manda no clima fixo (255 = automático).</summary>
public enum WeatherKind { Clear, Cloudy, Rain, Storm, Snow, Blizzard, Fog, Sakura, Leaves, Embers }
