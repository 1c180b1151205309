namespace Obriren
{
	/// <summary>
	/// The action maps of the input asset that InputManager switches between, by name.
	/// </summary>
	public enum InputDefaultMap
	{
		Player,
		UI,
	}
}
