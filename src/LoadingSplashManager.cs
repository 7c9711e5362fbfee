/*
 * Shows a loading screen with a spinning element and a rotating set of tips. Update turns the
 * spinner and cycles each tip through a hold, a fade-out, a text swap and a fade-in, while Open
 * and Close only toggle the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class LoadingSplashManager : MonoBehaviour
{
    VisualElement splashRoot;
    VisualElement spinner;
    int rotation = 180;
    public static int ItemsLoading = 0;
    Label loadingText;

    public float textFadeDuration=5;
    float textFadeTimer=0;
    int textIndex = 0;

    public List<string> textOptions = new List<string>(){
        "While a collectible is selected, hold right click, then press left click to place the selected collectible under your cursor.",
        "Loading an asset for the first time will take a little longer than usual",
        "Use number keys 1, 2, 3 to quickly switch between position, rotation, and scale controls"
    };

    private bool fading=true;
    private void OnEnable()
    {
        splashRoot = GetComponent<UIDocument>().rootVisualElement;
        spinner = splashRoot.Q<VisualElement>("Spinner");
         loadingText = splashRoot.Q<Label>(name: "LoadingText");
         loadingText.text = textOptions[0];
         loadingText.style.opacity = 1f;
         textFadeTimer = textFadeDuration;
    }
    public void Update(){
        // The spinner gains one degree each frame, so its speed follows the frame rate.
        spinner.style.rotate = new StyleRotate( new Rotate(Angle.Degrees(spinner.style.rotate.value.angle.ToDegrees() + 1)));
            if(fading){
                textFadeTimer-=Time.deltaTime;
                // The timer counts down from textFadeDuration, and opacity stays at 1 until the
                // last second, then falls to 0. With the default of 5, a tip is fully shown for 4
                // seconds and fades over 1.
                loadingText.style.opacity = Mathf.Min(1,textFadeTimer);
                if (textFadeTimer <= 0){
                    textIndex++;
                    if(textIndex == textOptions.Count){
                        textIndex = 0;
                    }
                    loadingText.text = textOptions[textIndex];
                    Debug.Log(ItemsLoading);
                    fading=false;
                }
            }else{
                textFadeTimer+=Time.deltaTime;
                // Fade-in: the timer climbs from about 0 to 1, so opacity rises over one second,
                // and then the timer resets to start the next hold.
                loadingText.style.opacity = Mathf.Max(0, textFadeTimer);
                if(textFadeTimer >= 1){
                    textFadeTimer = textFadeDuration;
                    fading=true;
                }
            }
            
    }

    public void OpenLoadingSplash(){
        this.gameObject.SetActive(true);
    }
    public void CloseLoadingSplash(){
        this.gameObject.SetActive(false);
    }
}
