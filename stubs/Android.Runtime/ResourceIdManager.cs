// Stand-in for Android.Runtime.ResourceIdManager (Mono.Android). On a phone it refreshes the
// resource ids of the app's libraries; off Android there are no such ids, so it does nothing.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
