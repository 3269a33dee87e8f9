/*
 * Declares four Catel message types for content window events: three carry an object payload, and
 * the dialog-result message carries a nullable bool.
 */
using Catel.Messaging;

namespace VelneLor.Messages
{
    public class ContentWindowViewCloseMessage : MessageBase<ContentWindowViewCloseMessage, object>
    {
    }

    public class ContentWindowViewLoadedMessage : MessageBase<ContentWindowViewLoadedMessage, object>
    {
    }

    public class ContentWindowViewClosedMessage : MessageBase<ContentWindowViewClosedMessage, object>
    {
    }

    public class ContentWindowViewSetDialogResultMessage : MessageBase<ContentWindowViewSetDialogResultMessage, bool?>
    {
    }
}
