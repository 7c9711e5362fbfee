/*
 * Counts seconds of focused play time in a static timer that drops back to zero whenever the app
 * loses focus.
 */
using UnityEngine;

public class EngagementTracker : MonoBehaviour
{
    public static float engagementTimer = 0;
    public static float timeout = 0;
    public void Update()
    {
        if (Application.isFocused)
        {
            engagementTimer += Time.deltaTime;
            timeout = 60f;
        }
        else
        {
            if(engagementTimer != 0)
            {
                engagementTimer = 0;
            }
        }
    }
}
