/*
 * Sets the application's target frame rate from an inspector value at start.
 */
using UnityEngine;

public class TargetFPS : MonoBehaviour
{
    [SerializeField]
    private int fps = 60;

    private void Start()
    {
        Application.targetFrameRate = fps;
    }
}
