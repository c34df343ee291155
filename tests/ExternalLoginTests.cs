/*
 * Checks the three ways an outside app can log a student in or out: extras on the launch intent, a
 * URI read on resume, and broadcast fields read on resume. Each test builds a Scene, which clears
 * all three sources, then sets one source with Scene's static setters and runs frames or a resume
 * so the SDK reads it. The constructor and Dispose subscribe and unsubscribe a counter on the
 * static external-login event, so the count covers only one test's logins.
 */
using System;
using TGASDK;
using Xunit;

// The dashboard app logs a student in or out through the launch intent, the URI scheme or a broadcast.
public class ExternalLoginTests : IDisposable
{
    /// <summary>
    /// Starts at zero in each test, since xUnit makes a new instance of the class for every test.
    /// </summary>
    int received;

    public ExternalLoginTests()
    {
        ELRIVIO.OnExternalLoginParametersReceived += OnReceived;
    }

    void OnReceived()
    {
        received++;
    }

    public void Dispose()
    {
        // The event is static, so without this the handlers of earlier test instances would keep
        // counting.
        ELRIVIO.OnExternalLoginParametersReceived -= OnReceived;
    }

    [Fact]
    public void LaunchIntentLogsInExternallyAndHidesTheMenuButtons()
    {
        using (var scene = new Scene())
        {
            // Set before the menu is built and frames run, so the SDK finds the extras in its
            // first frames; a null command is simply not put on the intent.
            Scene.SetIntent("democlass", "anna", null);
            TGAMenu menu = scene.Menu();
            scene.Frames(2);

            Assert.Equal(1, received);
            Assert.True(ELRIVIO.LoggedInExternally());
            Assert.False(menu.loginButton.gameObject.activeSelf || menu.logoutButton.gameObject.activeSelf);
        }
        using (var scene = new Scene())
        {
            Scene.SetIntent("democlass", "anna", "logout");
            scene.Frames(2);
            Assert.False(ELRIVIO.IsUserLoggedIn());
        }
    }

    [Fact]
    public void UriSchemeOnResumeSetsTheUrlsAndLogsInAndOut()
    {
        using (var scene = new Scene())
        {
            // An unreachable base URL first, so the one heartbeat counted below can reach the
            // server only through the base URL the URI carries.
            scene.Internals.SetBaseUrl("http://127.0.0.1:9");
            scene.Frames(1);
            // Escaping keeps the colons and slashes of the URLs intact as query values; the anon
            // URL gets "/anon" added, which the anonDataUrl check expects followed by
            // "/api/track?".
            Scene.SetUri("elrivio://?classid=democlass&studentid=anna&debuglog_on=true&tg_base_url=" + Uri.EscapeDataString(scene.Server.Url)
                + "&tg_base_url_anon=" + Uri.EscapeDataString(scene.Server.Url + "/anon"));
            scene.Resume();

            Assert.True(ELRIVIO.LoggedInExternally());
            Assert.Single(scene.Server.StudentOf("democlass", "anna").Heartbeats);
            Assert.Equal(scene.Server.Url + "/anon/api/track?", scene.Internals.anonDataUrl);
            Assert.True(scene.Internals.debugLoggingEnabled);

            Scene.SetUri("elrivio://?command=logout");
            scene.Resume();
            Assert.False(ELRIVIO.IsUserLoggedIn());

            // A later login carrying other URLs; the check after it expects the anon URL to stay
            // the one set by the first URI.
            Scene.SetUri("elrivio://?classid=democlass&studentid=ben&tg_base_url=http%3A%2F%2Fdesk.invalid&tg_base_url_anon=http%3A%2F%2Fdesk.invalid");
            scene.Resume();
            Assert.True(ELRIVIO.LoggedInExternally());
            Assert.Equal(scene.Server.Url + "/anon/api/track?", scene.Internals.anonDataUrl);
        }
    }

    [Fact]
    public void BroadcastOnResumeLogsInAndOut()
    {
        using (var scene = new Scene())
        {
            scene.Frames(1);
            // The broadcast values are static fields on the receiver class and are read only on
            // resume.
            Scene.SetBroadcast("democlass", "anna", null);
            scene.Resume();
            Assert.True(ELRIVIO.LoggedInExternally());

            Scene.SetBroadcast(null, null, "logout");
            scene.Resume();
            Assert.False(ELRIVIO.IsUserLoggedIn());

            // An id the server refuses: no login, and the student id ends up empty rather than
            // kept from an earlier login.
            Scene.SetBroadcast("democlass", "nobody", null);
            scene.Resume();
            Assert.False(ELRIVIO.IsUserLoggedIn());
            Assert.Equal(string.Empty, ELRIVIO.GetStudentId());
        }
    }

    [Fact]
    public void MalformedUrisAndTheSameIdsStartNoLogin()
    {
        using (var scene = new Scene())
        {
            // Taken before any frame, so any change made by the malformed URIs shows.
            string playingGameUrl = scene.Internals.playingGameUrl;
            scene.Frames(1);
            // No "?" before the parameters.
            Scene.SetUri("elrivio://classid=democlass&studentid=anna");
            scene.Resume();
            // The studentid parameter has no value.
            Scene.SetUri("elrivio://?tg_base_url=http%3A%2F%2F127.0.0.1%3A9&classid=democlass&studentid");
            scene.Resume();
            Assert.False(ELRIVIO.IsUserLoggedIn());
            Assert.Equal(playingGameUrl, scene.Internals.playingGameUrl);

            Scene.SetUri("elrivio://?classid=democlass&studentid=anna");
            scene.Resume();
            // A second resume with the same ids must start no new login, so the counter stays at
            // one.
            scene.Resume();
            Assert.True(ELRIVIO.IsUserLoggedIn());
            Assert.Equal(1, received);
        }
    }
}
