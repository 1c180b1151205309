/*
 * Declares no members, so implementing it only gives a type the IShieldable type.
 */
namespace Obriren.Entity
{
    public interface IShieldable
    {
    }
}
