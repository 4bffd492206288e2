/*
 * Finds, by reflection, the first public non-generic method named CallStatic that GetMethods lists
 * on the given type, and returns null when there is none.
 */
using System;
using System.Reflection;

namespace WSA.util {
    public class AndroidNativeComm {
        static public System.Reflection.MethodInfo getCallStaticMethod(Type anType) {
            MethodInfo[] methods = anType.GetMethods();
            foreach ( MethodInfo m in methods ) {
                if (m.Name == "CallStatic" && !m.IsGenericMethod) {
                    return m;
                }
            }
            return null;
        }
    }
}
