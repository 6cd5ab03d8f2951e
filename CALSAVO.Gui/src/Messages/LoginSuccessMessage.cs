/*
 * Carries an authentication result as a messenger value-changed message.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.Messages;

public class LoginSuccessMessage(AuthenticationResult result) : ValueChangedMessage<AuthenticationResult>(result);
