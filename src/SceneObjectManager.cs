using System.Collections.Generic;
using System;
using UnityEngine;
using Battlehub.RTHandles;

/// <summary>
/// Keeps several parallel maps of each placed item, keyed by Guid, GameObject and collectible;
/// adding or removing an item has to update all of them together or lookups fall out of step.
/// </summary>
public class SceneObjectManager : MonoBehaviour
{
    // Dictionary to store all the collectibleDtos and their assets in the scene
    public Dictionary<CollectibleDto, Dictionary<int, Guid>> objectsByDto = new Dictionary<CollectibleDto, Dictionary<int, Guid>>();
    public Dictionary<Guid, CollectibleDto> objectDtos = new Dictionary<Guid, CollectibleDto>();

    public Dictionary<Guid, GameObject> sceneObjects= new Dictionary<Guid, GameObject>(); // Dictionary to store all the objects in the scene
    public Dictionary<GameObject, Guid> objectIds = new Dictionary<GameObject, Guid>(); // Dictionary to get each item's ID
    public Dictionary<Guid, string> ids_names = new Dictionary<Guid, string>(); // Dictionary to store objects' names
    public Dictionary<Guid, int> id_index = new Dictionary<Guid, int>(); // Dictionary to store objects' indices

    // Reference to the scaling so that we can update it to the current collectible's
    public ScaleHandle scaling;
    public GameObject placeholder;

    internal int getItemCount(CollectibleDto itemData)
    {
        if (!objectsByDto.ContainsKey(itemData)) { return 0; }
        return objectsByDto[itemData].Count;
    }

    internal Guid GetIdByObject(GameObject gameObject)
    {
        if (gameObject == null || !objectIds.ContainsKey(gameObject)) return Guid.Empty;

        return objectIds[gameObject];
    }

    internal void RemoveItem(Guid accessoryId)
    {
        if (!sceneObjects.ContainsKey(accessoryId))
        {
            Debug.LogWarning("Object not in records: " + accessoryId);
            return;
        }

        // Delete the object and clean up
        objectIds.Remove(sceneObjects[accessoryId]);
        Destroy(sceneObjects[accessoryId]);
        sceneObjects.Remove(accessoryId);
        
        // Remove from dict
        objectsByDto[objectDtos[accessoryId]].Remove(id_index[accessoryId]);
        objectDtos.Remove(accessoryId);
        id_index.Remove(accessoryId);
    }

    public GameObject GetItemById(Guid id)
    {
        if (!sceneObjects.ContainsKey(id)) { return null; }
        return sceneObjects[id];
    }

    
    public CollectibleDto GetDtoByItemId(Guid id)
    {
        if (!objectDtos.ContainsKey(id)) { return null; }
        return objectDtos[id];
    }

    public string GetItemNameById(Guid id)
    {
        if (!ids_names.ContainsKey(id)) { return null; }
        return ids_names[id];

    }

    public Guid GetIdByDto(CollectibleDto dto, int index=0)
    {
        if(!objectsByDto.ContainsKey(dto) || !objectsByDto[dto].ContainsKey(index)) return Guid.Empty;
        return objectsByDto[dto][index];
    }


    // Function to place the loaded item in the scene at the placeholder's position
    internal Guid PlaceLoadedItem(GameObject item, CollectibleDto itemData, GameObject placeholderInstance)
    {
        item.transform.position = TargetMove.AdjustPositionForFit(item, placeholderInstance.transform.position);

        Guid id = AddItemToScene(item, itemData);
        // The scale is set after registering, so a newly loaded item always begins at the
        // collectible's minimum scale.
        item.transform.localScale = new Vector3(itemData.minScale, itemData.minScale, itemData.minScale);
        return id;
    }

    public Guid AddItemToScene(GameObject item, CollectibleDto itemData, int index = -1)
    {
        // Create an ID for the object and store it in the dictionary
        Guid id = Guid.NewGuid();

        // Add object to the dictionary
        objectDtos[id] = itemData; // Container dictionary for the id and Dto
        sceneObjects[id] = item; // Container dictionary for the id and game object
        if (!objectsByDto.ContainsKey(itemData))
        {
            objectsByDto.Add(itemData, new Dictionary<int, Guid>()); // Container dictionary for for the Dto and a dictionary of the id and object index
        }
        // A missing or taken index falls back to the lowest free slot, so with slots 0, 1 and 3 in
        // use the new item gets 2.
        if (index < 0 || objectsByDto[itemData].ContainsKey(index)) // if the provided index is -1 or the index is already in the id, we'll just use the earliest available index
        {
            int i;
            for (i = 0; objectsByDto[itemData].ContainsKey(i); i++) ;
            index = i;
        }
        // Uses Add rather than the indexer, so if two items ever ended up at the same slot for a
        // collectible this would throw.
        objectsByDto[itemData].Add(index, id); // Add the next index for the dto, to the object id
        id_index[id] = index; // Track the next index for the object id

        // Ensure the created ID can be used to get the gameObject by ID and vice versa
        objectIds.Add(item, id);
        if (!ids_names.ContainsKey(id))
        {
            // The default name is the collectible title, a colon and the slot, such as "Chair:2".
            ids_names.Add(id, $"{itemData.title}:{id_index[id]}");
        }

        return id;
    }

    internal GameObject SetPlaceholder()
    {
        //Instantiate the accessory placeholder
        GameObject placeholderInstance = Instantiate(placeholder);
        placeholderInstance.transform.position = GetClosestSpawnLocation(placeholder);
        return placeholderInstance;
    }

    // Clear all objects in the scene
    public void ClearSceneObjects()
    {
        // Objects already destroyed elsewhere compare equal to null in Unity, so they are skipped
        // rather than destroyed again.
        foreach (GameObject obj in sceneObjects.Values)
        {
            if (obj) Destroy(obj);
        }
        sceneObjects.Clear();
        objectDtos.Clear();
        objectsByDto.Clear();
        objectIds.Clear();
        ids_names.Clear();
        id_index.Clear();
    }

    // Get a spawn position in front of the user's view, on top of the ground.
    public Vector3 GetClosestSpawnLocation(GameObject obj)
    {
        Vector3 spawnPosition;

        
        // Aims at whatever the main camera is looking at; if nothing is hit, the spot is 5 units
        // ahead along the view direction.
        if (Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out RaycastHit raycastHit)) {

            spawnPosition = raycastHit.point;
        }
        else
        {
            spawnPosition = Camera.main.transform.position + Camera.main.transform.forward * 5f; // 5 units in front of the camera
        }

        // A second ray cast straight down from that spot drops it onto the surface below; if
        // nothing lies below, the point stays where it is.
        if (Physics.Raycast(spawnPosition, Vector3.down, out raycastHit))
        {

            spawnPosition = raycastHit.point;
        }

        return TargetMove.AdjustPositionForFit(obj, spawnPosition);
    }
    #region SAVING

    // Collect the scene's objects, grouped by collectible, for saving
    public List<SceneAssetDto> GetSceneObjects()
    {
        List<SceneAssetDto> sceneObjects = new List<SceneAssetDto>();

        foreach (var dto_data in objectsByDto){
            // A collectible whose items were all removed has no saved entry.
            if (dto_data.Value.Values.Count == 0) continue;
            SceneAssetDto assetDto = SceneAssetDto.FromCollectible(dto_data.Key);
            List<TinyAssetMeta> objectMetaList = new List<TinyAssetMeta>();

            foreach (Guid id in dto_data.Value.Values)
            {
                TinyAssetMeta metaData = new TinyAssetMeta();
                GameObject gameObject = this.sceneObjects[id];
                metaData.position = new TinyVector3(gameObject.transform.position);
                metaData.rotation = new TinyVector3(gameObject.transform.eulerAngles);
                // lossyScale is world scale, while UpdateItem writes localScale back, so a saved
                // item with a scaled parent is restored at a different size.
                metaData.scale = new TinyVector3(gameObject.transform.lossyScale);

                var colorContainer = gameObject.transform.GetChild(0).Find("frame-top");
                // The colour is read from the "frame-top" child of the first child; without one,
                // white is saved.
                metaData.color = colorContainer == null ? "#FFFFFF" : "#" + ColorUtility.ToHtmlStringRGB(colorContainer.GetComponent<Renderer>().material.color);

                if (ids_names.ContainsKey(id)) metaData.name = ids_names[id];


                objectMetaList.Add(metaData);
            }
            assetDto.metaData = objectMetaList;
            sceneObjects.Add(assetDto);
        }
        

        return sceneObjects;
    }


    public SceneAssetDto getSavedAsset(Guid id, int index, SceneDetailsDto sceneDto)
    {

        // Finds the saved group for this item's collectible that holds enough entries for the
        // slot, so restoring depends on the saved list order matching the slots.
        SceneAssetDto savedObject = sceneDto.collectiblesList.Find(item => item.collectibleDto != null && item.collectibleDto.Equals(objectDtos[id]) && item.metaData.Count > index);

        return savedObject;
    }

    /// <summary>
    /// Resets the Object's tranform back to its tranform as stored in the scene dto
    /// </summary>
    /// <param name="id"></param>
    /// <param name="sceneDto"></param>
    public void resetSceneAsset(Guid id, SceneDetailsDto sceneDto)
    {
        int index = id_index[id];
        SceneAssetDto savedObject = getSavedAsset(id, index, sceneDto);
        if (savedObject == null)
        {
            Debug.LogWarning("Could not find object");
            return;
        }
        // The slot number is used directly as the position in the saved list; a save renumbers
        // the slots to match it.
        UpdateItem(id, savedObject.metaData[index]);
    }

    /// <summary>
    /// Numbers each collectible's items in the order GetSceneObjects saved them, so that after a
    /// save the slot is again the position in the saved list that resetSceneAsset reads.
    /// </summary>
    internal void NumberSlotsAsSaved()
    {
        foreach (var slots in objectsByDto.Values)
        {
            var ids = new List<Guid>(slots.Values);
            slots.Clear();
            for (int i = 0; i < ids.Count; i++)
            {
                slots.Add(i, ids[i]);
                id_index[ids[i]] = i;
            }
        }
    }

    #endregion
    internal void setScaling(Guid id)
    {
        setScaling(objectDtos[id]);
    }

    internal void setScaling(CollectibleDto dto)
    {
        scaling.MinScale = new Vector3(dto.minScale, dto.minScale, dto.minScale);
        scaling.MaxScale = new Vector3(dto.maxScale, dto.maxScale, dto.maxScale);
    }

    internal void SetItemName(Guid itemId, string name)
    {
        ids_names[itemId] = name;
    }

    public void UpdateItem(Guid itemId, TinyAssetMeta metaData)
    {
        var gameObject = sceneObjects[itemId];
        gameObject.transform.position = metaData.position.Expand();
        gameObject.transform.rotation = Quaternion.Euler(metaData.rotation.Expand());
        gameObject.transform.localScale = metaData.scale.Expand();


        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
        {
            if (renderer.tag == "Paintable")
            {
                // If the string cannot be parsed, TryParseHtmlString leaves the colour as default
                // (clear black), and that is still applied.
                ColorUtility.TryParseHtmlString(metaData.color, out Color myColor);
                Debug.Log(metaData.color);
                Debug.Log(myColor);
                renderer.material.color = myColor;
            }

        }

        if (!ids_names.ContainsKey(itemId))
        {
            ids_names.Add(itemId, metaData.name);
        }
        // Overwrites the name even when it was just added, so a saved name always replaces the
        // default.
        ids_names[itemId] = metaData.name;
    }

    public void PruneItemList(List<Guid> itemWhitelist)
    {
        // The keys are copied first because RemoveItem changes sceneObjects during the loop.
        var deleteKeys = new List<Guid>(sceneObjects.Keys);

        for (int i = 0; i < deleteKeys.Count; i++)
        {
            if (!itemWhitelist.Contains(deleteKeys[i]))
            {
                RemoveItem(deleteKeys[i]);
            }
        }
    }

    public bool sceneObjectExists(Guid id)
    {
        return sceneObjects.ContainsKey(id);
    }

    public bool sceneObjectExists(GameObject obj)
    {
        // Searches every value, so the cost grows with the number of items; objectIds gives the
        // same answer with a single lookup.
        return sceneObjects.ContainsValue(obj);
    }


}
