/*
 * Shows and edits the class and student IDs used to log in through ELRIVIO, and reflects its login
 * state in a status label and buttons. Start fills the panel via CheckTGAStatus and subscribes to
 * ELRIVIO's login-status event, so every later status change re-runs that refresh. Login runs an
 * auth coroutine guarded by a flag, and OnDestroy removes the handlers Start added.
 */
using TGASDK;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class TGAMenu : MonoBehaviour
{
    public bool isInMainMenu;

    public GameObject TGAPanel;
    public GameObject TGAIdsPanel;
    public Text TGAStatusText;
    public InputField TGAClassIDInput;
    public InputField TGAStudentIDInput;
    public Button loginButton;
    public Button logoutButton;

    [SerializeField] private Color goodStatusTextColor = Color.green;
    [SerializeField] private Color neutralStatusTextColor = Color.yellow;
    [SerializeField] private Color badStatusTextColor = Color.red;

    [SerializeField] private string urlToOpenOnCaptionClick = "http://desk.zallatix.com";

    public TutorialStatus tutorialMainMenuSP;
    bool loggingIn = false;

    private void Start()
    {
        CheckTGAStatus();
        // Each typed character is upper-cased, matching the upper-cased IDs loaded in
        // CheckTGAStatus.
        TGAClassIDInput.onValidateInput += ValidateIdInput;
        TGAStudentIDInput.onValidateInput += ValidateIdInput;
        // The event is static, so this handler must be removed in OnDestroy or it would keep
        // firing for a destroyed menu.
        ELRIVIO.OnLoginStatusChanged += OnTGALoginStatusChanged;
    }

    public void CheckTGAStatus()
    {
        TGAClassIDInput.text = ELRIVIO.GetClassId().ToUpper();

        TGAStudentIDInput.text = ELRIVIO.GetStudentId().ToUpper();

        if (isInMainMenu)
        {
            TGAIdsPanel.SetActive(true);

            // ID fields and the login button work only while logged out, and the logout button
            // only while logged in.
            TGAClassIDInput.interactable = !ELRIVIO.IsUserLoggedIn();
            TGAStudentIDInput.interactable = !ELRIVIO.IsUserLoggedIn();
            logoutButton.interactable = ELRIVIO.IsUserLoggedIn();
            loginButton.interactable = !ELRIVIO.IsUserLoggedIn();

            // When the login happened externally, both buttons are hidden instead of just
            // disabled.
            loginButton.gameObject.SetActive(!ELRIVIO.LoggedInExternally());
            logoutButton.gameObject.SetActive(!ELRIVIO.LoggedInExternally());
        }
        else
        {
            TGAIdsPanel.SetActive(false);
        }

        TGAStatusText.text = ELRIVIO.IsUserLoggedIn() ? "Logged In" : "Not Logged In";
        TGAStatusText.color = ELRIVIO.IsUserLoggedIn() ? goodStatusTextColor : neutralStatusTextColor;
    }

    private char ValidateIdInput(string text, int charIndex, char addedChar)
    {
        return char.ToUpper(addedChar);
    }

    public void Login()
    {
        //do nothing if already trying to login
        if (loggingIn == false)
        {
            // The flag and the disabled button stop a second coroutine from starting; the button
            // is re-enabled only by a later CheckTGAStatus.
            loginButton.interactable = false;
            loggingIn = true;
            StartCoroutine(LoginToTGA());
        }
    }

    IEnumerator LoginToTGA()
    {
        ELRIVIO.ELRIVIOAuth tgaAuth = new ELRIVIO.ELRIVIOAuth(this, ELRIVIO.ELRIVIOAuth.AuthUser(TGAClassIDInput.text, TGAStudentIDInput.text));
        yield return tgaAuth.coroutine;

        // The flag is cleared once the auth coroutine ends, whatever its result, so Login can be
        // retried.
        loggingIn = false;
    }

    public void Logout()
    {
        // The panel is not refreshed here; that depends on ELRIVIO raising OnLoginStatusChanged.
        ELRIVIO.Logout();
    }

    public void CancelAndClose()
    {
        gameObject.SetActive(false);
    }

    private void OnTGALoginStatusChanged(bool loggedIn)
    {
        // The flag is ignored; the whole panel is rebuilt from ELRIVIO's current state.
        CheckTGAStatus();
    }

    void OnDestroy()
    {
        ELRIVIO.OnLoginStatusChanged -= OnTGALoginStatusChanged;

        TGAClassIDInput.onValidateInput -= ValidateIdInput;
        TGAStudentIDInput.onValidateInput -= ValidateIdInput;
    }

    public void OnTGACaptionClick()
    {
        Application.OpenURL(urlToOpenOnCaptionClick);
    }
}
