using UnityEngine;
using UnityEngine.UIElements;

public class TextResize : MonoBehaviour
{
    public static Vector2 lastWindowSize;
    public static float lastRatio;



    /// <summary>
    /// Multiply current visual element font size by the last calculated ratio, i.e.
    /// the difference in window size, to resize all text.
    /// </summary>
    public static void resize(VisualElement elem)
    {
        // Scales from the resolved size, so calling twice on the same element compounds the ratio.
        elem.style.fontSize = new StyleLength(new Length(elem.resolvedStyle.fontSize * lastRatio));
    }


    /// <summary>
    /// Take the current screen size, then calculate ratio. If either x or y
    /// exceed a 16:9 ratio of x/9 16:y/9, override x or y where ever greater, repectively.
    /// as per a 'letterboxing' method of shrinking windows.
    /// </summary>
    public static void CalculateNewWindowSize()
    {
        // Fits the window into 16:9; a 1600x1200 window becomes 1600x900.
        Vector2 newWindowSize = new Vector2(Screen.width, Screen.height);

        float minHeightMatchStandardRatio = newWindowSize.x/16*9;
        float minWidthMatchStandardRatio = newWindowSize.y/9*16;

        // Narrower than 16:9: height is cut to width*9/16.
        if(newWindowSize.x < minWidthMatchStandardRatio)
        {
            newWindowSize.y = minHeightMatchStandardRatio;
        }
        else if (newWindowSize.y < minHeightMatchStandardRatio)
        {
            newWindowSize.x = minWidthMatchStandardRatio;
        }

        // Ratio of new to previous fitted width; the first call, with no previous width, gives 1.
        lastRatio = lastWindowSize.x == 0 ? 1 : newWindowSize.x/lastWindowSize.x;
        lastWindowSize = newWindowSize;
    }
}
