/*
 * Wraps a single string as a ValueChangedMessage for sending through a messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.ViewModels
{
    public class ScrollToBottomMessage(string value) : ValueChangedMessage<string>(value)
    {
    }
}
