using UnityEngine;

namespace GreydwarfSorter.Pieces;

/// <summary>
/// Raises every direct child of this object by a fixed offset each frame.
/// </summary>
public class LiftSegments : MonoBehaviour
{
  /// <summary>
  /// The position is set absolutely each frame, so children move up 0.3 per frame unless something
  /// else resets them first.
  /// </summary>
  private const float Lift = 0.3f;

  private void LateUpdate()
  {
    foreach (Transform part in this.transform)
    {
      part.position += Vector3.up * LiftSegments.Lift;
    }
  }
}
