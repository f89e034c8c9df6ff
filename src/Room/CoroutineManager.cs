/*
 * Gives static access to one scene object so any code can run an action after a delay through a
 * coroutine hosted there.
 */
using System;
using System.Collections;
using UnityEngine;

public class CoroutineManager : MonoBehaviour
{
    public static CoroutineManager Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Awake must already have set Instance.
    /// </summary>
    public static Coroutine InvokeMethod(Action method, float waitTime)
    {
        return Instance.StartCoroutine(MethodCoroutine(method, waitTime));
        IEnumerator MethodCoroutine(Action method, float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            method();
        }
    }
}
