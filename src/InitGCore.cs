/*
 * Starts the core library and, once its callback fires, loads the "Test" scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using nlib;

public class InitGCore : MonoBehaviour
{
    private void Start()
    {
        GCore.get().initCore(delegate ()
        {
            SceneManager.LoadSceneAsync("Test");
        });
    }
}
