namespace Torritix.Toad.Interprocess
{
    public static class ToadSingletonServicesHelper
    {
        /// <summary>Whether this process may start the Toad launcher.</summary>
        public static bool AllowedToStartToadProcess { get; set; }
    }
}
