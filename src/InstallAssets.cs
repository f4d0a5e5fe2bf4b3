using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using InteractiveBuffers;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;

public class InstallAssets : MonoBehaviour
{
    private static bool didInstallAssets = false;

    public static string skippedDownloadPath => System.IO.Path.Combine(Paths.DocumentsPath, "assetDownload.skip");

    [System.Diagnostics.ConditionalAttribute("NOT_TURBO_RELEASE")]
    public static void AssertAssetsInstalled(string callerMethodName)
    {
        if (!didInstallAssets && Scenes.IsCurrentScene(Scenes.installAssets))
        {
            var e = new System.Exception($"{callerMethodName} can't run before installing assets.");
            Bailout.Bail(e);
            throw e;
        }
    }

    [SerializeField]
    TweenSlicedDimension progressBar;
    [SerializeField]
    UILabel label;
    [SerializeField]
    UILabel descLabel;
    [SerializeField]
    UILabel errorLabel;
    [SerializeField]
    float noDescYOffset = 20f;
    [SerializeField]
    UIButton skipButton;

    float time;
    int numLoadingDots;
    Transform labelPos;
    Vector3 labelDefaultPos;
    string subLabelText = string.Empty;
    bool dotifyString = true;

    System.Action skipAction;

    void Awake()
    {
        try
        {
            UnityEngine.Debug.Log("InstallAssets is waking up!");
            BugReportUtil.InitializeCrashReporting();
            Platform.Awake();
            skipButton.gameObject.SetActive(false);
            descLabel.text = string.Empty;
            errorLabel.text = string.Empty;
            labelPos = label.transform;
            labelDefaultPos = label.transform.localPosition;

            if (Screen.orientation == ScreenOrientation.Unknown)
            {
                Screen.autorotateToLandscapeLeft = true;
                Screen.autorotateToLandscapeRight = true;
                Screen.autorotateToPortrait = false;
                Screen.autorotateToPortraitUpsideDown = false;
                Screen.orientation = ScreenOrientation.AutoRotation;
            }
            if (Screen.orientation == ScreenOrientation.Unknown)
            {
                Screen.orientation = ScreenOrientation.LandscapeLeft;
            }
            if (Screen.orientation == ScreenOrientation.Unknown)
            {
                Screen.orientation = ScreenOrientation.LandscapeLeft;
            }
            if (Screen.orientation != ScreenOrientation.AutoRotation)
            {
                Screen.orientation = ScreenOrientation.AutoRotation;
            }
        }
        catch (System.Exception e)
        {
            Bailout.Bail(e);
        }
    }

    // Use this for initialization
    void Start()
    {
        UnityEngine.Debug.Log("InstallingAssets is starting up!");
        StartCoroutine(RadicalRoutine.Create(Process()).enumerator);
    }

    public void OnClickSkip()
    {
        skipAction?.Invoke();
    }

    IEnumerator Process()
    {
        subLabelText = string.Empty;

        yield return new WaitForEndOfFrame();

        progressBar.fill = 0f;
        Paths.ClearOldTempFiles();
        Paths.RemoveOldTempFolderFiles();

        string zipfile = Paths.AppDataPath;
        string crcDictPath = System.IO.Path.Combine(Paths.AppTemporaryDataPath, "files.crc");
        MutableDictionary crcDict = (System.IO.File.Exists(crcDictPath))
            ? new MutableDictionary(crcDictPath, false)
            : new MutableDictionary();

        string versionPath = System.IO.Path.Combine(Paths.AppTemporaryDataPath, "version.bin");
        bool doFileCheck = true;
        if (System.IO.File.Exists(versionPath))
        {
            try
            {
                string version = System.IO.File.ReadAllText(versionPath);
                if (version == Game.version)
                {
                    doFileCheck = false;
                }
                else
                {
                    subLabelText = Language.GetTranslatedText("INSTALLASSETS_CHECKING_FILES");
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }

            yield return new WaitForSeconds(0.1f);
        }
        else
        {
            subLabelText = Language.GetTranslatedText("INSTALLASSETS_INSTALLING_ASSETS");
        }

        if (doFileCheck)
        {
            UnityEngine.Debug.Log("Processing...");
            float timeZipStart = Time.realtimeSinceStartup;

            int filesExported = 0;
            int filesSkipped = 0;
            int index = 0;
            using (ZipFile zip = new ZipFile(zipfile))
            {
                UnityEngine.Debug.Log($"Opening ZipFile took: {Time.realtimeSinceStartup - timeZipStart}");

                float zipCount = zip.Count;
                foreach (ZipEntry entry in zip)
                {
                    index++;

                    if (!entry.IsFile || !entry.Name.Contains("assets") || entry.Name.Contains("assets/bin"))
                    {
                        filesSkipped++;
                    }
                    else
                    {
                        float progress = (index - filesSkipped) / (zipCount - filesSkipped);
                        progressBar.fill = progress;
                        int perc = (int)(progressBar.fill * 100f * 100f);
                        if (perc % 100 == 0)
                            yield return new WaitForEndOfFrame();

                        string file = entry.Name;
                        string outputFolder = Paths.AppContentDataPath + "/../";
                        string zipurl = "file://" + Paths.AppDataPath;

                        string outputFile = System.IO.Path.GetFullPath(outputFolder + file);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputFile));
                        if (System.IO.File.Exists(outputFile))
                        {
                            int packageFileCRC32 = (int)entry.Crc;
                            int outputFileCRC32 = 0;
                            if (crcDict.HasKey(file))
                            {
                                outputFileCRC32 = crcDict[file];
                            }
                            else
                            {
                                using (var fs = new System.IO.FileStream(outputFile, System.IO.FileMode.Open))
                                {
                                    crcDict[file] = outputFileCRC32 = CRC32.Compute(fs);
                                }
                            }

                            if (packageFileCRC32 == outputFileCRC32)
                                continue;
                            else
                            {
                                subLabelText = "Installing Assets";
                                System.IO.File.Delete(outputFile);
                            }
                        }

                        float timeZipEntryStart = Time.realtimeSinceStartup;

                        string wwwUrl = "jar:" + zipurl + "!/" + file;
                        Debug.Log("Jar URL: " + wwwUrl);
                        var www = new WWW(wwwUrl);
                        yield return www;

                        if (!string.IsNullOrEmpty(www.error))
                        {
                            UnityEngine.Debug.LogError("Error installing asset: " + www.error);
                            dotifyString = false;
                            label.text = Language.GetTranslatedText("INSTALLASSETS_FAILED_TO_INSTALL");
                            errorLabel.text = string.Empty + www.error;
                            progressBar.fill = 0f;
                            yield break;
                        }

                        try
                        {
                            using (var fileStream = File.Create(outputFile))
                            {
                                fileStream.Write(www.bytes, 0, www.bytes.Length);
                            }
                        }
                        catch (System.Exception e)
                        {
                            UnityEngine.Debug.LogException(e);
                            dotifyString = false;
                            label.text = Language.GetTranslatedText("INSTALLASSETS_FAILED_TO_INSTALL");
                            errorLabel.text = string.Empty + e.Message;
                            progressBar.fill = 0f;
                            yield break;
                        }

                        filesExported++;
                        timeZipEntryStart = Time.realtimeSinceStartup;
                    }
                }
            }

            UnityEngine.Debug.Log(string.Format("Processing ZipFile took: {0}", Time.realtimeSinceStartup - timeZipStart));
            try
            {
                crcDict.SaveToFile(crcDictPath);
                File.WriteAllText(versionPath, Game.version);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
            UnityEngine.Debug.Log(string.Format("Done! {0} files exported", filesExported));
            progressBar.fill = 0.5f;
        }

        yield return new WaitForEndOfFrame();
        didInstallAssets = true;

        progressBar.fill = 0f;

        bool isInstallingFinished = false;

        var installBundlesRoutine = RadicalRoutine.Create(InstallAssetBundles(progressBar.fill, 1f - progressBar.fill));
        installBundlesRoutine.Finished += () => { isInstallingFinished = true; };
        StartCoroutine(installBundlesRoutine.enumerator);

        yield return new WaitUntil(() => isInstallingFinished, float.MaxValue);

        GameResources.LoadExtraBundles(Platform.GetTextureQualityText());

        progressBar.fill = 1f;
        yield return new WaitForEndOfFrame();

        while (SceneLoader.isLoading)
            yield return null;

        LoadNextScene();
    }

    IEnumerator InstallAssetBundles(float progressOffset, float progressScale)
    {
#if UNITY_EDITOR
        bool inEditor = true;
#else
        bool inEditor = false;
#endif
#if UNITY_STANDALONE
        bool isStandalone = true;
#else
        bool isStandalone = false;
#endif
        if ((inEditor || isStandalone) && !DebugSettings.instance.debugAssetBundleLoading || Platform.device.wantedQuality != TextureQuality.HD)
        {
            progressBar.fill = progressOffset + 1f * progressScale;
            yield break;
        }

        bool skippedDownload = System.IO.File.Exists(skippedDownloadPath);
        int attempt = 0;
        while (true)
        {
            var currResponse = HighResBundleDownload.Response.Downloading;
            bool cancelled = false;
            try
            {
                // try to load it in case it was already downloaded
                bool loadedBundle = GameResources.LoadHighResBundle();

                if (loadedBundle)
                {
                    break;
                }
                else if (skippedDownload)
                {
                    break;
                }
                else if (attempt == 1)
                {
                    break;
                }
                else
                {
                    var download = GameResources.DownloadHighResBundle();
                    download.action = (r, p, s) =>
                    {
                        currResponse = r;
                        progressBar.fill = progressOffset + p * progressScale;
                        descLabel.text = s;

                        switch (r)
                        {
                            case HighResBundleDownload.Response.Downloading: subLabelText = Language.GetTranslatedText("INSTALLASSETS_DOWNLOAD_HD_PACK"); break;
                            case HighResBundleDownload.Response.Unpacking:
                            {
                                subLabelText = Language.GetTranslatedText("INSTALLASSETS_UNPACKING_HD_PACK");
                                // let's not support canceling while unpacking (file i/o)
                                skipButton.gameObject.SetActive(false);
                                // unload all the extra bundles just in case there was a leftover bundle from previously
                                // we don't want the name check for new download to fail
                                GameResources.UnloadExtraBundles();
                                break;
                            }
                            case HighResBundleDownload.Response.Done: subLabelText = Language.GetTranslatedText("INSTALLASSETS_COMPLETED"); break;
                            case HighResBundleDownload.Response.Failed: subLabelText = Language.GetTranslatedText("INSTALLASSETS_DOWNLOAD_FAILED"); break;
                        }
                    };

                    var downloadRoutine = RadicalRoutine.Create(download.Enumerator());
                    StartCoroutine(downloadRoutine.enumerator);

                    // enable the skip button in case download gets stuck
                    skipButton.gameObject.SetActive(true);
                    skipAction = () =>
                    {
                        downloadRoutine.Cancel();
                        cancelled = true;
                        skipAction = null;
                        subLabelText = Language.GetTranslatedText("INSTALLASSETS_CANCELLING_DOWNLOAD");
                        File.WriteAllText(skippedDownloadPath, "This file is very important to keep all the pixies from leaving the basement, please disregard this message and proceed to the nearest waterhole");
                    };
                }
            }
            catch (System.Exception e)
            {
                Bailout.Bail(e);
            }

            while (currResponse != HighResBundleDownload.Response.Done &&
                   currResponse != HighResBundleDownload.Response.Failed &&
                   !cancelled)
            {
                yield return new Wait(0.1f); // do 10 checks a second
            }

            skipButton.gameObject.SetActive(false);
            skipAction = null;

            if (cancelled)
                break;

            attempt++;
        }

        Platform.Reset();
        PublicProfile.DestroyMe();
        PublicProfile.GetMe();
    }


    private void LoadNextScene()
    {
        try
        {
            Startup.Initialize();

            var pushNotificationListener = MonoSingleton<Analytics>.instance.pushNotificationListener;
            if (pushNotificationListener != null
                && pushNotificationListener.isNextNotificationPvp)
            {
                pushNotificationListener.ShowNotification(pushNotificationListener.nextNotification);
            }

            if (SceneLoader.isLoading)
                return;

            SceneLoader.Load(Scenes.menuScene, () =>
            {
                MonoSingleton<MenuSystem>.instance.Push("MainMenu");
                LoginGooglePlayGameServices();
            });

        }
        catch (System.Exception e)
        {
            Bailout.Bail(e);
        }

    }

    private void LoginGooglePlayGameServices()
    {
        bool loginGooglePlay = !GameService.Binding.isPlayerAuthenticated;

        // If we are playing now and havnt tried to login before, try login
        if (loginGooglePlay && !GamePrefs.didTryGooglePlaySignIn)
        {
            GamePrefs.didTryGooglePlaySignIn = true;
            GamePrefs.Save();

            GameService.Binding.AuthenticateLocalPlayer();

        }
    }
    void Update()
    {
        time += Time.deltaTime;

        descLabel.text = subLabelText;

        if (string.IsNullOrEmpty(descLabel.text))
        {
            labelPos.localPosition = new Vector3(labelDefaultPos.x, labelDefaultPos.y + noDescYOffset, labelDefaultPos.z);
        }
        else
        {
            labelPos.localPosition = labelDefaultPos;
        }

        while (dotifyString && time >= 0.25f)
        {
            time = 0f;
            if (++numLoadingDots > 3)
            {
                numLoadingDots = 0;
            }
            label.text = Language.GetTranslatedText("INSTALLASSETS_LOADING", numLoadingDots);
        }
    }

}
