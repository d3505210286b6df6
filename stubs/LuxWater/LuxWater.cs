// Stand-in for the LuxWater asset: only the projector renderer component, which draws nothing here.
namespace LuxWater
{
    public class LuxWater_ProjectorRenderer : UnityEngine.Behaviour { }
}
