/*
 * Holds the icon ids for the DPA status indicator: finished with and without errors, off, ETW host
 * not running, and a series of progress-animation frames. All of them are set once, in the static
 * constructor, from the themed icon set.
 */
using DPA.Plugin.resources.DpaCore.ThemedIcons;
using JetBrains.UI.Icons;

namespace JetBrains.DPA.Ide.Core.Presentation
{
  public static class DpaIndicatorRoundImages
  {
    public static readonly IconId[] ourProgressAnimationImages;
    public static readonly IconId ourFinsihedErrorsImage;
    public static readonly IconId ourFinsihedNoErrorsImage;
    public static readonly IconId ourOffImage;
    public static readonly IconId ourEtwHostNotRunningImage;

    /// <summary>
    /// This is the number of progress frames and the length of ourProgressAnimationImages. Each
    /// index from 0 to PHASE_COUNT - 1 needs its own assignment in the static constructor.
    /// </summary>
    public const int PHASE_COUNT = 6;

    static
    DpaIndicatorRoundImages()
    {
      ourFinsihedNoErrorsImage = DpaCoreThemedIcons.DpaSuccess.Id;
      ourFinsihedErrorsImage = DpaCoreThemedIcons.DpaFails.Id;
      ourOffImage = DpaCoreThemedIcons.DpaOff.Id;

      ourProgressAnimationImages = new IconId[PHASE_COUNT];
      ourProgressAnimationImages[0] = DpaCoreThemedIcons.DpaProgress1.Id;
      ourProgressAnimationImages[1] = DpaCoreThemedIcons.DpaProgress2.Id;
      ourProgressAnimationImages[2] = DpaCoreThemedIcons.DpaProgress3.Id;
      ourProgressAnimationImages[3] = DpaCoreThemedIcons.DpaProgress4.Id;
      ourProgressAnimationImages[4] = DpaCoreThemedIcons.DpaProgress5.Id;
      // The last frame is indexed through the constant: with PHASE_COUNT at 6, this is slot 5.
      ourProgressAnimationImages[PHASE_COUNT - 1] = DpaCoreThemedIcons.DpaProgress6.Id;

      ourEtwHostNotRunningImage = DpaCoreThemedIcons.DpaWarning.Id;
    }
  }
}
