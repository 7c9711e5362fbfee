/*
 * Sets up the game window once it has finished loading, and separately keeps an object turned to
 * match the main camera.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class Initialize_Example : MonoBehaviour
{
    public int InitialWindowWidth = new();
    public int InitialWindowHeight = new();
    public Vector2 InitialWindowPosition = Vector2.zero;
    public bool UseInitialWindowPosition;
    bool Once = false;
    private void Update()
    {
        if (Window.IsDoneLoading() && !Once)
        {
            Window.SetMinHeight((int)Configurations.minResolution.y);
            Window.SetMinWidth((int)Configurations.minResolution.x);
            Configurations.instance.winStartPos = InitialWindowPosition;
            // A bordered window only gets its borders removed here and Once stays false, so the
            // rect is applied on a later frame once it reports borderless.
            if (Window.IsBorderless())
            {
                if (UseInitialWindowPosition)
                {
                    Window.SetRect((int)InitialWindowPosition.x, (int)InitialWindowPosition.y, InitialWindowWidth, InitialWindowHeight);
                    Once = true;
                }
                else
                {
                    // Centres the window: a 1920 by 1080 screen and a 1232 by 720 window give
                    // position 344, 180.
                    Window.SetRect(Screen.currentResolution.width / 2 - InitialWindowWidth / 2, Screen.currentResolution.height / 2 - InitialWindowHeight / 2, InitialWindowWidth, InitialWindowHeight);
                    Once = true;
                }
            }
            else
            {
                Window.QuickDisableBorders();
            }
        }
    }
}

public class MatchCameraRotation : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // Copies the main camera's rotation every frame so this object keeps the same orientation
        // as the camera.
        transform.rotation = Camera.main.transform.rotation;
    }
}
