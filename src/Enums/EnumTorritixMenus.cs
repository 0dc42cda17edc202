namespace Torritix.Toad.SSMSAddin.Enums
{
    /// <summary>
    /// The Toad submenus of Object Explorer; each one is read from Menus/&lt;name&gt;.xaml.
    /// </summary>
    public enum EnumTorritixMenus
    {
        Server,

        Database
    }
}
