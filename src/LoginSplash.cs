/*
 * On each enable, writes the current network configuration's text and the application version into
 * the splash screen's two labels.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class LoginSplash : MonoBehaviour
{
    public void OnEnable()
    {
        var UI = GetComponent<UIDocument>().rootVisualElement;

        UI.Q<Label>("Environment").text = Configurations.instance.networkConfiguration.ToString();
        UI.Q<Label>("Version").text = Application.version;
    }
}
