/*
 * Wraps an edition string; ToString returns it bare, so the edition appears as, e.g., Professional
 * among the launcher's arguments.
 */
namespace Torritix.Common.Map
{
    /// <summary>The edition of a Toad app.</summary>
    public class AppIdentity
    {
        public string Edition { get; private set; }

        public static AppIdentity ConvertToAppIdentity(string sEdition)
        {
            return new AppIdentity { Edition = sEdition };
        }

        public override string ToString()
        {
            return Edition;
        }
    }
}
