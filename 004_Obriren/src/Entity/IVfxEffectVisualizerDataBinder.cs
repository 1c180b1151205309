namespace Obriren.Entity
{
    public interface IVfxEffectVisualizerDataBinder<T>
    {
        void Bind(T data);
    }
}
