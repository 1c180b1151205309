// Stand-in for Unity's GraphicsBuffer: the type only (a file names it in a `using static`).
namespace UnityEngine
{
    public sealed class GraphicsBuffer
    {
    }
}
