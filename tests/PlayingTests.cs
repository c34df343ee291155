/*
 * Logs a student in through Scene and checks what the game then sends: heartbeats, user state,
 * events, cloud saves and a screenshot upload, read back from the records DeskServer keeps per
 * class and student. Time passes only through Scene.Frames, whose second argument is the seconds
 * each frame advances, so a minute-long heartbeat interval or a ten-second event gap is crossed in
 * a few frames. LevelCompleted is a game-defined event whose public properties reach the server as
 * form fields next to the event name.
 */
using System;
using System.Collections.Generic;
using TGASDK;
using Xunit;

// What a logged-in game sends, read back from what the server stand-in kept.
public class PlayingTests
{
    public class LevelCompleted : ELRIVIOEventBase
    {
        /// <summary>
        /// Arrives as the Level field in text form, "3" for Level = 3.
        /// </summary>
        public int Level { get; set; }
    }

    [Fact]
    public void HeartbeatEveryMinuteReportsLessonActionIdChangesAndStopsAtLogout()
    {
        using (var scene = new Scene())
        {
            var changes = new List<string>();
            Action<string> onChange = changes.Add;
            ELRIVIO.OnLessonActionIdChanged += onChange;
            scene.Login("democlass", "anna");
            DeskServer.Student anna = scene.Server.StudentOf("democlass", "anna");
            // Two frames of 61 seconds cross the one-minute interval twice, so two heartbeats are
            // recorded.
            scene.Frames(2, 61f);
            Assert.Equal(new[] { "True", "False" }, anna.Heartbeats);

            // A lesson change made on the server must reach the game through a later heartbeat and
            // raise the change event just once.
            scene.Server.Classes["democlass"].LessonActionId = "lesson-2";
            scene.Frames(6, 61f);
            ELRIVIO.OnLessonActionIdChanged -= onChange;
            Assert.Equal(new[] { "lesson-2" }, changes);
            Assert.Equal("lesson-2", scene.Internals.GetLessonActionId());

            ELRIVIO.Logout();
            // Counted after logout, so the four minute-long frames that follow must add no
            // heartbeat.
            int sent = anna.Heartbeats.Count;
            scene.Frames(4, 61f);
            Assert.Equal(sent, anna.Heartbeats.Count);
            // Logout also clears the student's state at the server.
            Assert.Equal(string.Empty, anna.State);
        }
    }

    [Fact]
    public void StateIsSentAndSentAgainOnResumeAfterThePause()
    {
        using (var scene = new Scene())
        {
            scene.Login("democlass", "anna");
            DeskServer.Student anna = scene.Server.StudentOf("democlass", "anna");
            ELRIVIO.UpdateUserState("Level 2");
            scene.Frames(1);
            Assert.Equal(("Level 2", string.Empty), (anna.State, anna.DetailedState));

            // A null short state keeps the earlier one while only the detailed state changes.
            scene.Internals.StartUpdateStateCoroutine(null, "Boss fight");
            scene.Frames(1);
            Assert.Equal(("Level 2", "Boss fight"), (anna.State, anna.DetailedState));

            // The pause sends the background state at once, with no frame run; the resume then
            // sends back the pair kept before the pause.
            scene.Internals.gameObject.SendMessage("OnApplicationPause", true);
            Assert.Equal(("App in background", string.Empty), (anna.State, anna.DetailedState));

            scene.Resume();
            Assert.Equal(("Level 2", "Boss fight"), (anna.State, anna.DetailedState));
        }
    }

    [Fact]
    public void EventsGoOneEveryTenSecondsAndAnonymouslyWhenLoggedOut()
    {
        using (var scene = new Scene())
        using (var anonymous = new DeskServer(0, "test-key"))
        {
            scene.Internals.SetBaseUrlAnon(anonymous.Url);
            // Sent before login, so it goes to the anon URL with an empty student id; Duration 2f
            // arrives as "2".
            ELRIVIOInternals.SendEvent(new LevelCompleted { Level = 3, Duration = 2f });
            Dictionary<string, string> sent = Assert.Single(anonymous.Events);
            Assert.Equal(("LevelCompleted", "3", "2", string.Empty), (sent["eventname"], sent["Level"], sent["Duration"], sent["studentid"]));
            // Two 11-second frames let the ten-second gap after this event run out before the
            // logged-in events.
            scene.Frames(2, 11f);

            scene.Login("democlass", "anna");
            ELRIVIOInternals.SendEvent(new LevelCompleted { Level = 4 });
            ELRIVIOInternals.SendEvent(new LevelCompleted { Level = 5 });
            // Three 4-second frames: the first frame sends the Level 4 event, the next two add
            // only 8 seconds, under ten, so the Level 5 event is held; one more 11-second frame
            // then sends it.
            scene.Frames(3, 4f);
            Assert.Equal("anna", Assert.Single(scene.Server.Events)["studentid"]);
            scene.Frames(1, 11f);
            Assert.Equal("5", scene.Server.Events[1]["Level"]);
            // Still one, so the events sent while logged in never went to the anon server.
            Assert.Single(anonymous.Events);
        }
    }

    [Fact]
    public void CloudSaveUploadedIsWhatTheNextLoginReturns()
    {
        using (var scene = new Scene())
        {
            byte[] save = { 1, 2, 250 };
            bool? afterUpload = null;
            scene.Login("democlass", "anna");
            scene.Internals.UploadCloudSave("binary-v1", save, result => afterUpload = result);
            scene.Frames(1);
            Assert.True(afterUpload);
            Assert.Equal(save, scene.Internals.GetCloudSave());
            // The server keeps the bytes as Base64 text.
            Assert.Equal(Convert.ToBase64String(save), scene.Server.StudentOf("democlass", "anna").SaveData);

            ELRIVIO.Logout();
            // Uploading while logged out reports false and leaves both the kept save and its
            // format unchanged; the next login returns the first upload.
            scene.Internals.UploadCloudSave("binary-v2", new byte[] { 9 }, result => afterUpload = result);
            scene.Frames(1);
            Assert.False(afterUpload);
            Assert.Equal(save, scene.Internals.GetCloudSave());
            scene.Login("democlass", "anna");
            Assert.Equal(save, scene.Internals.GetCloudSave());
            Assert.Equal("binary-v1", scene.Internals.GetCloudSaveFormat());
        }
    }

    [Fact]
    public void ScreenshotGoesToCreatubblesWithTheTokenOfALinkedClass()
    {
        using (var scene = new Scene())
        {
            // A class with no link must not ask the server for a token.
            scene.Login("plainclass", "carl");
            Assert.DoesNotContain("/api/get_student_creatubbles_token", scene.Server.Requests);
            ELRIVIO.Logout();

            scene.Login("democlass", "anna");
            scene.Frames(1);
            Assert.Contains(scene.Internals.creatubblesToken, scene.Server.Tokens);
            // Points the upload at the test server, so the image is recorded in its Uploads.
            CreatubblesManager.Instance.uploadUrl = scene.Server.Url + "/creatubbles/upload";
            scene.Internals.ScreenShotToCreatubbles();
            scene.Frames(1);

            Dictionary<string, string> upload = Assert.Single(scene.Server.Uploads);
            Assert.Equal(("gallery-democlass", "TestGame", "anna"), (upload["galleryid"], upload["gamename"], upload["studentid"]));
            // Only the first four decoded bytes of the image are compared, against a fixed header.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, Convert.FromBase64String(upload["image"])[..4]);
        }
    }
}
