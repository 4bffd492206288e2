/*
 * Spins its rect around the z-axis at 200 degrees per second, independent of frame rate.
 */
using UnityEngine;

public class LoadingCircle : MonoBehaviour
{
    private RectTransform rectComponent;
    private float rotateSpeed = 200f;
    
    private void Start()
    {
        rectComponent = GetComponent<RectTransform>();
    }
    
    private void Update()
    {
        rectComponent.Rotate(0f, 0f, rotateSpeed * Time.deltaTime);
    }
}
