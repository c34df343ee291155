using System;
using TGASDK;
using UnityEngine;
using Xunit;

// The tests share the engine's and the SDK's statics, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's world: the dashboard server stand-in on a free port, a device that carries no login, and the SDK's
// object set to use the server, as a game's scene holds it.
sealed class Scene : IDisposable
{
    public readonly DeskServer Server = new DeskServer(0, "test-key");
    public readonly ELRIVIOInternals Internals;
    TGAMenu menu;

    public Scene()
    {
        SetIntent(null, null, null);
        SetUri(null);
        SetBroadcast(null, null, null);
        Internals = new GameObject("ELRIVIO").AddComponent<ELRIVIOInternals>();
        Internals.apiKey = "test-key";
        Internals.gameName = "TestGame";
        Internals.SetBaseUrl(Server.Url);
        Internals.SetBaseUrlAnon(Server.Url);
    }

    public TGAMenu Menu()
    {
        return menu = Program.BuildMenu();
    }

    public void Frames(int count, float seconds = 0.1f)
    {
        for (int frame = 0; frame < count; frame++)
        {
            MonoBehaviour.RunFrame(seconds);
        }
    }

    public void Login(string classId, string studentId)
    {
        new ELRIVIO.ELRIVIOAuth(Internals, ELRIVIO.ELRIVIOAuth.AuthUser(classId, studentId));
        Frames(1);
    }

    // The app comes back to the foreground, as the engine tells its objects.
    public void Resume()
    {
        Internals.gameObject.SendMessage("OnApplicationPause", false);
        Frames(1);
    }

    public static void SetIntent(string classId, string studentId, string command)
    {
        var intent = new AndroidJavaObject("android.content.Intent");
        foreach (var extra in new[] { ("ELRIVIO-classid", classId), ("ELRIVIO-studentid", studentId), ("ELRIVIO-command", command) })
        {
            if (extra.Item2 != null)
            {
                intent.Call("putExtra", extra.Item1, extra.Item2);
            }
        }
        new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity").Call("setIntent", intent);
    }

    public static void SetUri(string uri)
    {
        new AndroidJavaClass("com.zallatix.elrivio.ELRIVIOAndroidUriSchemeActivity").SetStatic("currentUriStr", uri);
    }

    public static void SetBroadcast(string classId, string studentId, string command)
    {
        var receiver = new AndroidJavaClass("com.zallatix.tgareceiver.ELRIVIOBroadcastReceiver");
        receiver.SetStatic("classId", classId);
        receiver.SetStatic("studentId", studentId);
        receiver.SetStatic("command", command);
    }

    public void Dispose()
    {
        ELRIVIO.Logout();
        if (menu != null)
        {
            UnityEngine.Object.Destroy(menu.gameObject);
        }
        UnityEngine.Object.Destroy(Internals.gameObject);
        Server.Dispose();
    }
}
