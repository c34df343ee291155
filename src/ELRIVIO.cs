/*
 * Keeps the login flag and gives a game's scripts static calls and events, while ELRIVIOInternals
 * holds the ids, the server address and the key. A login runs AuthUser as a coroutine through
 * ELRIVIOAuth. AuthUser checks the class and student ids with the server and stores them in
 * ELRIVIOInternals with the parsed answer. It then sets the flag, starts the playing-game and
 * Creatubbles requests, and raises OnLoginStatusChanged. Logout and a failed login both clear the
 * ids through SetLoggedOut, and the getters read ELRIVIOInternals directly.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

namespace TGASDK
{
    // The SDK's calls for a game's scripts: logs a student in and out and keeps the login state.
    public static class ELRIVIO
    {
        /// <summary>
        /// Set true only by a successful AuthUser; SetLoggedOut sets it false.
        /// </summary>
        static bool loggedIn = false;

        public static event System.Action<bool> OnLoginStatusChanged;
        public static event System.Action OnExternalLoginParametersReceived;
        public static event System.Action<string> OnLessonActionIdChanged;

        public class ELRIVIOAuth
        {
            public Coroutine coroutine;

            public ELRIVIOAuth(MonoBehaviour owner, IEnumerator routine)
            {
                // The routine runs on the given behaviour, so it stops if that behaviour is
                // destroyed.
                coroutine = owner.StartCoroutine(routine);
            }

            public static IEnumerator AuthUser(string classId, string studentId)
            {
                ELRIVIOInternals internals = ELRIVIOInternals.Instance;
                internals.DebugLog("ELRIVIO AuthUser");

                // Only the ids are escaped; apiKey and validateUrl are put in as they stand.
                var www = new WWW(internals.validateUrl + "?apikey=" + internals.apiKey +
                                  "&classid=" + WWW.EscapeURL(classId) +
                                  "&studentid=" + WWW.EscapeURL(studentId));
                yield return www;

                if (www.error == null || www.error.Length == 0)
                {
                    internals.DebugLog("AuthUser request response: " + www.text);
                    internals.classId = classId;
                    internals.studentId = studentId;
                    internals.GetAuthInfo((Dictionary<string, object>)Json.Deserialize(www.text));
                    loggedIn = true;
                    internals.StartPlayingGameCoroutine();
                    internals.StartGetCreatubblesInfo();
                }
                else
                {
                    internals.DebugLog("AuthUser request error: " + www.error, true);
                    // A failed request also drops any earlier login's ids and flag.
                    SetLoggedOut();
                }

                // Raised on both paths, so listeners hear false after a failed attempt even when
                // nobody was logged in.
                if (OnLoginStatusChanged != null)
                {
                    OnLoginStatusChanged(loggedIn);
                }
            }
        }

        public static void Logout()
        {
            // When not logged in, nothing happens and no event is raised.
            if (loggedIn)
            {
                ELRIVIOInternals.Instance.DebugLog("ELRIVIO Logout");
                // Still logged in here, so the empty state goes out for this student.
                ELRIVIOInternals.Instance.StopPlayingGameCoroutine();
                SetLoggedOut();

                if (OnLoginStatusChanged != null)
                {
                    OnLoginStatusChanged(false);
                }
            }
        }

        /// <summary>
        /// Resets state only; Logout stops the playing-game coroutine itself before calling this.
        /// </summary>
        static void SetLoggedOut()
        {
            loggedIn = false;
            ELRIVIOInternals.Instance.classId = string.Empty;
            ELRIVIOInternals.Instance.studentId = string.Empty;
            ELRIVIOInternals.Instance.isExternalLogin = false;
        }

        public static bool IsUserLoggedIn()
        {
            return loggedIn;
        }

        public static bool LoggedInExternally()
        {
            return loggedIn && ELRIVIOInternals.Instance.isExternalLogin;
        }

        public static string GetClassId()
        {
            return ELRIVIOInternals.Instance.classId;
        }

        public static string GetStudentId()
        {
            return ELRIVIOInternals.Instance.studentId;
        }

        // A new state clears the detailed one.
        public static void UpdateUserState(string state)
        {
            if (loggedIn)
            {
                ELRIVIOInternals.Instance.StartUpdateStateCoroutine(state, string.Empty);
            }
        }

        /// <summary>
        /// Lets other SDK code raise the event, since a C# event can only be invoked inside the
        /// class that declares it.
        /// </summary>
        public static void RaiseOnExternalLoginParametersReceived()
        {
            if (OnExternalLoginParametersReceived != null)
            {
                OnExternalLoginParametersReceived();
            }
        }

        public static void RaiseOnLessonActionIdChanged(string lessonActionId)
        {
            if (OnLessonActionIdChanged != null)
            {
                OnLessonActionIdChanged(lessonActionId);
            }
        }
    }
}
