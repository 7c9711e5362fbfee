/*
 * Drives a UI Toolkit progress bar through asset downloading and then unpacking. OnEnable finds
 * the bar and its title container and hands three callbacks to
 * NetworkManager.StartDownloadTracking: ShowDownloads for download progress, ShowInstall for
 * unpacking and HideBar to hide the bar. The download and install counts and the highest progress
 * seen so far sit in fields shared by these callbacks, so install updates wait until no downloads
 * remain and the bar never moves backwards. The drawn fill is floored at 23 percent while the
 * title shows the true percentage.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

public class DownloadProgress : MonoBehaviour
{
    ProgressBar progress;
    VisualElement progressBarContainer;
    VisualElement totalProgressLabel;

    int downloads;
    float knownDownloadProgress;

    int installs;
    float knownInstallProgress;

    public static void UpdateProgressBar(VisualElement template, float progress, string title)
    {
        ProgressBar progressBar = template.Q<ProgressBar>("DownloadProgress");
        Label titleLabel = template.Q<Label>("ActionTitle");
        VisualElement progressBarContainer = template.Query(null, "unity-progress-bar__title-container").First();

        // Progress is a 0 to 1 fraction; 0.1 gives 10, floored to 23, while 0.5 gives 50 and the
        // title still reads 10% or 50%.
        float actualProgress = Mathf.Max((progress * 100f), 23);

        progressBar.value = actualProgress;

        titleLabel.text = title;


        progressBar.title = ((int)(progress * 100)).ToString() + "%";

        // The title container is widened to match the fill.
        progressBarContainer.style.width = new StyleLength(new Length(actualProgress, LengthUnit.Percent));
    }

    public void OnEnable()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        progress = root.Q<ProgressBar>("DownloadProgress");
        // This is looked up by the bar's name as a plain element, and it is what gets shown and
        // hidden.
        progressBarContainer = root.Q<VisualElement>("DownloadProgress");
        totalProgressLabel = root.Query(null, "unity-progress-bar__title-container").First();

        NetworkManager.StartDownloadTracking(ShowDownloads, ShowInstall, HideBar);


    }

    void HideBar()
    {
        progressBarContainer.style.display = DisplayStyle.None;
        // Install progress restarts from zero for the next run.
        knownInstallProgress = 0;
    }

    void ShowInstall(float installProgress, int remainingInstalls)
    {
        // Install updates are drawn only once no downloads remain; knownDownloadProgress is
        // cleared here so the next download run starts fresh.
        if (downloads == 0)
        {
            knownDownloadProgress = 0;
            installs = remainingInstalls;
            if (installProgress > knownInstallProgress)
            {
                knownInstallProgress = installProgress;
            }

            float actualProgress = Mathf.Max(knownInstallProgress * 100, 23);

            progress.value = actualProgress;

            // When the last install ends the bar is hidden, though the title and width below are
            // still written.
            if (remainingInstalls == 0)
            {
                HideBar();
            }

            progress.title = string.Format("Unpacking Assets {0}%", (int)(knownInstallProgress * 100));

            totalProgressLabel.style.width = new StyleLength(new Length(actualProgress, LengthUnit.Percent));
        }
    }

    void ShowDownloads(float downloadProgress, int remainingDownloads)
    {
        downloads = remainingDownloads;



        // A report of exactly 1 records the count but does not show the bar or change the stored
        // progress.
        if (downloadProgress == 1)
        {
            return;
        }

        progressBarContainer.style.display = DisplayStyle.Flex;



        // Lower reports are ignored: 0.4 then 0.3 keeps 0.4.
        if (downloadProgress > knownDownloadProgress)
        {
            knownDownloadProgress = downloadProgress;
        }

        float actualProgress = Mathf.Max(knownDownloadProgress * 100, 23);

        progress.value = actualProgress;
        // The cast truncates, so 0.456 shows "Updating Assets 45%".
        progress.title = string.Format("Updating Assets {0}%", (int)(knownDownloadProgress * 100));

        totalProgressLabel.style.width = new StyleLength(new Length(actualProgress, LengthUnit.Percent));
    }
}
