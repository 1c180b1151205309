namespace Obriren
{
	/// <summary>
	/// The selectable champions. The index is the "SelectedCharacter" session property and the
	/// animator value; the name is part of resource paths and localization keys.
	/// </summary>
	public enum Character
	{
		WhitePlayer,
		PinkPlayer,
	}
}
