/*
 * Whenever something enters or leaves this object's trigger, recomputes the closest point of every
 * collider overlapping its sphere collider in world space. Those points are written into the
 * scene's RuntimeSceneComponent obstruction list, which is found by polling until one exists.
 */
using Battlehub.RTHandles;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class ObstructionList : MonoBehaviour
{
    public Dictionary<GameObject, Vector3> obstructions = new Dictionary<GameObject, Vector3>();

    private RuntimeSceneComponent RTC;

    public void Start()
    {
        SetRTC();
    }

    /// <summary>
    /// Retries after each yield until a RuntimeSceneComponent exists, because RefreshObstructions
    /// writes into RTC.
    /// </summary>
    private async void SetRTC()
    {
        var RTCS = FindObjectOfType<RuntimeSceneComponent>();
        if (RTCS == null)
        {
            await Task.Yield();
            SetRTC();
            return;
        }
        RTC = RTCS;
    }


    private void OnTriggerEnter(Collider other)
    {
        RefreshObstructions();
    }

    private void OnTriggerExit(Collider collision)
    {
        RefreshObstructions();
    }

    private void RefreshObstructions()
    {
        var sphere = GetComponent<SphereCollider>();

        var center = transform.TransformPoint(sphere.center);
        var results = Physics.OverlapSphere(center, sphere.radius);
        RTC.obstructions.Clear();
        foreach (var nextResult in results)
        {
            RTC.obstructions.Add(nextResult.ClosestPoint(center));
        }
    }

    public List<Vector3> GetObstructions()
    {
        return new List<Vector3>(obstructions.Values);
    }
}
