using UnityEngine;
using UnityEngine.UIElements;

public class DimmerOverlay : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {        
    }
}
