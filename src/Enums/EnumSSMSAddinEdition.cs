/*
 * Add-in editions; _Undefined is the zero value, so an unset field holds it.
 */
namespace Torritix.Toad.SSMSAddin.Enums
{
    public enum EnumSSMSAddinEdition
    {
        _Undefined,

        SSMS
    }
}
