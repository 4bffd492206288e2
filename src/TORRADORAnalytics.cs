/*
 * Persistent singleton: the first instance to run Awake survives scene loads and is exposed
 * through Instance, while any later instance destroys its own GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

public class TORRADORAnalytics : PELNETIAAnalytics
{
    private static TORRADORAnalytics instance;

    public static TORRADORAnalytics Instance
    {
        get
        {
            return instance;
        }
    }

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        instance = this;

        DontDestroyOnLoad(this.gameObject);
    }

    /// <summary>
    /// Returns the same dictionary after changing it; it throws if "version" is already present.
    /// </summary>
    Dictionary<string, object> AddDefaultComponents(Dictionary<string, object> d)
    {
        d.Add("version", GetVersion());
        return d;
    }
}
