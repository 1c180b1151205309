namespace Obriren
{
	/// <summary>
	/// A champion's skills by the key that uses them, in the order of the room's skill icons
	/// (attack, right-button skill, shift skill, ultimate, dash); the name is part of video paths
	/// and localization keys.
	/// </summary>
	public enum SkillType
	{
		Mouse_L,
		Mouse_R,
		Shift_L,
		R,
		Space,
	}
}
