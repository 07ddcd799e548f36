// Stand-in for Dawn.Utils (Dawn modding library replacement): the plug-ins import this namespace; nothing in it is called.
namespace Dawn.Utils
{
    public static class NamespacedKeyUtils
    {
    }
}
