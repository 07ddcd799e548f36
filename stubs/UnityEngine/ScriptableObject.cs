// Stand-in for UnityEngine.ScriptableObject (Unity engine): data asset created with CreateInstance.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            so.name = "";
            Lifecycle.CallMessage(so, "Awake");
            Lifecycle.CallMessage(so, "OnEnable");
            return so;
        }
    }
}
