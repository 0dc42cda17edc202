using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using Torritix.Toad.SSMSAddin.Communication;
using Torritix.Toad.SSMSAddin.Enums;

namespace Torritix.Toad.SSMSAddin.Menus
{
    /// <summary>
    /// A Toad submenu of an Object Explorer node, built from the menu's XAML: each MenuItem's Header
    /// gives a text, and a click on an item without children starts Toad.
    /// </summary>
    public class TorritixSubmenuItem : ToolStripMenuItem
    {
        public TorritixSubmenuItem(EnumTorritixMenus enumTorritixMenu, Stream streamXaml)
        {
            Name = enumTorritixMenu.ToString();
            // One stream serves every menu of its kind, so it is read from its start each time.
            streamXaml.Position = 0;
            Fill(this, XElement.Load(streamXaml));
        }

        /// <summary>Reads Menus/&lt;menu&gt;.xaml; throws when it is missing or is not XML.</summary>
        public static Stream PrepareXaml(EnumTorritixMenus enumTorritixMenu, string sMenusPath)
        {
            var stream = new MemoryStream(File.ReadAllBytes(Path.Combine(sMenusPath, enumTorritixMenu + ".xaml")));
            XDocument.Load(stream);
            return stream;
        }

        private static void Fill(ToolStripMenuItem menuItem, XElement xmenuItem)
        {
            menuItem.Text = (string)xmenuItem.Attribute("Header");
            foreach (XElement xchild in xmenuItem.Elements(xmenuItem.Name))
            {
                var child = new ToolStripMenuItem();
                Fill(child, xchild);
                menuItem.DropDownItems.Add(child);
            }
            if (!xmenuItem.HasElements)
                menuItem.Click += (sender, args) => ToadStarter.StartToad();
        }
    }
}
