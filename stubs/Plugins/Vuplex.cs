// Stand-in for the Vuplex 3D WebView plug-in (Vuplex.WebView): CanvasWebViewPrefab and its web view.
// No browser renders here: the web view keeps the URL or HTML it was given (Url, Html) so the device
// can show it, and raises UrlChanged when a URL is loaded and the page-load task on the next frame.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public enum DragMode
    {
        DragToScroll,
        DragWithinPage,
        Disabled
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public class UrlChangedEventArgs : EventArgs
    {
        public UrlChangedEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public class WebView
    {
        private TaskCompletionSource<bool> m_pageLoad = new TaskCompletionSource<bool>();
        private int m_loadNumber;

        public event EventHandler<UrlChangedEventArgs> UrlChanged;
        public event EventHandler<EventArgs<string>> MessageEmitted;

        public List<string> PageLoadScripts { get; } = new List<string>();
        public string Url { get; private set; }
        public string Html { get; private set; }
        public bool IsLoading { get; private set; }

        public void LoadUrl(string url)
        {
            Url = url;
            Html = null;
            StartLoad();
            if (UrlChanged != null)
            {
                UrlChanged(this, new UrlChangedEventArgs(url));
            }
        }

        public void LoadHtml(string html)
        {
            Url = null;
            Html = html;
            StartLoad();
        }

        public void StopLoad()
        {
            IsLoading = false;
            m_loadNumber++;
        }

        // Completes when the load in progress (or the next one) finishes.
        public Task WaitForNextPageLoadToFinish()
        {
            return m_pageLoad.Task;
        }

        private void StartLoad()
        {
            IsLoading = true;
            int loadNumber = ++m_loadNumber;
            PlayerLoop.Post(() =>
            {
                if (loadNumber != m_loadNumber)
                {
                    return;
                }
                IsLoading = false;
                TaskCompletionSource<bool> finished = m_pageLoad;
                m_pageLoad = new TaskCompletionSource<bool>();
                finished.SetResult(true);
            });
        }
    }

    public class CanvasWebViewPrefab : MonoBehaviour
    {
        public WebView WebView { get; private set; }
        public DragMode DragMode { get; set; }
        public float PixelDensity { get; set; } = 1f;
        public float Resolution { get; set; } = 1f;

        public static CanvasWebViewPrefab Instantiate()
        {
            GameObject gameObject = new GameObject("CanvasWebViewPrefab", typeof(RectTransform));
            CanvasWebViewPrefab prefab = gameObject.AddComponent<CanvasWebViewPrefab>();
            prefab.WebView = new WebView();
            return prefab;
        }

        public Task WaitUntilInitialized()
        {
            return Task.CompletedTask;
        }

        public void Destroy()
        {
            Destroy(gameObject);
        }
    }
}
