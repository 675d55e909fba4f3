namespace AutoClearCompletedDeals.Resources
{
    // The mod's icons, embedded in the DLL from the PNG files beside this one.
    internal static class Assets
    {
        public static byte[] MarkAsRead => Read("MarkAsRead");
        public static byte[] ClearDeals_On => Read("ClearDeals_On");
        public static byte[] ClearDeals_Off => Read("ClearDeals_Off");

        private static byte[] Read(string name)
        {
            using var stream = typeof(Assets).Assembly.GetManifestResourceStream($"AutoClearCompletedDeals.Resources.{name}.png");
            using var bytes = new System.IO.MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }
    }
}
