namespace EvneVik.Game;

/// <summary>Como uma unidade chega à visão: já parada, andando (o pacote traz o passo) ou surgindo.</summary>
public enum TipoDeUnidade { Parado, Andando, Surgindo }
