/*
 * Exposes the protocol entries shown on a screen, its description text, and the currently selected
 * protocol as read-only values.
 */
using System.Collections.ObjectModel;
using CybeDex.Enums;

namespace DrasaVo.ViewModels.Customize.Protocols
{
    public interface IProtocolsScreenViewModel
    {
        ObservableCollection<IProtocolViewModel> AvailableProtocols { get; }
        CybeDex.Enums.Protocol CurrentlySelectedProtocol { get; }
        string Description { get; }
    }
}
