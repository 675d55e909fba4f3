using UnityEngine;

namespace AutoClearDealsMod
{
    public static class TransformExtensions
    {
        // Follows a '/'-separated path of child names; the first name may be the transform's own. A missing name gives null.
        public static Transform FindByPath(this Transform transform, string path)
        {
            string[] names = path.Split('/');
            Transform current = transform;
            for (int i = names[0] == transform.name ? 1 : 0; i < names.Length && current != null; i++)
                current = current.Find(names[i]);
            return current;
        }
    }
}
