using System;
using Catel.Messaging;
using CybeDex;
using IPC.Messages.Account;

namespace DrasaVo.Messages
{
    public class AccountInfoChangedMessage : MessageBase<AccountInfoChangedMessage, AccountSettingsBag> { }

    /// <summary>The user name.</summary>
    public class LoggedInMessage : MessageBase<LoggedInMessage, string> { }

    /// <summary>The user name.</summary>
    public class LoggedOutMessage : MessageBase<LoggedOutMessage, string> { }

    /// <summary>The user name, the service's result and the account it signed in.</summary>
    public class LoginAttemptedMessage : MessageBase<LoginAttemptedMessage, Tuple<string, LoginResponseIpcMessage.LoginResult, AccountSettingsBag>> { }

    /// <summary>The user name that was refused.</summary>
    public class InvalidCredentialsMessage : MessageBase<InvalidCredentialsMessage, string> { }

    public class IpcConnectedMessage : MessageWithoutData<IpcConnectedMessage> { }
}
