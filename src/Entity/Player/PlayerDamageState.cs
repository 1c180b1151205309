namespace Obriren.Entity.Player
{
    /// <summary>
    /// How a champion takes damage at the moment, set by animation events. A class with one
    /// instance a state, compared by reference; null means no state was set yet.
    /// </summary>
    public sealed class PlayerDamageState
    {
        public static readonly PlayerDamageState None = new PlayerDamageState();
        public static readonly PlayerDamageState Invincible = new PlayerDamageState();
        public static readonly PlayerDamageState SuperArmor = new PlayerDamageState();
        public static readonly PlayerDamageState Invulnerable = new PlayerDamageState();
        public static readonly PlayerDamageState Normal = None;

        private PlayerDamageState()
        {
        }
    }
}
