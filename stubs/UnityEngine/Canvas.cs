// Stand-in for the engine's UI canvas: a component that, while enabled on an active object, is drawn
// (counted by Graphics at the end of the frame). No layout and no text rendering.
namespace UnityEngine
{
    public class Canvas : Behaviour { }
}
