namespace EvneVik.Game;

/// <summary>Aba do item na mochila: consumíveis, equipamentos e o resto.</summary>
public enum ItemTab { Items, Equip, Etc }
