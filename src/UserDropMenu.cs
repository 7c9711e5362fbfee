/*
 * Runs a hover-driven user dropdown. Mouse-over opens the foldout, marks hover and refills the
 * timer from holdOpen. Mouse-out only clears hover, and Update counts the timer down while the
 * pointer is outside, closing the foldout once it runs out. Edit profile and logout close the menu
 * before invoking their public delegates, and settings activates the settings modal.
 */
using Sentry;
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class UserDropMenu : MonoBehaviour
{
    private Button EditProfileButton;
    private Button settingsButton;
    private Button LogoutButton;
    private Label usernameDisplay;

    private Foldout dropMenu;

    public delegate void ButtonClicked();
    public ButtonClicked editProfileClicked;
    public ButtonClicked logoutClicked;
    /// <summary>
    /// Grace period in seconds that is copied into timer on each hover, so the menu stays open that
    /// long after the pointer leaves.
    /// </summary>
    public float holdOpen = .2f;
    public float timer = .2f;
    public SettingsModal settingsModal;

    public bool hover = false;


    public void OnEnable()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        // The label is found through UserCard and then DropMenu; a null or empty username is shown
        // as "No User".
        usernameDisplay = root.Q<Foldout>("UserCard").Q<Foldout>("DropMenu").Q<Label>();
        usernameDisplay.text = NetworkManager.Instance().currentUser.username;
        dropMenu = root.Q<Foldout>("DropMenu");

        if (usernameDisplay.text == null || "".Equals(usernameDisplay.text))
        {
            usernameDisplay.text = "No User";
        }


        EditProfileButton = root.Q<Button>("UserDrop_EditProfile");
        LogoutButton = root.Q<Button>("UserDrop_LogoutButton");
        settingsButton = root.Q<Button>("UserDrop_SettingsButton");
        // Registered for the trickle-down phase, so the events are caught on their way to the
        // foldout's child elements as well.
        dropMenu.RegisterCallback<MouseOverEvent>(OpenMenu, TrickleDown.TrickleDown);
        dropMenu.RegisterCallback<MouseOutEvent>(CloseMenu, TrickleDown.TrickleDown);
        EditProfileButton.clicked += CallEditProfileClicked;
        LogoutButton.clicked += CallLogoutClicked;
        settingsButton.clicked += SettingsClicked;
    }



    public void Update()
    {
        // With holdOpen at 0.2 and 60 frames per second, about 12 frames pass after mouse-out
        // before the menu closes. Once the timer reaches zero, the foldout is set closed on every
        // frame while hover stays false.
        if (!hover && timer > 0)
        {
            timer -= Time.deltaTime;
            return;
        }
        if (!hover)
        {
            dropMenu.SetValueWithoutNotify(false);
        }
    }


    private void SettingsClicked()
    {
        settingsModal.gameObject.SetActive(true);
    }

    private void OpenMenu(MouseOverEvent evt)
    {
        // Changes the foldout state without raising a value-change event.
        dropMenu.SetValueWithoutNotify(true);
        timer = holdOpen;
        hover = true;
    }

    private void CloseMenu(MouseOutEvent evt)
    {
        hover = false;
    }

    private void CallLogoutClicked()
    {
        dropMenu.SetValueWithoutNotify(false);
        // logoutClicked must have a subscriber; invoking a null delegate throws
        // NullReferenceException.
        logoutClicked.Invoke();
    }

    private void CallEditProfileClicked()
    {
        dropMenu.SetValueWithoutNotify(false);
        editProfileClicked.Invoke();
    }
}
