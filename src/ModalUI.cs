/*
 * Base for modal panels: enabling sets NavHistoryManager's lock and refresh flags and wires each
 * Button with class "modalCloser" to closeModal, which deactivates the GameObject, while disabling
 * clears the lock and asks for a refresh. ready is true only between OnEnable and OnDisable.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class ModalUI : MonoBehaviour 
{

    private Button background;
    private Button closeButton;
    protected bool ready=false;

    public virtual void OnEnable()
    {

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        NavHistoryManager.lockNavButtons = true;
        NavHistoryManager.refreshNavButtons = true;
            
        root.Query(null, "modalCloser").ForEach(elem =>{
            if(elem is Button button){
                button.clicked += closeModal;
            }
        });
        ready=true;

    }
    public virtual void OnDisable()
    {
        ready = false;
        NavHistoryManager.lockNavButtons = false;
        NavHistoryManager.refreshNavButtons = true;
    }

    public virtual void closeModal()
    {
        gameObject.SetActive(false);
    }
}
