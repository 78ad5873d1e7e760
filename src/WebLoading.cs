/*
 * Implements a loading spinner that shows or hides its GameObject and turns it around Z by speed
 * degrees per second; progress values are ignored.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

[MovedFrom(true, "", "AppRuntimes", "WebLoading")]
public class WebLoading : MonoBehaviour, ILoading
{
    public float speed;
    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
    public void UpdateProgress(float progress)
    {
    }
    private void LateUpdate()
    {
        Vector3 rotation = transform.localEulerAngles;
        rotation.z += Time.deltaTime * speed;
        transform.localEulerAngles = rotation;
    }
}
