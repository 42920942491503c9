/*
 * Tints every renderer material and particle system under this object to m_color in LateUpdate,
 * redoing the work only when the direct child count differs from the count saved after the last
 * pass.
 */
using UnityEngine;

namespace GreydwarfSorter.Pieces;

/// <summary>
/// Recolours all renderers and particle systems below this object to green,
/// reapplying whenever the number of children changes.
/// </summary>
public class RangeTint : MonoBehaviour
{
  public static readonly Color Green = new Color(0.3f, 1f, 0.35f, 1f);

  public Color m_color = Green;
  private int _tinted;

  private void LateUpdate()
  {
    // _tinted starts at 0, so nothing is tinted while the object has no children; adding or
    // removing a child triggers a full repaint.
    if (this.transform.childCount == _tinted)
    {
      return;
    }

    foreach (Renderer renderer in this.GetComponentsInChildren<Renderer>(true))
    {
      foreach (Material material in renderer.materials)
      {
        foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
        {
          if (!material.HasProperty(prop))
          {
            continue;
          }
          Color c = material.GetColor(prop);
          // Tint colours keep each material's own alpha, while emission gets the colour doubled,
          // alpha included.
          material.SetColor(prop, prop == "_EmissionColor" ? this.m_color * 2f : new Color(this.m_color.r, this.m_color.g, this.m_color.b, c.a));
        }
      }
    }

    foreach (ParticleSystem ps in this.GetComponentsInChildren<ParticleSystem>(true))
    {
      ParticleSystem.MainModule main = ps.main;
      main.startColor = this.m_color;
    }

    _tinted = this.transform.childCount;
  }
}
