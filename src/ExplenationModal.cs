/*
 * Shows a modal with a title, description and background image. Callers reach the single instance
 * through Instance() and fill it with Configure, which activates the object before writing to the
 * elements that OnEnable looks up.
 */
using UnityEngine;
using UnityEngine.UIElements;
public class ExplenationModal : ModalUI
{
    private static ExplenationModal explenationModal;
    Label title;
    Label description;
    VisualElement image;
    public void Start()
    {
        explenationModal = this;
        GetComponent<UIDocument>().sortingOrder = 3;
        this.gameObject.SetActive(false);
    }

    public override void OnEnable(){
        base.OnEnable();
        var rootVisualElement = GetComponent<UIDocument>().rootVisualElement;
        title = rootVisualElement.Q<Label>(name: "Title");
        description = rootVisualElement.Q<Label>(name: "Description");
        image = rootVisualElement.Q<VisualElement>(name: "Image");
    }
    public static ExplenationModal Instance()
    {
        if (explenationModal== null)
        {
            // If Start has not stored the instance, this searches all loaded objects, including
            // inactive ones, and takes the first match.
            explenationModal=Resources.FindObjectsOfTypeAll(typeof(ExplenationModal))[0] as ExplenationModal;
        }
        return explenationModal;

    }

    public void Configure(string titleValue, string descriptionValue, Texture2D imageValue)
    {
        // Activating first runs OnEnable, which fills the label and image fields before they are
        // written.
        if(!gameObject.activeSelf)
            gameObject.SetActive(true);
        title.text = titleValue;
        description.text = descriptionValue;
        image.style.backgroundImage = imageValue;
    }
    
}
