/*
 * Connects the custom title bar's close, minimize, maximize, drag and resize controls to the
 * native Window calls. Each drag or resize control passes true on press and false on release, and
 * a matching flag records which operation is running so FocusLost can end them all. Start turns
 * off the window borders, and each finished resize or maximize change pushes the new size back
 * through UpdateWindowSize.
 */
using System.Threading.Tasks;
using UnityEngine;


public class WindowButtons : MonoBehaviour
{
    private NavBarUI navBar;
    public NavHistoryManager navHistoryManager;
    /// <summary>
    /// One flag per operation; several can be true at once if presses overlap, and FocusLost ends
    /// each of them.
    /// </summary>
    private bool grab = false, top = false, left = false, right = false, bottom = false, diag = false;
    void Awake()
    {
        navBar = GetComponent<NavBarUI>();
        navBar.closeButtonClicked = Window.Exit;
        navBar.minimizeButtonClicked = Window.Minimize;
        navBar.maximizeButtonClicked = ToggleMaximize;
        navBar.dragBarClicked = GrabWindow;
        navBar.cornerResizeClicked = ResizeWindowBottomRight;
        navBar.topResizeClicked = ResizeWindowTop;
        navBar.bottomResizeClicked = ResizeWindowBottom;
        navBar.leftResizeClicked = ResizeWindowLeft;
        navBar.rightResizeClicked = ResizeWIndowRight;
        navBar.focusLost = FocusLost;
    }

    /// <summary>
    /// Ends every operation still marked as running, then clears all flags, so no drag or resize
    /// continues after the window loses focus.
    /// </summary>
    private void FocusLost()
    {
        if(grab) Window.GrabEnd();
        if(top) Window.ResizeTopEnd();
        if(bottom) Window.ResizeDownEnd();
        if(left) Window.ResizeLeftEnd();
        if(right) Window.ResizeRightEnd();
        if(diag) Window.ResizeDownRightEnd();
        grab = top = bottom = left = right = diag = false;

    }

    void Start()
    {
        Window.QuickDisableBorders();
    }

    #region Relay functions
    private void GrabWindow(bool isPressed)
    {
        if (isPressed) Window.GrabStart();
        else Window.GrabEnd();
        grab = isPressed;
    }
    /// <summary>
    /// Releasing any edge or corner ends the native resize and then resyncs the window size;
    /// releasing a plain drag skips the resync.
    /// </summary>
    private void ResizeWindowTop(bool isPressed)
    {
        if (isPressed) Window.ResizeTopStart();
        else
        {
            Window.ResizeTopEnd();
            UpdateWindowSize();
        }
        top = isPressed;
    }
    private void ResizeWindowBottom(bool isPressed)
    {
        if (isPressed) Window.ResizeDownStart();
        else
        {
            Window.ResizeDownEnd();
            UpdateWindowSize();
        }
        bottom = isPressed;
    }
    private void ResizeWindowLeft(bool isPressed)
    {
        if (isPressed) Window.ResizeLeftStart();
        else
        {
            Window.ResizeLeftEnd();
            UpdateWindowSize();
        }
        left = isPressed;
    }
    private void ResizeWIndowRight(bool isPressed)
    {
        if (isPressed) Window.ResizeRightStart();
        else
        {
            Window.ResizeRightEnd();
            UpdateWindowSize();
        }
        right = isPressed;
    }
    private void ResizeWindowBottomRight(bool isPressed)
    {
        if (isPressed) Window.ResizeDownRightStart();
        else
        {
            Window.ResizeDownRightEnd();
            UpdateWindowSize();
        }
        diag = isPressed;

    }
    #endregion
    private void SetResolution(int x, int y)
    {
        Window.SetSize(x, y);
    }
    /// <summary>
    /// At the lowest quality level on a monitor larger than maxResolution in both directions, the
    /// button toggles between the two configured sizes. A full-screen window, or one at least as
    /// wide or tall as maxResolution, shrinks to minResolution; otherwise it grows to
    /// maxResolution. In all other cases the button toggles native maximize, restoring
    /// minResolution and the configured start position when un-maximizing.
    /// </summary>
    private void ToggleMaximize()
    {
        if ( QualitySettings.GetQualityLevel() <= 0 && Screen.currentResolution.width > Configurations.maxResolution.x &&
            Screen.currentResolution.height > Configurations.maxResolution.y)
        {
            if (Screen.fullScreen || Screen.width >= 
                Configurations.maxResolution.x || Screen.height >= Configurations.maxResolution.y)
            {
                SetResolution((int)Configurations.minResolution.x, (int)Configurations.minResolution.y);
            } else
            {
                SetResolution((int)Configurations.maxResolution.x, (int)Configurations.maxResolution.y);
            }
            UpdateWindowSize();
            return;
        }

        if (Window.IsMaximized())
        {
            Window.UnMaximize();
            Window.SetSize((int)Configurations.minResolution.x, (int)Configurations.minResolution.y);
            Window.SetPosition(Configurations.instance.winStartPos);
        } else
        {
            Window.Maximize();
        }
        UpdateWindowSize();
    }

    /// <summary>
    /// Flags the navigation history to update, yields once, and then sets the window to Screen's
    /// current width and height.
    /// </summary>
    private async void UpdateWindowSize()
    {
        NavHistoryManager.UpdateWindowSize = true;
        await Task.Yield();
        Window.SetSize(Screen.width, Screen.height);
    }
}
