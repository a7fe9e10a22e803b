/*
 * Holds the quit and pause action bindings that scenes share.
 */
using Microsoft.Xna.Framework.Input;
using Bismuth.Framework.Input;
using Bismuth.Framework;

namespace WarCrawlers.Input
{
  /// <summary>Represents common scene input.</summary>
  public class SceneInput
  {
    public ActionInput Quit { get; set; }
    public ActionInput Pause { get; set; }
  }
}
