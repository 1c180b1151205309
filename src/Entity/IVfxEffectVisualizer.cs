/*
 * Declares no members, so implementing it only gives a type this interface type.
 */
namespace Obriren.Entity
{
    public interface IVfxEffectVisualizer
    {
    }
}
