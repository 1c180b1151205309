/*
 * Holds a mutable shield amount, set at construction.
 */
namespace Obriren.Entity
{
    public class Shield
    {
        public float Amount;

        public Shield(float amount)
        {
            Amount = amount;
        }
    }
}
