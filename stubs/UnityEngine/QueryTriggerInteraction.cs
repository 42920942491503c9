// Stand-in for the engine's QueryTriggerInteraction: whether a query hits trigger colliders.
namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal, Ignore, Collide
}
