// Stand-in for the borderless-window plug-in's static API `Window` (global namespace). There is no
// native window here: this keeps the window's state (position, size, limits, maximised, minimised,
// borderless) in plain public static fields that the device can print, and its methods change it;
// Screen.width/height follow the window's size, as in the player.
// Position is from the screen's top-left corner; drags and border resizes move by how far the mouse
// (Input.mousePosition, whose y grows upwards) moved between the press (…Start) and the release (…End).
using UnityEngine;

public sealed class Window
{
    private enum Drag
    {
        None,
        Grab,
        Top,
        Down,
        Left,
        Right,
        DownRight
    }

    // The program's own window (it exists as soon as the program runs).
    public static readonly Window Local = new Window();

    // The window opens at the player's screen size.
    public static int X;
    public static int Y;
    public static int Width = Screen.width;
    public static int Height = Screen.height;
    public static int MinWidth;
    public static int MinHeight;
    public static int MaxWidth;  // 0: no limit
    public static int MaxHeight; // 0: no limit
    public static bool Maximized;
    public static bool Minimized;
    public static bool Borderless;

    private static int s_restoreX, s_restoreY, s_restoreWidth, s_restoreHeight;
    private static Drag s_drag;
    private static Vector3 s_dragStart;

    private Window()
    {
    }

    public static bool IsDoneLoading()
    {
        return Local != null;
    }

    public static bool IsBorderless()
    {
        return Borderless;
    }

    public static void QuickDisableBorders()
    {
        Borderless = true;
    }

    public static bool IsMaximized()
    {
        return Maximized;
    }

    public static void Maximize()
    {
        if (!Maximized)
        {
            s_restoreX = X;
            s_restoreY = Y;
            s_restoreWidth = Width;
            s_restoreHeight = Height;
        }
        Maximized = true;
        Minimized = false;
        X = 0;
        Y = 0;
        Resize(Screen.currentResolution.width, Screen.currentResolution.height);
    }

    public static void UnMaximize()
    {
        if (!Maximized)
        {
            return;
        }
        Maximized = false;
        SetRect(s_restoreX, s_restoreY, s_restoreWidth, s_restoreHeight);
    }

    public static void Minimize()
    {
        Minimized = true;
    }

    public static void Exit()
    {
        Application.Quit();
    }

    public static void SetMinWidth(int width)
    {
        MinWidth = width;
    }

    public static void SetMinHeight(int height)
    {
        MinHeight = height;
    }

    public static void SetMaxWidth(int width)
    {
        MaxWidth = width;
    }

    public static void SetMaxHeight(int height)
    {
        MaxHeight = height;
    }

    public static void SetPosition(Vector2 position)
    {
        X = (int)position.x;
        Y = (int)position.y;
    }

    // The size is kept within the limits, as the system does for a window with a minimum and maximum size.
    public static void SetSize(int width, int height)
    {
        Resize(Clamp(width, MinWidth, MaxWidth), Clamp(height, MinHeight, MaxHeight));
    }

    public static void SetRect(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        SetSize(width, height);
    }

    public static void GrabStart() { Start(Drag.Grab); }
    public static void GrabEnd() { End(Drag.Grab); }
    public static void ResizeTopStart() { Start(Drag.Top); }
    public static void ResizeTopEnd() { End(Drag.Top); }
    public static void ResizeDownStart() { Start(Drag.Down); }
    public static void ResizeDownEnd() { End(Drag.Down); }
    public static void ResizeLeftStart() { Start(Drag.Left); }
    public static void ResizeLeftEnd() { End(Drag.Left); }
    public static void ResizeRightStart() { Start(Drag.Right); }
    public static void ResizeRightEnd() { End(Drag.Right); }
    public static void ResizeDownRightStart() { Start(Drag.DownRight); }
    public static void ResizeDownRightEnd() { End(Drag.DownRight); }

    private static void Start(Drag drag)
    {
        s_drag = drag;
        s_dragStart = Input.mousePosition;
    }

    private static void End(Drag drag)
    {
        if (s_drag != drag)
        {
            return;
        }
        s_drag = Drag.None;
        int dx = (int)(Input.mousePosition.x - s_dragStart.x);
        int dy = (int)(s_dragStart.y - Input.mousePosition.y);
        int right = X + Width;
        int bottom = Y + Height;
        switch (drag)
        {
            case Drag.Grab:
                SetPosition(new Vector2(X + dx, Y + dy));
                break;
            case Drag.Top:
                SetSize(Width, Height - dy);
                Y = bottom - Height;
                break;
            case Drag.Down:
                SetSize(Width, Height + dy);
                break;
            case Drag.Left:
                SetSize(Width - dx, Height);
                X = right - Width;
                break;
            case Drag.Right:
                SetSize(Width + dx, Height);
                break;
            case Drag.DownRight:
                SetSize(Width + dx, Height + dy);
                break;
        }
    }

    private static void Resize(int width, int height)
    {
        Width = width;
        Height = height;
        Screen.width = width;
        Screen.height = height;
    }

    private static int Clamp(int value, int min, int max)
    {
        if (max > 0 && value > max)
        {
            value = max;
        }
        return value < min ? min : value;
    }
}
