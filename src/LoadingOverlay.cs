/*
 * Puts loading spinners, static loaders, dimmers and warning overlays into UI Toolkit elements by
 * cloning templates held on one scene instance, reached through static methods. Each added spinner
 * is kept in the static Spinners list, and Update turns every listed spinner by one degree per
 * frame. Static loaders are shown, hidden or removed by looking up a child named "LoadingOverlay".
 * Awake must have set instance before any static Add method runs, since those methods read their
 * templates from it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class LoadingOverlay : MonoBehaviour 
{
    public static List<VisualElement> Spinners = new List<VisualElement>();
    public VisualTreeAsset spinnerTemplate;
    public VisualTreeAsset staticLoaderTemplate;
    public VisualTreeAsset dimmerOverlay;

    public static LoadingOverlay instance;
    public VisualTreeAsset warningOverlay;

    /// <summary>
    /// Keeps the first instance; a later copy destroys its whole GameObject, so static calls keep
    /// using the first one's templates.
    /// </summary>
    public void Awake(){
        if(instance != null){
            Destroy(gameObject);
            return;
        }
        instance = this;
    }


    /// <summary>
    /// Apply a spinner in an element, constantly checked if certain conditions are met, and 
    /// then rotate the new elements by 1 degree
    /// </summary>
    public static void AddSpinner(VisualElement target){
        instance.spinnerTemplate.CloneTree(target);
        Spinners.Add(target.Q("LoadingSpinner"));
    }

    public static void RemoveSpinner(VisualElement target){
        // A null or disabled target returns early, which leaves its spinner in the Spinners list.
        if(target == null || !target.enabledInHierarchy){
            return;
        }
        Spinners.Remove(target.Q("LoadingSpinner"));
        target.Q("LoadingSpinnerOverlay")?.RemoveFromHierarchy();
    }

    public static void AddStaticLoader(VisualElement target){
        var loader = target.Q("LoadingOverlay");
        // Reuses an existing loader by showing it again, and only clones the template when none is
        // found, so repeated calls do not stack loaders.
        if(loader == null){
            instance.staticLoaderTemplate.CloneTree(target);
            return;
        }
        loader.style.display = DisplayStyle.Flex;
    }
    public static void RemoveStaticLoader(VisualElement target){
        target.Q("LoadingOverlay")?.RemoveFromHierarchy();
    }
    public static void HideStaticLoader(VisualElement target){
        var loader = target.Q("LoadingOverlay");
        if(loader != null){
            loader.style.display = DisplayStyle.None;
        }
    }

    public static void AddDimmer(VisualElement target){
        instance.dimmerOverlay.CloneTree(target);
    }
    public static void RemoveDimmer(VisualElement target){
        target.Q("Dimmer")?.RemoveFromHierarchy();
    }
    internal void AddDimmers(VisualElement target)
    {
        // A null name makes the query match on the "dimmerholder" class alone.
        target.Query(null, "dimmerholder").ForEach(AddDimmer);
    }



    // Update is called once per frame 
    public void Update()
    {
        // Iterates over a copy because null entries are removed from Spinners inside the loop.
        foreach(var spinner in new List<VisualElement>(Spinners)){
            if(spinner == null) {
                Spinners.Remove(spinner);
                continue;
            }
            // Adds 1 degree to the current inline rotation, so at 60 frames per second a spinner
            // turns 60 degrees per second.
            spinner.style.rotate = new StyleRotate(new Rotate(
                Angle.Degrees(spinner.style.rotate.value.angle.ToDegrees()+1)
            ));
        }
    }

    /// <summary>
    /// Add a warning overlay to the provided card.
    /// </summary>
    internal static void AddWarningOverlay(TemplateContainer card){
        instance.warningOverlay.CloneTree(card);
    }
}
