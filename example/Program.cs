// The engine's part for the login menu: builds the scene in code, runs frames, types the ids into the menu's
// fields, presses Login and then Logout, and prints what the menu shows after each.
// Run: dotnet run --project example -- BASE_URL API_KEY CLASS_ID STUDENT_ID
using System;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    static int Main(string[] args)
    {
        // Exactly four arguments are expected, in the order base URL, API key, class id, student
        // id; any other count prints the usage line and exits with code 2.
        if (args.Length != 4)
        {
            Console.WriteLine("usage: dotnet run --project example -- BASE_URL API_KEY CLASS_ID STUDENT_ID");
            return 2;
        }

        ELRIVIOInternals internals = new GameObject("ELRIVIO").AddComponent<ELRIVIOInternals>();
        internals.apiKey = args[1];
        internals.gameName = "Example";
        // The same base URL goes to both setters, so both of them point at one server.
        internals.SetBaseUrl(args[0]);
        internals.SetBaseUrlAnon(args[0]);

        TGAMenu menu = BuildMenu();
        // One 0.02-second frame runs before the starting state is printed.
        MonoBehaviour.RunFrame(0.02f);
        Show("Start", menu);

        // Each character goes through the field's onValidateInput, which may change or drop it,
        // and typing stops once the field is not interactable.
        menu.TGAClassIDInput.TypeKeys(args[2]);
        menu.TGAStudentIDInput.TypeKeys(args[3]);
        Press(menu.loginButton, menu.Login);
        string status = menu.TGAStatusText.text;
        // The wait ends when the status text changes or the Login button is usable again, with a
        // cap of 100 frames (2 seconds at 0.02 each); if Login left the button usable and the
        // status unchanged, no frame runs.
        for (int frame = 0; frame < 100 && menu.TGAStatusText.text == status && !menu.loginButton.interactable; frame++)
        {
            MonoBehaviour.RunFrame(0.02f);
        }
        Show("Login", menu);

        Press(menu.logoutButton, menu.Logout);
        MonoBehaviour.RunFrame(0.02f);
        Show("Logout", menu);
        return 0;
    }

    /// <summary>
    /// Each UI part sits on its own new GameObject and is linked only through the menu's fields;
    /// the tests' Scene also builds its menu here.
    /// </summary>
    public static TGAMenu BuildMenu()
    {
        TGAMenu menu = new GameObject("TGAMenu").AddComponent<TGAMenu>();
        menu.isInMainMenu = true;
        menu.TGAPanel = new GameObject("TGAPanel");
        menu.TGAIdsPanel = new GameObject("TGAIdsPanel");
        menu.TGAStatusText = new GameObject("TGAStatusText").AddComponent<Text>();
        menu.TGAClassIDInput = new GameObject("TGAClassIDInput").AddComponent<InputField>();
        menu.TGAStudentIDInput = new GameObject("TGAStudentIDInput").AddComponent<InputField>();
        menu.loginButton = new GameObject("LoginButton").AddComponent<Button>();
        menu.logoutButton = new GameObject("LogoutButton").AddComponent<Button>();
        return menu;
    }

    // A click reaches the button's handler only when the button is shown and usable.
    static void Press(Button button, Action onClick)
    {
        if (button.gameObject.activeSelf && button.interactable)
        {
            onClick();
        }
    }

    /// <summary>
    /// All of the menu's shown state goes onto one console line, labelled with the step name.
    /// </summary>
    static void Show(string step, TGAMenu menu)
    {
        Console.WriteLine(step + ": status \"" + menu.TGAStatusText.text + "\" " + menu.TGAStatusText.color
            + ", class id \"" + menu.TGAClassIDInput.text + "\" (usable: " + menu.TGAClassIDInput.interactable + ")"
            + ", student id \"" + menu.TGAStudentIDInput.text + "\" (usable: " + menu.TGAStudentIDInput.interactable + ")"
            + ", ids panel shown: " + menu.TGAIdsPanel.activeSelf
            + ", Login shown/usable: " + menu.loginButton.gameObject.activeSelf + "/" + menu.loginButton.interactable
            + ", Logout shown/usable: " + menu.logoutButton.gameObject.activeSelf + "/" + menu.logoutButton.interactable);
    }
}
