/*
 * Declares no members; each type argument T makes a distinct interface type.
 */
namespace Obriren.Entity
{
    public interface IVfxEffectVisualizerDataBinder<T>
    {
    }
}
