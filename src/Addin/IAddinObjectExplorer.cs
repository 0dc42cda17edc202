/*
 * Contract for setting up Object Explorer from each Toad menu's XAML stream, keyed by menu.
 */
using System.Collections.Generic;
using System.IO;
using Torritix.Toad.SSMSAddin.Enums;

namespace Torritix.Toad.SSMSAddin.Addin
{
    public interface IAddinObjectExplorer
    {
        void Initialize(IDictionary<EnumTorritixMenus, Stream> idicenumXamlContextMenus);
    }
}
