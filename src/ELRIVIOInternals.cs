/*
 * Connects a Unity game to a class and student tracking server through HTTP requests whose URLs
 * derive from one base URL. At start and on resume it looks for class and student ids, or a logout
 * command, in Android intent extras, a URI-scheme activity's static string or a broadcast
 * receiver's static fields, and starts an external login when new ids arrive; GetAuthInfo then
 * reads the auth response into messages, subscription flags, cloud save data and a lesson action
 * id. While playing, SendPlayingGame pings the server once per real-time minute and raises an
 * event when the lesson action id changes, and state strings are saved and sent again on resume.
 * Events passed to the static SendEvent become name/value pairs by reflection and wait in a queue
 * that one Send coroutine drains at one request per ten seconds. All of this shares the ids, URLs
 * and caches of the object held in Instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
using TGASDK;

/// <summary>
/// The static SendEvent and the public coroutine starters all act on the object held in Instance,
/// so ids, endpoints and the queue live on that one object.
/// </summary>
class ELRIVIOInternals : MonoBehaviour
{
    /// <summary>
    /// An empty classId or studentId means no signed-in student: SendEvent then clears both, and
    /// Send posts to anonDataUrl instead of dataUrl.
    /// </summary>
    public string classId = string.Empty;
    public string studentId = string.Empty;
    public string creatubblesToken = string.Empty;
    public bool teacherCreatubblesLinked;
    public string creatubblesClassGalleryId = string.Empty;

    public string gameName = string.Empty;

    public string loginMessage = string.Empty;
    public string loginMessageHtml = string.Empty;

    /// <summary>
    /// These are set together by SetBaseUrl; dataUrl and anonDataUrl end in '?', so Send appends
    /// its query string without one.
    /// </summary>
    public string dataUrl = string.Empty;
    public string anonDataUrl = string.Empty;
    public string playingGameUrl = string.Empty;
    public string updateStateUrl = string.Empty;
    public string updateStateDetailedUrl = string.Empty;

    /// <summary>
    /// Its host is the reference IsSameHost checks a tg_base_url link parameter against; if it is
    /// empty or not an absolute URL, every such override is ignored.
    /// </summary>
    public string validateUrl = string.Empty;

    public string creatubblesTokenUrl = string.Empty;
    public string cloudSaveUrl = string.Empty;
    /// <summary>
    /// Goes into every request: in the query string of the GET calls and as a form field in cloud
    /// save uploads.
    /// </summary>
    public string apiKey = string.Empty;

    // When the user is playing the game, the game calls SendPlayingGame()
    // repeatedly to keep them logged in server-side.
    private bool userPlaying = false;

    // Did we request lesson action ID in our latest SendPlayingGame()? Set true when starting to play, set false in SendPlayingGame()
    private bool startup = true;

    public bool shownLoginLogoutMessageDialogs = true;
    public int dialogGuiDepth = -1000;
    
    /// <summary>
    /// Set in Awake; SendEvent and several StartCoroutine calls go through it, so they need an
    /// awakened instance.
    /// </summary>
    public static ELRIVIOInternals Instance { get; private set; }

    /// <summary>
    /// The three subscription properties are written only by GetAuthInfo and keep their values
    /// until its next run.
    /// </summary>
    public bool subscriptionExpired { get; private set; }
    public bool subscriptionExists { get; private set; }
    public string subscriptionExpiredMessage { get; private set; }

    /// <summary>
    /// One entry per event, as name/value pairs from CreateDictionaryFromObject; Send dequeues them
    /// in the order they were added.
    /// </summary>
    private Queue<Dictionary<string, string>> sendQueue = new Queue<Dictionary<string, string>>();

    // Subroutine of our Send() method
    private Coroutine sendRoutine = null;

    // Whether login is external, i.e. from Dashboard while the app is open.
    public bool isExternalLogin = false;

    public bool debugLoggingEnabled = false;

    /// <summary>
    /// Messages reach the Unity console only when debugLoggingEnabled is on, which a debuglog_on
    /// link parameter can toggle, or when logAlways is passed, as the network error paths do.
    /// </summary>
    public void DebugLog(string logMessage, bool logAlways = false)
    {
        if (logAlways || debugLoggingEnabled)
        {
            Debug.Log("TGASDK: " + logMessage);
        }
    }

    /// <summary>
    /// DontDestroyOnLoad keeps this object across scene loads so the login, the playing loop and
    /// the send queue survive them; Instance points at the most recently awakened object.
    /// </summary>
    void Awake()
    {
        DebugLog("ELRIVIOInternals awake");

        DontDestroyOnLoad(this);

        Instance = this;
        elrivioReceiver = new AndroidJavaClass("com.zallatix.tgareceiver.ELRIVIOBroadcastReceiver");
    }

    /// <summary>
    /// Handle to the Java receiver class whose static classId, studentId and command fields
    /// TryLoginFromBroadcast reads on resume.
    /// </summary>
    AndroidJavaClass elrivioReceiver;
    /// <summary>
    /// Lets whichever of Start or the first unpause runs first do the launch-time check once; later
    /// resumes skip the command line and launch-intent sources.
    /// </summary>
    bool firstResume = true;
    void Start()
    {
        DebugLog("ELRIVIOInternals start");
        if (firstResume)
        {
            // We need to look first at the command line args (such as when clicking the .elrivio file on a PC), then
            // one the uri parameters (URIScheme and WebGL) and finally the possible
            // intent parameters. This order is important because when clicking a .elrivio file on a PC,
            // the app may have been running at the same time and also received a uri scheme param
            if (TryLoginFromCommandLine() || TryLoginFromWebGLUrl(Application.absoluteURL)
                || TryLoginFromAndroidParameterIntent())
            {

            }
            // Cleared even when no source logged in, so the launch intent extras are not read
            // again on a later resume.
            firstResume = false;
        }
    }

    void OnApplicationPause(bool paused)
    {
        // Going to background: the state 'App in background' with an empty but non-null detailed
        // state makes SendUserState send both state requests, and stepping the iterator with
        // MoveNext runs it inside this call, creating both requests without waiting a frame or for
        // either response.
        if (paused)
        {
            DebugLog("ELRIVIOInternals OnApplicationPause paused");
            object[] backgroundStates = { "App in background", string.Empty };
            IEnumerator sendState = SendUserState(backgroundStates);
            while (sendState.MoveNext()) { }
        }
        else
        {
            DebugLog("ELRIVIOInternals OnApplicationPause resume");

            // Records whether the first-resume check found launch parameters; if it did, the ||
            // chain below short-circuits and the resume-time sources are not consulted.
            bool loggedIn = false;
            if (firstResume)
            {
                DebugLog("ELRIVIOInternals OnApplicationPause firstResume");

                if (TryLoginFromCommandLine())
                {
                    DebugLog("ELRIVIOInternals OnApplicationPause firstResume 2");

                    loggedIn = true;
                }
                else
                {
                    DebugLog("ELRIVIOInternals OnApplicationPause firstResume 1");

                    loggedIn = TryLoginFromWebGLUrl(Application.absoluteURL) || TryLoginFromAndroidParameterIntent();
                }

                firstResume = false;
            }

            // Resume-time sources in order: page URL, the URI-scheme activity's string, then the
            // broadcast receiver; the first to report a login or logout stops the chain. With
            // none, a signed-in student gets the saved state and detailed state sent again.
            if (loggedIn || TryLoginFromWebGLUrl(Application.absoluteURL) 
                || TryLoginFromAndroidUrlSchemeIntent()
                || TryLoginFromBroadcast())
            {

            }
            else
            {
                // Credentials were not checked for a external login
                {
                    DebugLog("ELRIVIOInternals OnApplicationPause no external login");

                    if (ELRIVIO.IsUserLoggedIn())
                    {
                        DebugLog("ELRIVIOInternals OnApplicationPause user logged in, start update state coroutine");
                        StartUpdateStateCoroutine(savedState, savedDetailedState);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only logs and reports no login, so Start and the resume path fall through to the next
    /// source.
    /// </summary>
    bool TryLoginFromCommandLine()
    {
        DebugLog("ELRIVIOInternals TryLoginFromCommandLine not UNITY_STANDALONE, return false");

        return false;
    }

    /// <summary>
    /// Reads the static currentUriStr of the URI-scheme activity class and returns OnOpenWithUrl's
    /// result for a non-null value.
    /// </summary>
    bool TryLoginFromAndroidUrlSchemeIntent()
    {
        DebugLog("ELRIVIOInternals TryLoginFromCommandLine UNITY_ANDROID && !UNITY_EDITOR");
        AndroidJavaClass receiver = new AndroidJavaClass("com.zallatix.elrivio.ELRIVIOAndroidUriSchemeActivity");
        if (receiver != null)
        {
            string paramString = receiver.GetStatic<string>("currentUriStr");
            if (paramString != null)
            {
                return OnOpenWithUrl(paramString);
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Reads extras of the intent the current activity was started with. A logout command wins;
    /// otherwise both id extras must be present and the command absent or 'login'. Any other
    /// command, or ids that are empty, null or the text 'null', returns false; classId and
    /// studentId are assigned before that check.
    /// </summary>
    bool TryLoginFromAndroidParameterIntent()
    {
        DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent UNITY_ANDROID && !UNITY_EDITOR");
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject intent = currentActivity.Call<AndroidJavaObject>("getIntent");
        bool hasClassIdParam = intent.Call<bool>("hasExtra", "ELRIVIO-classid");
        bool hasStudentIdParam = intent.Call<bool>("hasExtra", "ELRIVIO-studentid");

        bool hasCommandArg = intent.Call<bool>("hasExtra", "ELRIVIO-command");
        string commandStr = string.Empty;
        if (hasCommandArg == true)
        {
            DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent hasCommand");
            commandStr = intent.Call<string>("getStringExtra", "ELRIVIO-command");
            if (commandStr == "logout")
            {
                ELRIVIO.Logout();
                return true;
            }
        }

        if (hasClassIdParam == true && hasStudentIdParam == true)
        {
            if (hasCommandArg == false || commandStr == "login")
            {
                // No command defined, try login or there was a login command
                DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent login command (or class id & student id with no command)");
                classId = intent.Call<string>("getStringExtra", "ELRIVIO-classid");
                studentId = intent.Call<string>("getStringExtra", "ELRIVIO-studentid");
                if (classId != string.Empty 
                    && studentId != string.Empty
                    && classId != null
                    && studentId != null
                    && classId != "null"
                    && studentId != "null")
                {
                    DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent login command, class id & student id not empty, start TryExternalLogin coroutine");

                    StartCoroutine(TryExternalLogin());
                    return true;
                }
                else
                {
                    DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent login command, class id & student are empty, returning false");
                    return false;
                }
            }
        }

        DebugLog("ELRIVIOInternals TryLoginFromAndroidParameterIntent no intent parameters for login/logout, returning false");

        return false;
    }

    /// <summary>
    /// A logout command is handled before the ids. A login starts only when both ids are non-empty,
    /// not the text 'null', and at least one differs from the current pair, so the same ids seen on
    /// a later resume start nothing and return false.
    /// </summary>
    bool TryLoginFromBroadcast()
    {
        DebugLog("ELRIVIOInternals TryLoginFromBroadcast UNITY_ANDROID && !UNITY_EDITOR");
        if (elrivioReceiver != null)
        {
            DebugLog("ELRIVIOInternals TryLoginFromBroadcast elrivioReceiver != null");

            string cId = elrivioReceiver.GetStatic<string>("classId");
            string sId = elrivioReceiver.GetStatic<string>("studentId");
            string command = elrivioReceiver.GetStatic<string>("command");
            if (command != null)
            {
                if (command == "logout")
                {
                    DebugLog("ELRIVIOInternals TryLoginFromBroadcast logout command");
                    ELRIVIO.Logout();
                    return true;
                }
            }
            if (cId != null && cId.Length > 0 && sId != null && sId.Length > 0 && sId != "null" && cId != "null")
            {
                DebugLog("ELRIVIOInternals TryLoginFromBroadcast login command");
                if (cId != classId || sId != studentId)
                {
                    DebugLog("ELRIVIOInternals TryLoginFromBroadcast login command with different id(s) than currently logged in, start TryExternalLogin");

                    classId = cId;
                    studentId = sId;
                    StartCoroutine(TryExternalLogin());
                    return true;
                }
            }
        }

        DebugLog("ELRIVIOInternals TryLoginFromBroadcast not (UNITY_ANDROID && !UNITY_EDITOR) returning false");

        return false;
    }

    bool TryLoginFromWebGLUrl(string url)
    {
        DebugLog("ELRIVIOInternals TryLoginFromWebGLUrl not UNITY_WEBGL, returning false");

        return false;
    }

    /// <summary>
    /// Parses the query part of a URL: it needs exactly one '?', and every '&amp;'-separated piece
    /// must split into exactly one key and one value, or the whole URL is rejected. Values are
    /// URL-unescaped, keys are not.
    /// </summary>
    bool OnOpenWithUrl(string url)
    {
        DebugLog("ELRIVIOInternals OnOpenWithUrl");
        string[] splitHost = url.Split(new string[] { "?" }, System.StringSplitOptions.None);
        if (splitHost.Length != 2)
        {
            return false;
        }
        string paramString = splitHost[1];
        string[] keyvaluepairs = paramString.Split(new string[] { "&" }, System.StringSplitOptions.None);
        Dictionary<string, string> keyValues = new Dictionary<string, string>();
        for (int i = 0; i < keyvaluepairs.Length; ++i)
        {
            string[] keyvalue = keyvaluepairs[i].Split(new string[] { "=" }, System.StringSplitOptions.None);
            if (keyvalue.Length != 2)
            {
                return false;
            }
            // A key seen twice makes Add throw ArgumentException, which is not caught here.
            keyValues.Add(keyvalue[0], WWW.UnEscapeURL(keyvalue[1]));
        }
        // Example: a URL ending in '?classid=12&studentid=7' gives cId '12' and sId '7' with no
        // command; if either differs from the current ids a login starts and true is returned.
        string cId;
        keyValues.TryGetValue("classid", out cId);
        string sId;
        keyValues.TryGetValue("studentid", out sId);
        string command;
        keyValues.TryGetValue("command", out command);

        string baseUrl;
        keyValues.TryGetValue("tg_base_url", out baseUrl);
        // A base URL override is applied only when its host equals that of the current
        // validateUrl, and the anonymous one only when it matches anonDataUrl; SetBaseUrl then
        // replaces all endpoints derived from it.
        if (baseUrl != null && IsSameHost(baseUrl, validateUrl))
        {
            SetBaseUrl(baseUrl);
        }

        string baseUrlAnon;
        keyValues.TryGetValue("tg_base_url_anon", out baseUrlAnon);
        if (baseUrlAnon != null && IsSameHost(baseUrlAnon, anonDataUrl))
        {
            SetBaseUrlAnon(baseUrlAnon);
        }

        string debugLogOn;
        keyValues.TryGetValue("debuglog_on", out debugLogOn);
        // Any value other than exactly 'true' turns debug logging off; an absent key leaves the
        // flag as it was.
        if (debugLogOn != null)
        {
            if (debugLogOn == "true")
            {
                debugLoggingEnabled = true;
            }
            else
            {
                debugLoggingEnabled = false;
            }
        }

        if (command != null)
        {
            if (command == "logout")
            {
                DebugLog("ELRIVIOInternals OnOpenWithUrl logout command");
                ELRIVIO.Logout();
                return true;
            }
        }
        if (cId != null && cId.Length > 0 && sId != null && sId.Length > 0 && sId != "null" && cId != "null")
        {
            DebugLog("ELRIVIOInternals OnOpenWithUrl login command");
            if (cId != classId || sId != studentId)
            {
                DebugLog("ELRIVIOInternals OnOpenWithUrl login command with different id(s) than currently logged in, start TryExternalLogin");
                classId = cId;
                studentId = sId;
                StartCoroutine(TryExternalLogin());
                return true;
            }
        }

        // Also reached when the ids equal the current ones, so a link for the already signed-in
        // student reports no login.
        return false;
    }

    /// <summary>
    /// Set by GetAuthInfo from the auth response and updated by SendPlayingGame; null when the
    /// server sent none.
    /// </summary>
    string lessonActionId;

    internal string GetLessonActionId()
    {
        return lessonActionId;
    }

    /// <summary>
    /// Marks the login as external and raises the notification first, then waits on the auth
    /// object's coroutine for the current classId and studentId, which the caller must have set
    /// beforehand.
    /// </summary>
    IEnumerator TryExternalLogin()
    {
        DebugLog("ELRIVIOInternals TryExternalLogin");

        isExternalLogin = true;
        ELRIVIO.RaiseOnExternalLoginParametersReceived();
        var elrivioAuth = new ELRIVIO.ELRIVIOAuth(this, ELRIVIO.ELRIVIOAuth.AuthUser(classId, studentId));
        yield return elrivioAuth.coroutine;
    }

    public void ScreenShotToCreatubbles()
    {
        DebugLog("ELRIVIOInternals ScreenShotToCreatubbles");
        // Passes the current game name and ids; with no login the ids are empty strings.
        CreatubblesManager.Instance.TakeScreenShot(gameName, classId, studentId);
    }

    /// <summary>
    /// startup is reset so the first ping carries startup=True, and savedState is set so a resume
    /// while playing reports 'Playing game'. The coroutine is started by name on Instance.
    /// </summary>
    public void StartPlayingGameCoroutine()
    {
        DebugLog("ELRIVIOInternals StartPlayingGameCoroutine");

        userPlaying = true;
        startup = true;

        savedState = "Playing game";
        Instance.StartCoroutine("SendPlayingGame");
    }

    /// <summary>
    /// The ping loop ends only after its current 60-second wait, since userPlaying is checked at
    /// the top of each pass; the empty state goes out through ELRIVIO.UpdateUserState.
    /// </summary>
    public void StopPlayingGameCoroutine()
    {
        DebugLog("ELRIVIOInternals StopPlayingGameCoroutine");
        userPlaying = false;
        ELRIVIO.UpdateUserState(string.Empty);
    }

    /// <summary>
    /// Pings playingGameUrl once per real-time minute while userPlaying holds. bool's ToString puts
    /// 'True' or 'False' in the startup parameter, and startup drops to false after the first pass
    /// whether or not the request succeeded.
    /// </summary>
    IEnumerator SendPlayingGame()
    {
        DebugLog("ELRIVIOInternals SendPlayingGame entered");
        while (userPlaying)
        {
            DebugLog("ELRIVIOInternals SendPlayingGame userPlaying loop");
            var www = new WWW(playingGameUrl + "?apikey=" + apiKey +
                              "&studentid=" + WWW.EscapeURL(studentId) +
                              "&classid=" + WWW.EscapeURL(classId) +
                              "&startup=" + startup);
            yield return www;

            if (www.error == null || www.error.Length == 0)
            {
                DebugLog("SendPlayingGame request response: " + www.text);

                // The response must be a JSON object, or the cast to a dictionary fails.
                var json = (Dictionary<string, object>)Json.Deserialize(www.text);

                DebugLog("Checking if SendPlayingGame response has lessonActionId");
                object lessonActionObject;
                string nextLessonActionId = null;
                if (json.TryGetValue("lessonActionId", out lessonActionObject))
                {
                    DebugLog("SendPlayingGame response has lessonActionId");
                    nextLessonActionId = lessonActionObject.ToString();
                }
                else
                {
                    DebugLog("SendPlayingGame response does not have lessonActionId");
                    nextLessonActionId = null;
                }

                // The change event fires only when the id differs, including a change to or from
                // null. Example: '5' followed by a response without the key raises it once, with
                // null.
                if (nextLessonActionId != lessonActionId)
                {
                    lessonActionId = nextLessonActionId;
                    ELRIVIO.RaiseOnLessonActionIdChanged(lessonActionId);
                }
            }
            else
            {
                DebugLog("SendPlayingGame request error: " + www.error);
            }
            startup = false;
            yield return StartCoroutine(WaitForRealTime(60f));
        }
    }

    /// <summary>
    /// Waits on Time.realtimeSinceStartup and yields once per frame, so the delay ignores
    /// Time.timeScale; the outer loop runs exactly once.
    /// </summary>
    IEnumerator WaitForRealTime(float delay)
    {
        while (true)
        {
            // Yield if not enough time has passed
            float pauseEndTime = Time.realtimeSinceStartup + delay;
            while (Time.realtimeSinceStartup < pauseEndTime)
            {
                // Waiting Yield;
                yield return 0;
            }
            break;
        }
    }

    /// <summary>
    /// Last non-null states passed to StartUpdateStateCoroutine; the resume path sends them again
    /// while the student is signed in.
    /// </summary>
    string savedState = string.Empty;
    string savedDetailedState = string.Empty;

    /// <summary>
    /// A null argument leaves its saved value unchanged and skips that request. Both states are
    /// packed into one object[] because starting a coroutine by name passes a single argument.
    /// </summary>
    public void StartUpdateStateCoroutine(string state, string detailedState)
    {
        DebugLog("ELRIVIOInternals StartUpdateStateCoroutine state: " + (state != null ? state : "null") + ", detailedState:" + (detailedState != null ? detailedState : "null"));
        if (state != null)
        {
            savedState = state;
        } 
        if (detailedState != null)
        {
            savedDetailedState = detailedState;
        }
        object[] states = { state, detailedState };
        Instance.StartCoroutine("SendUserState", states);
    }

    /// <summary>
    /// Sends state to updateStateUrl and the detailed state to updateStateDetailedUrl, each only
    /// when non-null, the detailed one after the first response arrives. Both use the 'state'
    /// parameter, and neither response is inspected.
    /// </summary>
    IEnumerator SendUserState(object[] states)
    {
        DebugLog("ELRIVIOInternals SendUserState");

        string state = (string)states[0];
        string detailedState = (string)states[1];

        if (state != null && detailedState != null)
        {
            var www = new WWW(updateStateUrl + "?apikey=" + apiKey +
                              "&studentid=" + WWW.EscapeURL(studentId) +
                              "&classid=" + WWW.EscapeURL(classId) +
                              "&state=" + WWW.EscapeURL(state));
            yield return www;
            var wwwDetailed = new WWW(updateStateDetailedUrl + "?apikey=" + apiKey +
                              "&studentid=" + WWW.EscapeURL(studentId) +
                              "&classid=" + WWW.EscapeURL(classId) +
                              "&state=" + WWW.EscapeURL(detailedState));
            yield return wwwDetailed;
        }
        else if (state != null && detailedState == null)
        {
            var www = new WWW(updateStateUrl + "?apikey=" + apiKey +
                              "&studentid=" + WWW.EscapeURL(studentId) +
                              "&classid=" + WWW.EscapeURL(classId) +
                              "&state=" + WWW.EscapeURL(state));
            yield return www;
        }
        else if (state == null && detailedState != null)
        {
            var wwwDetailed = new WWW(updateStateDetailedUrl + "?apikey=" + apiKey +
                              "&studentid=" + WWW.EscapeURL(studentId) +
                              "&classid=" + WWW.EscapeURL(classId) +
                              "&state=" + WWW.EscapeURL(detailedState));
            yield return wwwDetailed;
        }
        //else state == null && detailedState == null
    }

    /// <summary>
    /// The response must hold 'login_message', 'login_message_html', a 'subscription' object with
    /// the exists, expired and message keys, and a 'student' object with
    /// 'teacher_creatubbles_linked', since their values are converted with ToString at the end.
    /// 'gameSave' and 'lessonActionId' are optional and are reset when absent, so nothing from an
    /// earlier login remains.
    /// </summary>
    public void GetAuthInfo(Dictionary<string, object> json)
    {
        DebugLog("ELRIVIOInternals GetAuthInfo");

        object loginMessageFromServer;
        json.TryGetValue("login_message", out loginMessageFromServer);
        object loginMessageHtmlFromServer;
        json.TryGetValue("login_message_html", out loginMessageHtmlFromServer);

        object subscriptionBlock;
        json.TryGetValue("subscription", out subscriptionBlock);
        object subscriptionExistsFromServer;
        ((Dictionary<string, object>)subscriptionBlock).TryGetValue("subscription_exists", out subscriptionExistsFromServer);
        object subscriptionExpiredFromServer;
        ((Dictionary<string, object>)subscriptionBlock).TryGetValue("subscription_expired", out subscriptionExpiredFromServer);
        object subscriptionExpiredMessageFromServer;
        ((Dictionary<string, object>)subscriptionBlock).TryGetValue("subscription_expired_message", out subscriptionExpiredMessageFromServer);

        object studentBlock;
        json.TryGetValue("student", out studentBlock);
        object teacherCreatubblesLinkedFromServer;
        ((Dictionary<string, object>)studentBlock).TryGetValue("teacher_creatubbles_linked", out teacherCreatubblesLinkedFromServer);

        // Check for game save and set to cloudSaveData
        DebugLog("Checking if AuthInfo has gameSave");
        object gameSave;
        if (json.TryGetValue("gameSave", out gameSave))
        {
            DebugLog("AuthInfo has gameSave");
            var gameSaveInfo = (Dictionary<string, object>)gameSave;
            object format;
            if (gameSaveInfo.TryGetValue("format", out format) && format is string)
            {
                // Do not try to parse format like int or etc here, leave it up for game logic
                cloudSaveFormat = format as string;
                DebugLog("cloudSaveFormat is: " + cloudSaveFormat);
            }
            else
            {
                Debug.LogError("gameSave did not contain format");
                cloudSaveFormat = string.Empty;
            }
            object saveData;
            if (gameSaveInfo.TryGetValue("saveData", out saveData) && saveData is string)
            {
                DebugLog("cloudSaveData found");
                // saveData must be valid base64; Convert.FromBase64String throws FormatException
                // otherwise.
                cloudSaveData = System.Convert.FromBase64String(saveData as string);
            }
            else
            {
                Debug.LogError("gameSave did not contain saveData");
                cloudSaveData = null;
            }
        }
        else
        {
            DebugLog("AuthInfo does not have gameSave");
            cloudSaveFormat = string.Empty;
            cloudSaveData = null;
        }

        // Check for new lesson action ID
        DebugLog("Checking if authinfo has lessonActionId");
        object lessonActionIdObject;
        if (json.TryGetValue("lessonActionId", out lessonActionIdObject))
        {
            DebugLog("authinfo has lessonActionId");
            // Set directly, without the change event that SendPlayingGame raises.
            lessonActionId = lessonActionIdObject.ToString();
        }
        else
        {
            DebugLog("authinfo does not have lessonActionId");
            lessonActionId = null;
        }

        loginMessage = loginMessageFromServer.ToString();
        loginMessageHtml = loginMessageHtmlFromServer.ToString();
        // Convert.ToBoolean accepts 'True' or 'False' in any letter case, which is what a parsed
        // JSON boolean's ToString gives; other text throws FormatException.
        subscriptionExists = System.Convert.ToBoolean(subscriptionExistsFromServer.ToString());
        subscriptionExpired = System.Convert.ToBoolean(subscriptionExpiredFromServer.ToString());
        subscriptionExpiredMessage = subscriptionExpiredMessageFromServer.ToString();
        teacherCreatubblesLinked = System.Convert.ToBoolean(teacherCreatubblesLinkedFromServer.ToString());

        DebugLog("ELRIVIOInternals GetAuthInfo loginMessage: " + loginMessage);
        DebugLog("ELRIVIOInternals GetAuthInfo loginMessageHtml: " + loginMessageHtml);
        DebugLog("ELRIVIOInternals GetAuthInfo subscriptionExists: " + subscriptionExists);
        DebugLog("ELRIVIOInternals GetAuthInfo subscriptionExpired: " + subscriptionExpired);
        DebugLog("ELRIVIOInternals GetAuthInfo subscriptionExpiredMessage: " + subscriptionExpiredMessage);
        DebugLog("ELRIVIOInternals GetAuthInfo teacherCreatubblesLinked: " + teacherCreatubblesLinked);
    }

    /// <summary>
    /// Fetches the token only when the auth info said the teacher is linked; otherwise the token
    /// and gallery id keep their earlier values.
    /// </summary>
    public void StartGetCreatubblesInfo()
    {
        DebugLog("ELRIVIOInternals StartGetCreatubblesInfo");

        if (teacherCreatubblesLinked)
        {
            StartCoroutine(GetCreatubblesInfo());
        }
    }

    // This function will be called after auth succesful, so classId and studentId variable should be set correctly at this point.
    public IEnumerator GetCreatubblesInfo()
    {
        DebugLog("ELRIVIOInternals GetCreatubblesInfo");

        // Request errors are logged with logAlways and end the coroutine. A present token or
        // gallery id overwrites the stored one, a missing one leaves it, and parse failures are
        // caught and logged.
        var www = new WWW(Instance.creatubblesTokenUrl
            + "?classid=" + WWW.EscapeURL(classId)
            + "&studentid=" + WWW.EscapeURL(studentId)
            + "&apikey=" + WWW.EscapeURL(apiKey));

        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            DebugLog("Error getting creatubbles info: " + www.error, true);
            yield break;
        }

        try
        {
            DebugLog("ELRIVIOInternals GetCreatubblesInfo response received");
            var json = (Dictionary<string, object>)Json.Deserialize(www.text);
            object tkn;
            json.TryGetValue("creatubbles_token", out tkn);
            object galleryId;
            json.TryGetValue("creatubbles_class_gallery_id", out galleryId);

            if (tkn != null)
            {
                creatubblesToken = tkn.ToString();
            }
            if (galleryId != null)
            {
                creatubblesClassGalleryId = galleryId.ToString();
            }
        }
        catch (System.Exception ex)
        {
            DebugLog("Error getting Creatubbles info", true);
            DebugLog(ex.ToString(), true);
        }
    }

    /// <summary>
    /// If either id is empty both are cleared, so the event goes to the anonymous endpoint without
    /// a partial id. The queue drains at one event per ten seconds, so the warning at six or more
    /// estimates count*10/60 minutes: 6 events give 1, 12 give 2. sendRoutine stays non-null until
    /// Send empties the queue, so only one Send loop runs.
    /// </summary>
    public static void SendEvent(ELRIVIOEventBase ELRIVIOEvent)
    {
        Instance.DebugLog("ELRIVIOInternals SendEvent");
        if (ELRIVIOEvent == null)
        {
            return;
        }

        if (Instance.studentId.Equals(string.Empty) || Instance.classId.Equals(string.Empty))
        {
            Instance.studentId = string.Empty;
            Instance.classId = string.Empty;
        }

        Dictionary<string, string> dictionary = CreateDictionaryFromObject(ELRIVIOEvent);

        Instance.sendQueue.Enqueue(dictionary);

        if (Instance.sendQueue.Count >= 6)
        {
            Debug.LogWarning("Warning: ELRIVIO SDK event queue contains " + Instance.sendQueue.Count.ToString() + " events. " +
                "Sending these will take " + (Instance.sendQueue.Count * 10f / 60f).ToString("#.#") + " minutes. " +
                "Check your game doesn't try to send events too frequently.");
        }

        if (Instance.sendRoutine == null)
        {
            Instance.sendRoutine = Instance.StartCoroutine("Send");
        }
    }

    /// <summary>
    /// Example: {eventname: LevelStart, Duration: 5} gives
    /// '&amp;eventname=LevelStart&amp;Duration=5'. Values are escaped, keys are not, and each pair
    /// starts with '&amp;' so the result follows the apikey part built in Send.
    /// </summary>
    private string CreateStringFromData(Dictionary<string, string> data)
    {
        string result = string.Empty;

        foreach (KeyValuePair<string, string> pair in data)
        {
            result += "&" + pair.Key + "=" + WWW.EscapeURL(pair.Value);
        }

        return result;
    }

    /// <summary>
    /// 'eventname' is the runtime type name, followed by every public property except one named
    /// 'Current', then the public field 'Duration'. The type must have that field, its property and
    /// field values must be non-null, and no property may be named 'eventname' or 'Duration', since
    /// Add throws on a repeated key.
    /// </summary>
    private static Dictionary<string, string> CreateDictionaryFromObject(ELRIVIOEventBase ELRIVIOEvent)
    {
        var dictionary = new Dictionary<string, string>();

        dictionary.Add("eventname", ELRIVIOEvent.GetType().Name);

        foreach (System.Reflection.PropertyInfo info in ELRIVIOEvent.GetType().GetProperties())
        {
            if (!info.Name.Equals("Current"))
            {
                dictionary.Add(info.Name, info.GetValue(ELRIVIOEvent, null).ToString());
            }
        }

        System.Reflection.FieldInfo durationInfo = ELRIVIOEvent.GetType().GetField("Duration");
        dictionary.Add(durationInfo.Name, durationInfo.GetValue(ELRIVIOEvent).ToString());
        return dictionary;
    }

    /// <summary>
    /// Ids and apiKey are read when an event is sent, not when it was queued, so a login or logout
    /// in between changes both the ids and the endpoint. A failed request is logged and the event
    /// is dropped. On an empty queue sendRoutine is cleared before exiting, so the next SendEvent
    /// starts a new loop.
    /// </summary>
    IEnumerator Send()
    {
        Instance.DebugLog("ELRIVIOInternals Send start");
        while (true)
        {
            Instance.DebugLog("ELRIVIOInternals Send loop, sendQueue.Count: " + sendQueue.Count);
            if (sendQueue.Count > 0)
            {
                string queryString = "apikey=" + apiKey +
                                     "&studentid=" + WWW.EscapeURL(studentId) +
                                     "&classid=" + WWW.EscapeURL(classId);

                string eventData = CreateStringFromData(sendQueue.Dequeue());
                queryString += eventData;

                Instance.DebugLog("Sending event, event data: " + eventData);

                WWW www = new WWW((studentId == string.Empty || classId == string.Empty ? anonDataUrl : dataUrl)
                    + queryString);
                yield return www;

                if (!string.IsNullOrEmpty(www.error))
                {
                    Instance.DebugLog("Error sending stats: " + www.error, true);
                }
                else
                {
                    Instance.DebugLog("Sent stats, response www.text: " + www.text);
                }

                // The 10-second real-time pause follows every sent event, whether it succeeded or
                // not.
                yield return StartCoroutine(WaitForRealTime(10f));
            }
            else
            {
                Instance.sendRoutine = null;
                break;
            }
        }
    }

    /// <summary>
    /// Example: base 'B' gives dataUrl 'B/api/track?' and validateUrl 'B/api/validate'; a base
    /// ending in '/' yields a double slash in every path.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        dataUrl = baseUrl + "/api/track?";
        playingGameUrl = baseUrl + "/api/playing_game";
        updateStateUrl = baseUrl + "/api/update_state";
        updateStateDetailedUrl = baseUrl + "/api/update_state_detailed";
        validateUrl = baseUrl + "/api/validate";
        creatubblesTokenUrl = baseUrl + "/api/get_student_creatubbles_token";
        cloudSaveUrl = baseUrl + "/api/upload_cloud_save";
    }

    // A link may move the requests only within the host the game set, so the API key and ids stay with it.
    bool IsSameHost(string url, string configuredUrl)
    {
        // Both strings must parse as absolute URIs; only their Host parts are compared, so scheme,
        // port and path may differ.
        System.Uri uri;
        System.Uri configuredUri;
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out uri)
            && System.Uri.TryCreate(configuredUrl, System.UriKind.Absolute, out configuredUri)
            && uri.Host == configuredUri.Host;
    }

    /// <summary>
    /// Only the anonymous tracking URL derives from this base; the other endpoints stay as
    /// SetBaseUrl set them.
    /// </summary>
    public void SetBaseUrlAnon(string baseUrlAnon)
    {
        anonDataUrl = baseUrlAnon + "/api/track?";
    }

    // Cloud saving

    string cloudSaveFormat = string.Empty;

    /// <summary>
    /// Returns at once; the outcome arrives later through afterUpload, which may be null.
    /// </summary>
    public void UploadCloudSave(string format, byte[] data, System.Action<bool> afterUpload)
    {
        StartCoroutine(DoCloudSaveUpload(format, data, afterUpload));
    }

    /// <summary>
    /// Decoded save from the last auth response or the last successful upload; null when neither
    /// provided one.
    /// </summary>
    byte[] cloudSaveData;

    public byte[] GetCloudSave()
    {
        return cloudSaveData;
    }

    public string GetCloudSaveFormat()
    {
        return cloudSaveFormat;
    }

    /// <summary>
    /// Posts the save as base64 in a form along with apikey and ids, so data must be non-null for
    /// the encoding. On success the cache takes the uploaded format and data, so GetCloudSave
    /// returns them without another login; on error the cache is kept and the callback gets false.
    /// </summary>
    IEnumerator DoCloudSaveUpload(string format, byte[] data, System.Action<bool> afterUpload)
    {
        var formData = new WWWForm();
        formData.AddField("apikey", apiKey);
        formData.AddField("studentid", studentId);
        formData.AddField("classid", classId);
        formData.AddField("format", format);
        formData.AddField("savedata", System.Convert.ToBase64String(data));

        var www = new WWW(cloudSaveUrl, formData);
        yield return www;

        if (www.error == null || www.error.Length == 0)
        {
            DebugLog("Upload cloud save request success: " + www.text);
            cloudSaveFormat = format;
            cloudSaveData = data;
            if (afterUpload != null)
            {
                afterUpload(true);
            }
        }
        else
        {
            DebugLog("Upload cloud save request error: " + www.error);
            if (afterUpload != null)
            {
                afterUpload(false);
            }
        }
    }
}
