/*
 * Drives the login menu as a player would, typing ids into its inputs and pressing its buttons,
 * then checks the status text and color and which controls can be used after login, refusal and
 * logout. Each test builds its own Scene and menu; the Scene's Dispose logs out and destroys both,
 * so tests start from the same state.
 */
using System;
using System.IO;
using TGASDK;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Two frames after pressing login let the login's answer reach the menu before the caller
    /// asserts; the same menu is returned so calls can be chained.
    /// </summary>
    static TGAMenu TypeAndLogin(Scene scene, TGAMenu menu, string classId, string studentId)
    {
        menu.TGAClassIDInput.TypeKeys(classId);
        menu.TGAStudentIDInput.TypeKeys(studentId);
        menu.Login();
        scene.Frames(2);
        return menu;
    }

    [Fact]
    public void LoginWithTypedIdsLocksTheMenuUntilLogout()
    {
        using (var scene = new Scene())
        {
            TGAMenu menu = scene.Menu();
            // Lets the menu run its first frame before the ids are typed.
            scene.Frames(1);
            TypeAndLogin(scene, menu, "democlass", "anna");

            Assert.Equal("Logged In", menu.TGAStatusText.text);
            Assert.Equal(Color.green, menu.TGAStatusText.color);
            // Ids typed in lower case come back in upper case, both in the inputs and in the
            // stored class id.
            Assert.Equal("DEMOCLASS", menu.TGAClassIDInput.text);
            Assert.Equal("ANNA", menu.TGAStudentIDInput.text);
            Assert.Equal("DEMOCLASS", ELRIVIO.GetClassId());
            Assert.False(menu.TGAClassIDInput.interactable || menu.TGAStudentIDInput.interactable || menu.loginButton.interactable);
            Assert.True(menu.logoutButton.interactable);

            menu.Logout();

            Assert.Equal("Not Logged In", menu.TGAStatusText.text);
            Assert.Equal(Color.yellow, menu.TGAStatusText.color);
            Assert.True(menu.TGAClassIDInput.interactable && menu.TGAStudentIDInput.interactable && menu.loginButton.interactable);
            Assert.False(menu.logoutButton.interactable);
        }
    }

    [Fact]
    public void RefusedLoginLeavesLoginUsableForAnotherTry()
    {
        using (var scene = new Scene())
        {
            TGAMenu menu = scene.Menu();
            scene.Frames(1);
            // An id the server refuses; the login button must stay usable afterwards.
            TypeAndLogin(scene, menu, "democlass", "nobody");

            Assert.False(ELRIVIO.IsUserLoggedIn());
            Assert.Equal("Not Logged In", menu.TGAStatusText.text);
            Assert.True(menu.loginButton.interactable);

            TypeAndLogin(scene, menu, "democlass", "anna");
            Assert.Equal("Logged In", menu.TGAStatusText.text);
        }
    }

    [Fact]
    public void OutsideTheMainMenuTheIdsAreHiddenAndCaptionAndCloseWork()
    {
        using (var scene = new Scene())
        {
            TGAMenu menu = scene.Menu();
            // Set before the first frame, so the menu hides the ids panel when it starts.
            menu.isInMainMenu = false;
            scene.Frames(1);
            Assert.False(menu.TGAIdsPanel.activeSelf);

            // The opened URL shows only in console output here, so standard output goes to a
            // StringWriter around the click and is put back before the check.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            menu.OnTGACaptionClick();
            Console.SetOut(console);
            Assert.Contains("OpenURL: http://desk.zallatix.com", output.ToString());

            menu.CancelAndClose();
            Assert.False(menu.gameObject.activeSelf);
        }
    }

    [Fact]
    public void LoginFromCodeStoresTheValidateAnswer()
    {
        using (var scene = new Scene())
        {
            bool? status = null;
            // Keeps the last status the event reports.
            Action<bool> onStatus = loggedIn => status = loggedIn;
            ELRIVIO.OnLoginStatusChanged += onStatus;
            scene.Login("ExpiredClass", "DORA");
            // Removed at once, since the event is static and would outlive the test.
            ELRIVIO.OnLoginStatusChanged -= onStatus;

            Assert.True(status);
            Assert.Equal("ExpiredClass", ELRIVIO.GetClassId());
            // The welcome message is kept twice, plain and with bold markup.
            Assert.Equal("Welcome, DORA!", scene.Internals.loginMessage);
            Assert.Equal("<b>Welcome, DORA!</b>", scene.Internals.loginMessageHtml);
            Assert.True(scene.Internals.subscriptionExists && scene.Internals.subscriptionExpired);
            Assert.NotEmpty(scene.Internals.subscriptionExpiredMessage);
            Assert.False(scene.Internals.teacherCreatubblesLinked);
            Assert.Equal("lesson-9", scene.Internals.GetLessonActionId());
        }
    }
}
