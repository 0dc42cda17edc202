using Torritix.Common.Enums;

namespace Torritix.Common.Map
{
    /// <summary>Which Toad app to start: the app, its edition and its version.</summary>
    public class ToadAppId
    {
        public EnumToadShortAppName App { get; set; }

        public AppIdentity Identity { get; set; }

        public string Version { get; set; }
    }
}
