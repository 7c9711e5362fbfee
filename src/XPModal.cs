/*
 * Animates an XP total counting up from zero in a single modal that is reached through the static
 * Instance accessor.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class XPModal : ModalUI
{
    private static XPModal xpModal;

    Label xpValue;
    public float lerpTime = 0;

    public int target = 0;


    public void Start()
    {
        xpModal = this;
        GetComponent<UIDocument>().sortingOrder = 3;
        this.gameObject.SetActive(false);
    }
    public override void OnEnable()
    {
        base.OnEnable();

        var root = GetComponent<UIDocument>().rootVisualElement;

        xpValue = root.Q<Label>("XPValue");

    }




    /// <summary>
    /// Returns the instance recorded in Start, or else the first XPModal that Resources finds,
    /// which includes inactive objects.
    /// </summary>
    public static XPModal Instance()
    {
        if (xpModal == null)
        {
            xpModal = Resources.FindObjectsOfTypeAll<XPModal>()[0];
        }
        return xpModal;
    }

    public void Configure(int xpTotal)
    {
        this.gameObject.SetActive(true);
        target = xpTotal;
        lerpTime = 0;
    }

    public void Update()
    {
        if (lerpTime >= 1)
        {
            return;
        }
        // After a start of 0.005, lerpTime grows by 2% each frame: 0 → 0.005 → 0.0051 …, passing 1
        // after about 270 frames. Mathf.Lerp clamps the overshoot, so the last value shown is
        // target.
        lerpTime += (lerpTime / 50);
        if(lerpTime == 0)
        {
            lerpTime += .005f;
        }
        xpValue.text = string.Format("{0}xp", (int)Mathf.Lerp(0, target, lerpTime));

    }
}
