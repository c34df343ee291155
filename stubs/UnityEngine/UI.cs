// Stand-in for the engine's UI components (UnityEngine.UI): what the login menu reads and sets, and one host
// call, InputField.TypeKeys, that types into a field key by key as the engine does.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = string.Empty;
        public Color color;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class InputField : MonoBehaviour
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public OnValidateInput onValidateInput;
        public string text = string.Empty;
        public bool interactable = true;

        // Host call: each key goes through onValidateInput, which may change it or refuse it with '\0'.
        public void TypeKeys(string keys)
        {
            foreach (char key in keys)
            {
                if (!interactable)
                {
                    return;
                }
                char added = onValidateInput != null ? onValidateInput(text, text.Length, key) : key;
                if (added != '\0')
                {
                    text += added;
                }
            }
        }
    }
}
