// Stand-in for Unity's EventSystems: only the members that this project calls.
namespace UnityEngine.EventSystems;

public class EventSystem : MonoBehaviour
{
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    public GameObject firstSelectedGameObject { get; set; }
    public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
}

public abstract class BaseInputModule : MonoBehaviour { }

public class StandaloneInputModule : BaseInputModule { }
