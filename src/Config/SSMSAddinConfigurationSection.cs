/*
 * Reads the ssmsAddin section's two required attributes, the Toad edition and short version, from
 * the config file that belongs to a given dll.
 */
using System.Configuration;

namespace Torritix.Toad.SSMSAddin.Config
{
    /// <summary>The add-in's section of &lt;dll&gt;.config: which Toad it starts.</summary>
    public class SSMSAddinConfigurationSection : ConfigurationSection
    {
        public const string SectionName = "ssmsAddin";

        [ConfigurationProperty("toadEdition", IsRequired = true)]
        public string ToadEdition
        {
            get { return (string)this["toadEdition"]; }
        }

        [ConfigurationProperty("toadShortVersion", IsRequired = true)]
        public string ToadShortVersion
        {
            get { return (string)this["toadShortVersion"]; }
        }

        public static SSMSAddinConfigurationSection Load(string sDllPath)
        {
            // OpenExeConfiguration opens <path>.config; an absent section gives null, and a
            // missing required attribute raises ConfigurationErrorsException.
            return (SSMSAddinConfigurationSection)ConfigurationManager.OpenExeConfiguration(sDllPath).GetSection(SectionName);
        }
    }
}
