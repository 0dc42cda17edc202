/*
 * Contract to set up, load and unload a session's UI from the host's DTE and add-in.
 */
using EnvDTE;

namespace Torritix.Toad.SSMSAddin.Addin
{
    public interface IAddinLoader
    {
        void InitSessionUI(DTE dte, AddIn addInInstance, object oApplicationParam = null);

        void LoadSessionUI();

        void UnloadSessionUI();
    }
}
