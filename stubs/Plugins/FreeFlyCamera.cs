// Stand-in for the FreeFlyCamera asset: the fly-camera component that ToolbarFunctions references.
using UnityEngine;

public class FreeFlyCamera : MonoBehaviour
{
}
