/*
 * On each enable with an Opened callback set, invokes it and then sets
 * NavHistoryManager.recordPage; both methods can be overridden.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class TrackedPage : MonoBehaviour
{
    public Opened opened;

    public virtual void OnEnable()
    {
        if (opened == null) return;
        PageOpened();       
    }
    public virtual void PageOpened() {
        opened();
        NavHistoryManager.recordPage = true;
    }
    public delegate void Opened();
}
