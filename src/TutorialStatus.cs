using UnityEngine;

// The game's tutorial status, which the login menu holds a reference to; the SDK reads nothing of it.
public class TutorialStatus : MonoBehaviour
{
}
