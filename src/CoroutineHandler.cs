/*
 * Downloads images by URL through coroutines and scales textures down to fit within 1600 pixels.
 * ImageCoroutine starts ImageRequest, which sends the web request and passes it to a callback that
 * either logs the failure or stores the texture in the caller's cache under its URL and then calls
 * OnSuccess. The static _instance, set in Awake, gives other code a running MonoBehaviour to start
 * coroutines on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;

public class CoroutineHandler : MonoBehaviour
{
    public static CoroutineHandler _instance;
    public void Awake()
    {
        // Each Awake overwrites the reference, so the last instance to wake is the one used.
        _instance = this;
    }

    public void ImageCoroutine(string url, Dictionary<string,Texture2D> imagecache, Action<Texture2D> OnSuccess)
    {
        
        // On an error only the log runs, so OnSuccess is not called and the cache is left
        // unchanged for that URL.
        StartCoroutine(ImageRequest(url, (req) => {
            if (req.isNetworkError || req.isHttpError)
            {
                Debug.Log($"{req.error}: {req.downloadHandler.text}");
            }
            else
            {
                Texture2D texture2D = DownloadHandlerTexture.GetContent(req);

                imagecache[url] = texture2D;
                OnSuccess(texture2D);
            }
        }));

    }

    IEnumerator ImageRequest(string url, Action<UnityWebRequest> callback)
    {
        using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
        {
            yield return req.SendWebRequest();
            // The callback runs inside the using block, so it reads the texture before the request
            // is disposed.
            callback(req);
        }
    }

    public Texture2D Resize(Texture2D texture2D)
    {
        // Capping at 1 means images only shrink: 3200x800 gives min(0.5, 2, 1) = 0.5, so 1600x400,
        // while 800x600 keeps its size.
        float scaleFactor = Mathf.Min(1600f / texture2D.width, 1600f / texture2D.height, 1f);
        float newWidth = texture2D.width * scaleFactor;
        float newHeight = texture2D.height * scaleFactor;

        RenderTexture renderTexture = new RenderTexture((int)newWidth, (int)newHeight, 24);
        RenderTexture.active = renderTexture;
        Graphics.Blit(texture2D, renderTexture);

        Texture2D resizedTexture = new Texture2D((int)newWidth, (int)newHeight);
        resizedTexture.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
        resizedTexture.Apply();
        RenderTexture.active = null;
        renderTexture.Release();
        return resizedTexture;
    }
}
