/*
 * Common base type that lets ScreenManager hold and switch any screen.
 */
using UnityEngine;

public class UIGameScreenBase : MonoBehaviour
{
}
