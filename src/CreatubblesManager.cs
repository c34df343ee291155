/*
 * Captures the screen once a frame is drawn and posts it as a Base64 PNG in a form to uploadUrl,
 * together with the Creatubbles token and gallery id from ELRIVIOInternals and the game, class and
 * student ids. TakeScreenShot runs this as a coroutine on a singleton that is made on first use,
 * and the outcome is only logged.
 */
using System.Collections;
using UnityEngine;

namespace TGASDK
{
    // Uploads screenshots of the game to the class's Creatubbles gallery, with the token and gallery id that
    // ELRIVIOInternals fetched after the login.
    public class CreatubblesManager : MonoBehaviour
    {
        /// <summary>
        /// Empty unless set; the form is posted to this address exactly as it stands.
        /// </summary>
        public string uploadUrl = string.Empty;

        static CreatubblesManager instance;

        public static CreatubblesManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // Made on first use with its own GameObject, which DontDestroyOnLoad keeps
                    // across scene loads together with its running uploads.
                    instance = new GameObject("CreatubblesManager").AddComponent<CreatubblesManager>();
                    DontDestroyOnLoad(instance);
                }
                return instance;
            }
        }

        public void TakeScreenShot(string gameName, string classId, string studentId)
        {
            ELRIVIOInternals.Instance.DebugLog("CreatubblesManager TakeScreenShot");
            StartCoroutine(UploadScreenShot(gameName, classId, studentId));
        }

        IEnumerator UploadScreenShot(string gameName, string classId, string studentId)
        {
            // The screen is read once the frame is drawn.
            yield return new WaitForEndOfFrame();
            byte[] image = ScreenCapture.CaptureScreenshotAsTexture().EncodeToPNG();

            var formData = new WWWForm();
            formData.AddField("token", ELRIVIOInternals.Instance.creatubblesToken);
            formData.AddField("galleryid", ELRIVIOInternals.Instance.creatubblesClassGalleryId);
            formData.AddField("gamename", gameName);
            formData.AddField("classid", classId);
            formData.AddField("studentid", studentId);
            // The PNG goes as a Base64 text field, not as a binary file part.
            formData.AddField("image", System.Convert.ToBase64String(image));

            var www = new WWW(uploadUrl, formData);
            yield return www;

            // Only the error text decides; the response body is logged, not parsed.
            if (www.error == null || www.error.Length == 0)
            {
                ELRIVIOInternals.Instance.DebugLog("Creatubbles upload success: " + www.text);
            }
            else
            {
                ELRIVIOInternals.Instance.DebugLog("Creatubbles upload error: " + www.error, true);
            }
        }
    }
}
