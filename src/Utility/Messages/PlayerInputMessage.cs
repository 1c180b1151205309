using UnityEngine;

namespace Obriren.Utility.Messages
{
	/// <summary>
	/// One frame of a player's input as the action handlers receive it through MessageBroker;
	/// ClientId is the client whose input it is.
	/// </summary>
	public struct PlayerInputMessage
	{
		public ulong ClientId;
		public Vector2 Move;
		public bool DashPressed;
		public bool AttackPressed;
		public bool Skill1Pressed;
		public bool Skill2Pressed;
		public bool UltPressed;
	}
}
