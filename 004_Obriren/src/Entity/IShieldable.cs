namespace Obriren.Entity
{
    public interface IShieldable
    {
        /// <summary>
        /// Adds a shield of the amount that lasts for the duration in seconds.
        /// </summary>
        void AddShield(float amount, float duration);

        float GetTotalShield();
    }
}
