using Catel.Messaging;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Messages
{
    public class OverflowMenuOpenMessage : MessageWithoutData<OverflowMenuOpenMessage> { }

    public class OverflowMenuCloseMessage : MessageWithoutData<OverflowMenuCloseMessage> { }
}

namespace DrasaVo.Messages.Layers
{
    /// <summary>The screen for the secondary layer to show.</summary>
    public class DisplaySecondaryScreenMessage : MessageBase<DisplaySecondaryScreenMessage, IFenlatecViewModel> { }

    /// <summary>The screen for the secondary layer to take away.</summary>
    public class DismissSecondaryScreenMessage : MessageBase<DismissSecondaryScreenMessage, IFenlatecViewModel> { }

    /// <summary>The screen the secondary layer took away.</summary>
    public class SecondaryScreenDismissedMessage : MessageBase<SecondaryScreenDismissedMessage, IFenlatecViewModel> { }
}
