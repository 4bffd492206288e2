/*
 * Swipe directions as distinct powers of two, so they can be combined bitwise.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public enum SwipeDirection
{
    None    = 0,
    Left    = 1,
    Right   = 2,
    Up      = 4,
    Down    = 8
}
