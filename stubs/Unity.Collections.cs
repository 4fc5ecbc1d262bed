// Stand-in for Unity's Collections package, part of the Unity engine, which is not rebuilt: only the
// members the game calls.
namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent
    }
}
